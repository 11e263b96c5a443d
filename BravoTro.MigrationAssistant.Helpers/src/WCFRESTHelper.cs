/*
 * Converts objects to and from DataContract XML text, and sends such XML in an HTTP POST that
 * returns the response body. ReturnPostMethodObject chains the three steps: serialize the request,
 * post it, and deserialize the reply into the given type.
 */
using System;
using System.Text;

using System.IO;
using System.Net;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class WCFRESTHelper
    {
        public static object ReturnPostMethodObject(object RequestObject, string RequestURL, Type ReturnType)
        {
            string requestXML = Serialize(RequestObject);
            string responseXML = CallPostMethod(requestXML, RequestURL);
            return Deserialize(responseXML, ReturnType);
        }

        /// <summary>
        /// Sends the text as UTF-8 with Content-Type text/xml and returns the trimmed response
        /// body. HTTP error statuses make GetResponse throw a WebException, which is not caught
        /// here.
        /// </summary>
        public static string CallPostMethod(string RequestXML, string RequestURL)
        {
            WebRequest request = WebRequest.Create(RequestURL);

            request.ContentType = "text/xml";
            request.Method = "POST";
            byte[] bytedata = System.Text.Encoding.UTF8.GetBytes(RequestXML);
            // ContentLength counts bytes, not characters, so it is taken from the encoded array.
            request.ContentLength = bytedata.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytedata, 0, bytedata.Length);
                requestStream.Close();

                using (WebResponse response = request.GetResponse())
                {
                    if (response == null)
                        return null;

                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        return sr.ReadToEnd().Trim();
                    }
                }
            }
        }

        public static string Serialize(object obj)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            using (StreamReader reader = new StreamReader(memoryStream))
            {
                // The serializer is built for obj's runtime type, so obj must not be null.
                DataContractSerializer serializer = new DataContractSerializer(obj.GetType());
                serializer.WriteObject(memoryStream, obj);
                // Rewinding is needed because after WriteObject the position sits at the end, and
                // ReadToEnd would return an empty string.
                memoryStream.Position = 0;
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The XML root must match toType's data contract; otherwise ReadObject throws a
        /// SerializationException.
        /// </summary>
        public static object Deserialize(string xml, Type toType)
        {
            using (Stream stream = new MemoryStream())
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(xml);
                stream.Write(data, 0, data.Length);
                stream.Position = 0;
                DataContractSerializer deserializer = new DataContractSerializer(toType);
                return deserializer.ReadObject(stream);
            }
        }
    }
}
