/*
 * Asks an Exchange autodiscover service over HTTP where a user's mailbox server and Outlook
 * Anywhere proxy are. Autodiscover builds the request XML, posts it with a Basic header and reads
 * the whole answer as text. It then takes, for each wanted Type, the Server of the first Protocol
 * element of that Type.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace CV.GLL.Common.Net
{
    public static class Mail
    {
        /// <summary>
        /// The response schema is both sent as the acceptable one and used to find the answer's
        /// elements, so a reply in another namespace yields no Protocol and ends in
        /// InvalidOperationException.
        /// </summary>
        private const string RequestSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
        private const string ResponseSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        /// <summary>
        /// Sends the Outlook autodiscover request for user to url/autodiscover/autodiscover.xml,
        /// signed in with Basic authentication. The "AutodiscoverUrl" setting, when present, is the
        /// server asked instead of url. HTTP errors come back as WebException, an answer without an
        /// Exchange server (an error, a redirect, a web-only account) as InvalidOperationException
        /// carrying the answer; an empty answer gives null.
        /// </summary>
        public static AutodiscoverResponse Autodiscover(string user, string password, string url, int timeoutMs)
        {
            string server = ConfigurationManager.AppSettings["AutodiscoverUrl"];
            if (string.IsNullOrEmpty(server))
            {
                server = url;
            }

            var request = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/autodiscover/autodiscover.xml");
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            // The header is set by hand, so the credentials go with the first request rather than
            // waiting for a challenge; "user:password" is encoded as UTF-8, then Base64.
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));

            // The address is escaped so that characters such as & or < in it do not break the XML.
            string body = string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Autodiscover xmlns=\"{0}\"><Request><EMailAddress>{1}</EMailAddress><AcceptableResponseSchema>{2}</AcceptableResponseSchema></Request></Autodiscover>",
                RequestSchema, SecurityElement.Escape(user), ResponseSchema);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // ContentLength has to be set before GetRequestStream, since it cannot be changed once
            // the stream is open.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            string answer;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                answer = reader.ReadToEnd();
            }
            if (string.IsNullOrWhiteSpace(answer))
            {
                return null;
            }

            XNamespace ns = ResponseSchema;
            var protocols = XDocument.Parse(answer).Descendants(ns + "Protocol").ToList();
            // For a Type, gives the text of the Server child of the first Protocol of that Type,
            // or null when there is none. For example, serverOf("EXPR") on an answer with only an
            // EXCH protocol gives null, so Proxy is null.
            Func<string, string> serverOf = type => protocols
                .Where(p => (string)p.Element(ns + "Type") == type)
                .Select(p => (string)p.Element(ns + "Server"))
                .FirstOrDefault();

            string exchangeServer = serverOf("EXCH");
            if (string.IsNullOrEmpty(exchangeServer))
            {
                throw new InvalidOperationException(answer);
            }
            return new AutodiscoverResponse { Server = exchangeServer, Proxy = serverOf("EXPR") };
        }
    }
}
