/*
 * Presents another string-keyed dictionary through a format template: every key passes through
 * string.Format before it reaches the inner dictionary, so with template "Log.{0}" the key "x"
 * reads and writes inner key "Log.x". Keys runs the mapping backwards by turning the template into
 * a regex, keeping the inner keys that match and returning the captured part. Count and the
 * enumerator are built on Keys, and the enumerator reads each value back through the indexer, so
 * keys are mapped out and then in again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravoTro.MigrationAssistant.Helpers.IO
{
    public class DictFilter<TValue> : IDictionary<string, TValue> where TValue : class
    {
        public DictFilter(string template, IDictionary<string, TValue> innerDict)
        {
            this.Template = template;
            this._InnerDict = innerDict;
        }
        protected IDictionary<string, TValue> _InnerDict { get; set; }
        public string Template { get; protected set; }
        
        /// <summary>
        /// {0} is the slot for the key; any other format item or unescaped brace in Template makes
        /// string.Format throw.
        /// </summary>
        private string GetFullKey(string key)
	    {            
            return string.Format(this.Template, key);
	    }

        #region Overrides
        public void Add(string key, TValue value)
        {
            this._InnerDict.Add(this.GetFullKey(key), value);
        }

        public bool ContainsKey(string key)
        {
            return this._InnerDict.ContainsKey(this.GetFullKey(key));
        }

        public ICollection<string> Keys
        {
            get {
                // The template is turned into a regex by replacing {0} with a named group; the rest
                // of the template is matched literally, from the start of the key or of a file name
                // in it (FileDict's keys are full paths) to the end of the key.
                string valuesPattern = @"(?<![^\\/])" + string.Join("(?<KEY>.*)",
                    this.Template.Split(new[] { "{0}" }, StringSplitOptions.None).Select(Regex.Escape)) + @"\z";
                // Example: template "Log.{0}" gives the pattern (?<![^\\/])Log\.(?<KEY>.*)\z, so
                // inner key "C:\dir\Log.a.txt" yields "a.txt", while an inner key of just "Log."
                // is dropped because its captured part is empty. The regex runs over every inner
                // key on each call.
                return this._InnerDict.Keys
                    .Select(
                        k => Regex.Match(k, valuesPattern))
                    .Where(
                        m => m.Success && !string.IsNullOrWhiteSpace(m.Groups["KEY"].Value))
                    .Select(
                        m => m.Groups["KEY"].Value).ToArray();
            }
        }

        public bool Remove(string key)
        {
            return this._InnerDict.Remove(this.GetFullKey(key));
        }

        public bool TryGetValue(string key, out TValue value)
        {
            return this._InnerDict.TryGetValue(this.GetFullKey(key), out value);
        }

        public TValue this[string key]
        {
            get { return this._InnerDict[this.GetFullKey(key)]; }
            set { this._InnerDict[this.GetFullKey(key)] = value; }
        }

        public ICollection<TValue> Values
        {
            get { throw new NotImplementedException(); }
        }

        public void Add(KeyValuePair<string, TValue> item)
        {
            this.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(KeyValuePair<string, TValue> item)
        {
            // Only the key is checked; the pair's value is ignored.
            return this.ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public int Count
        {
            get
            {
                // Count re-runs the Keys regex over the whole inner dictionary, so it costs as
                // much as listing Keys.
                return this.Keys.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return this._InnerDict.IsReadOnly; }
        }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            // The pair's value is ignored; removal is by key alone.
            return this.Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            return new DictFilterEnumerator<TValue>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }

    /// <summary>
    /// Walks the filter's keys as they stood when the enumerator was created, fetching each value
    /// only when Current is read.
    /// </summary>
    public class DictFilterEnumerator<TValue> : IEnumerator<KeyValuePair<string, TValue>> where TValue : class
    {
        private DictFilter<TValue> _dict;
        private int _position = -1;
        private int _count;
        private string[] _keyNames;
        public DictFilterEnumerator(DictFilter<TValue> dict)
        {
            this._dict = dict;
            this._count = this._dict.Count;
            this._keyNames = this._dict.Keys.ToArray();
        }

        public KeyValuePair<string, TValue> Current
        {
            get {
                // Reading Current before the first MoveNext indexes position -1 and throws; after
                // Dispose the array is null and it throws as well.
                string key = this._keyNames[this._position];
                return new KeyValuePair<string, TValue>(key, this._dict[key]);
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return this.Current; }
        }

        public bool MoveNext()
        {
            this._position++;
            // Returns false once position reaches the count taken at construction; Reset sets it
            // back to before the first element.
            return (this._position < this._count);
        }

        public void Reset()
        {
            this._position = -1;
        }

        public void Dispose()
        {            
            this._keyNames = null;
        }
    }
}
