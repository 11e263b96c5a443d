/*
 * Stores values as blobs through Azure.Storage.Blobs. Each member that touches data goes through
 * the container client, with no caching. Get downloads a blob into memory and decodes it, Set
 * encodes into memory and uploads with overwrite, and ContainsKey, Remove and Keys each ask the
 * service. So every call is a round trip and sees changes made by others. The constructor must
 * reach the account, since it creates the container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Azure.Storage.Blobs;

namespace BravoTro.MigrationAssistant.Helpers.IO.BlobStorage
{
    /// <summary>
    /// Implements the <see cref="IDictionary"/> interface over one blob container of a storage
    /// account, as FileDict does over a folder: each key is a blob name. Byte arrays are stored as
    /// they are, other values as DataContract XML. The container is created when missing. Like
    /// FileDict, it is not thread-safe.
    /// </summary>
    public class BlobDict<TValue> : IDictionary<string, TValue> where TValue : class
    {
        private readonly BlobContainerClient _container;

        /// <summary>
        /// connectionString names the account and containerName the container; because
        /// CreateIfNotExists contacts the service, a bad string or an unreachable account fails
        /// here.
        /// </summary>
        public BlobDict(string containerName, string connectionString)
        {
            _container = new BlobContainerClient(connectionString, containerName);
            _container.CreateIfNotExists();
        }

        /// <summary>
        /// Throws when the blob is missing or cannot be decoded; TryGetValue and the indexer turn
        /// that into false or a KeyNotFoundException.
        /// </summary>
        private TValue Get(string key)
        {
            using (var stream = new MemoryStream())
            {
                _container.GetBlobClient(key).DownloadTo(stream);
                // For byte[] the downloaded bytes are returned as they are; otherwise the stream
                // is rewound to 0 first, because DownloadTo leaves it at the end.
                if (typeof(TValue) == typeof(byte[]))
                    return stream.ToArray() as TValue;
                stream.Position = 0;
                return (TValue)new DataContractSerializer(typeof(TValue)).ReadObject(stream);
            }
        }

        private void Set(string key, TValue value)
        {
            using (var stream = new MemoryStream())
            {
                var bytes = value as byte[];
                if (bytes != null)
                    stream.Write(bytes, 0, bytes.Length);
                else
                    new DataContractSerializer(typeof(TValue)).WriteObject(stream, value);
                // Rewound so that Upload reads from the start; the true argument lets an existing
                // blob be replaced, which the indexer setter relies on.
                stream.Position = 0;
                _container.GetBlobClient(key).Upload(stream, true);
            }
        }

        #region Generic Exposure Implementation
        public void Add(string key, TValue value)
        {
            // This takes two round trips: an existence check, then the upload.
            if (this.ContainsKey(key))
                throw new ArgumentException("A blob with the same name already exists in this container");
            this.Set(key, value);
        }

        public bool ContainsKey(string key)
        {
            return _container.GetBlobClient(key).Exists().Value;
        }

        public ICollection<string> Keys
        {
            // Lists every blob in the container by name each time Keys is read, returning a new
            // array.
            get { return _container.GetBlobs().Select(b => b.Name).ToArray(); }
        }

        public bool Remove(string key)
        {
            return _container.GetBlobClient(key).DeleteIfExists().Value;
        }

        public bool TryGetValue(string key, out TValue value)
        {
            try
            {
                // Any failure, whether a missing blob, a network error or a decode error, gives
                // false with value null.
                value = this.Get(key);
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        public ICollection<TValue> Values
        {
            get { throw new NotImplementedException(); }
        }

        public TValue this[string key]
        {
            get
            {
                try
                {
                    return this.Get(key);
                }
                catch (Exception ex)
                {
                    // Every failure of Get, not just a missing blob, is reported as
                    // KeyNotFoundException, with the original exception inside.
                    throw new KeyNotFoundException("The blob does not exist in this container", ex);
                }
            }
            set { this.Set(key, value); }
        }

        public void Add(KeyValuePair<string, TValue> item)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(KeyValuePair<string, TValue> item)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public int Count
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            throw new NotImplementedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
