/*
 * Stores each value as a file named by its key inside one existing directory, written and read
 * with DataContractSerializer for TValue. Every operation combines DirectoryPath with the key and
 * nothing is cached, so the file system is the only state. Add refuses an existing file while the
 * indexer setter overwrites it, and reads that fail for any reason become false from TryGetValue
 * or KeyNotFoundException from the indexer. Keys returns full paths rather than bare names, which
 * is why DictFilter's pattern matches after the last slash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.IO.FileStorage
{
    /// <summary>
    /// Implements the <see cref="IDictionary"/> interface using <see cref="System.IO.File"/>
    /// for file-system storage. It is NOT thread-safe!
    /// </summary>
    public class FileDict<TValue> : IDictionary<string, TValue> where TValue:class
    {

	    /// <summary>
	    /// Initializes a new instance of the <see cref="FileDict{TValue}"/> class.
	    /// </summary>
	    /// <param name="directoryPath">The directory path.</param>
	    public FileDict(string directoryPath) 
        {
		    // The directory is never created here; a missing one makes construction throw.
		    if (!Directory.Exists(directoryPath))
			    throw new Exception("Directory doesn't exist");
		    this.DirectoryPath = directoryPath;
	    }

        public string DirectoryPath { get; set; }

	    private TValue Get(string key) 
        {
		    // A missing key makes File.OpenRead throw, and callers turn that into false or
		    // KeyNotFoundException.
		    using (Stream stream = File.OpenRead(Path.Combine(this.DirectoryPath, key)))
            {
			    DataContractSerializer serializer = new DataContractSerializer(typeof(TValue));
			    return (TValue)serializer.ReadObject(stream);
		    }
	    }

	    private void Set(string key, TValue value) 
        {
		    // File.Create truncates any existing file, so setting an existing key replaces its
		    // whole content.
		    using (Stream stream = File.Create(Path.Combine(this.DirectoryPath, key))) 
            {
			    DataContractSerializer serializer = new DataContractSerializer(typeof(TValue));
			    serializer.WriteObject(stream, value);
		    }
	    }
        #region Generic Exposure Implementation
        public void Add(string key, TValue value)
	    {
            // Unlike the indexer setter, Add only writes when no file of that name exists yet.
            if (!File.Exists(Path.Combine(this.DirectoryPath, key)))
                this.Set(key, value);
            else
                throw new ArgumentException("A file with the same name already exists in this directory");
        }

        public bool ContainsKey(string key)
        {
            return File.Exists(Path.Combine(this.DirectoryPath, key));
        }

        public ICollection<string> Keys
        {
            // Lists files in the top directory only, as full paths, and counts every file there,
            // including files this class did not write.
            get { return Directory.EnumerateFiles(this.DirectoryPath).ToArray(); }
        }

        public bool Remove(string key)
        {
            try
            {
                // File.Delete does not throw for a missing file, so this returns true for an
                // absent key and false only when deletion itself throws.
                File.Delete(Path.Combine(this.DirectoryPath, key));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TryGetValue(string key, out TValue value)
        {
            // Any exception, including a file that does not deserialize as TValue, is reported as
            // a missing key.
            try
            {
                value = this.Get(key);
                return true;
            }
            catch {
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
            get {
                try
                {
                    return this.Get(key);
                }
                catch (Exception ex)
                {
                    // The original failure is kept as the inner exception.
                    throw new KeyNotFoundException("The file name does not exist in this container", ex);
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
            get { return this.Keys.Count; }
        }

        public bool IsReadOnly
        {
            get { throw new NotImplementedException(); }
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
