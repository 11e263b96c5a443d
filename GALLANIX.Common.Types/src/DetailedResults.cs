/*
 * Keeps a string-to-string result map whose stored form is an XML-serialized byte array in a
 * public field, with a deserialized copy cached alongside it. The cache is built lazily from the
 * bytes on first access. Every Add, AddOrUpdate or Remove edits the cache and then re-serializes
 * the whole map into the bytes, so the array reflects the latest change. Count, Keys, value and
 * ToString all read through the same cache, and UpdateFromProxyResults merges another instance
 * into this one entry by entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Since Dictionaries can't be serialized over SOAP, we construct the dictionary from
    /// a byte array which holds the results of serializing the dictionary. From that, 
    /// we can reconstruct the dictionary using the methods below.
    /// 
    /// </summary>
    /// 

    [Serializable()]
    public class DetailedResults
    {
        /// <summary>
        /// The stored form of the map. As a public field it is carried by XmlSerializer, so it is
        /// the copy of the entries that travels with the object.
        /// </summary>
        public byte[] serializedDictionary;

        /// <summary>
        /// Excluded from binary serialization, so after an instance is rebuilt this is null and the
        /// next access deserializes it again from serializedDictionary.
        /// </summary>
        [NonSerialized]
        private SerializableDictionary<string, string> _tempDictionary;

        /// <summary>
        /// Byte length of the last serialization; ToByteArray uses it to size the next stream's
        /// starting buffer.
        /// </summary>
        public long lengthOfBytes = 0;

        public long Count
        {
            get
            {
                return TempDictionary.Count;
            }
        }

        /// <summary>
        /// Inserts or overwrites the key, then re-serializes. Each call rewrites the full byte
        /// array, so the cost grows with the size of the map.
        /// </summary>
        public void AddOrUpdate(string key, string newValue)
         {
             if (TempDictionary.ContainsKey(key))
             {
                 TempDictionary[key] = newValue;
             }
             else
             {
                 TempDictionary.Add(key, newValue);
             }

             ToByteArray(TempDictionary);
         }

        /// <summary>
        /// Unlike AddOrUpdate, an existing key keeps its old value; the map is re-serialized either
        /// way.
        /// </summary>
        public void Add(string key, string newValue)
         {
             if (!TempDictionary.ContainsKey(key))
             {
                 TempDictionary.Add(key, newValue);
             }
             ToByteArray(TempDictionary);
         }

        /// <summary>
        /// A missing key is ignored, but the bytes are still rewritten.
        /// </summary>
        public void Remove(string key)
         {
             if (TempDictionary.ContainsKey(key))
             {
                 TempDictionary.Remove(key);
             }
             ToByteArray(TempDictionary);
         }

        /// <summary>
        /// Returns a new list, so callers may change the map while iterating it.
        /// </summary>
        public List<string> Keys
         {
             get
             {
                 return TempDictionary.Keys.ToList();
             }
         }

         /// <summary>
         /// Reads straight from the cache through the indexer, with no check for a missing key.
         /// </summary>
         public string value(string key)
         {
             return TempDictionary[key];
         }


         // Creation is a low impact operation
         private SerializableDictionary<string, string> TempDictionary
         {
             get
             {
                 // Only a null cache triggers a rebuild, so assigning serializedDictionary
                 // directly after the first access does not refresh what the other members see.
                 if (_tempDictionary == null)
                 {
                     _tempDictionary = toDictionary();
                 }

                 return _tempDictionary;
             }
         }

         /// <summary>
         /// Reconstruct the serialized dictionary from its XML serialization. 
         /// </summary>
         /// <returns>
         /// SerializableDictionary
         /// </returns>
         private SerializableDictionary<string, string> toDictionary()
         {
             // Up to three attempts: a normal deserialize, a retry with the default namespace
             // "GALLANIX.Common.Types", then a diagnostic map. A null array skips all of them and
             // yields an empty map.
             if(serializedDictionary != null)
             {
                 try
                 {
                      XmlSerializer  dictSerializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));
                      MemoryStream  sr =  new MemoryStream(serializedDictionary, 0, serializedDictionary.Length);
                      return (SerializableDictionary<string, string>)dictSerializer.Deserialize(sr);
                 }
                 catch(Exception e)
                 {
                     try
                     {
                         // Try Again with alternate namespace qualifier GALLANIX.Common.Types, not Common.Types
                         XmlSerializer dictSerializer = new XmlSerializer(typeof(SerializableDictionary<string, string>), "GALLANIX.Common.Types");
                         MemoryStream sr = new MemoryStream(serializedDictionary, 0, serializedDictionary.Length);
                         return (SerializableDictionary<string, string>)dictSerializer.Deserialize(sr);
                     }
                     catch
                     {
                     }

                     // if that fails, then return a dict with the exception
                     try
                     {
                         // Diagnostic map with the keys reason, exception, length and
                         // undeserialized, the last holding the raw bytes read as UTF-8. Because
                         // it becomes the cache, the next Add, AddOrUpdate or Remove serializes
                         // these entries over the original bytes.
                         SerializableDictionary<string, string> SD = new SerializableDictionary<string, string>();
                         SD.Add("reason", "DetailedResults could not be deserialized");
                         SD.Add("exception", e.ToString()); 
                         SD.Add("length", String.Format("{0}", serializedDictionary.Length));
                         SD.Add("undeserialized", Encoding.UTF8.GetString(serializedDictionary));
                         return SD;
                     }
                     catch
                     {
                     }
                 }
             }
             // Reached when serializedDictionary is null, or when building the diagnostic map
             // itself threw.
             return new SerializableDictionary<string, string>();
         }

         private void  ToByteArray(SerializableDictionary<string, string> dictionary)
         {
             // update the serializedDictionary
             try
             {
                 XmlSerializer dictSerializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));
                 // The starting capacity is the previous length plus 1000, e.g. 4200 after a
                 // 3200-byte serialization. The stream still grows if needed, and ToArray copies
                 // only the bytes actually written.
                 MemoryStream stream = new MemoryStream((int)this.lengthOfBytes +  1000);
                 dictSerializer.Serialize(stream, dictionary);
                 lengthOfBytes = stream.Length;
                 serializedDictionary =  stream.ToArray();
             }
             catch (Exception e)
             {
                 throw new Exception("Can't serialize the detailed results dictionary", e);
             }
         }

        /// <summary>
        /// Example: the entries Password=x, Mail=Completed and Cal=Failed, with the default true,
        /// give the error header, "Password: **" and "Cal: Failed"; with false, "Mail: Completed"
        /// is listed as well.
        /// </summary>
        public string ToString(bool hideCompleted = true)
         {
             StringBuilder sb = new StringBuilder();
             if (hideCompleted)
             {
                 sb.AppendLine("Action Detailed Error Results:");
             }
             else
             {
                 sb.AppendLine("Action Detailed Results:");
             }
                 
             foreach (string Key in TempDictionary.Keys)
             {
                 string Value = value(Key);
                 // A key spelled password in any letter case is masked whatever hideCompleted is.
                 // Only the exact value "Completed" is filtered out.
                 if (Key.ToLower() == "password")
                 {
                     sb.AppendLine(String.Format("{0}: {1}", Key, "**"));
                 }
                 else if (hideCompleted == false || Value != "Completed")
                 {
                     sb.AppendLine(String.Format("{0}: {1}", Key, Value));
                 }
             }
             return sb.ToString();
         }


        /// <summary>
        /// Copies every key of proxyResults into this map, overwriting keys the two share. Each
        /// entry triggers its own re-serialization, so merging n keys serializes n times.
        /// </summary>
        public void UpdateFromProxyResults(DetailedResults proxyResults)
        {
            foreach (string Key in proxyResults.Keys)
            {
                this.AddOrUpdate(Key, proxyResults.value(Key));
            }
        }


    }
}
