// Stand-in for the outside web services that the assistant talks to, on one local address:
//   POST /autodiscover/autodiscover.xml  Exchange autodiscover (Outlook schema), answered from the
//                                        request: the signed-in user must be the address asked for.
//   POST /inputs/...                     the log collector: each posted entry is kept.
//   POST /zentafen/activation            the activation (licence) service: refuses every request,
//                                        with an "error" reply that names the reason.
//   POST /zentafen/...                   the report service (issue reports, notes, migration
//                                        updates): each posted report is kept.
//   GET  /inputs/..., /zentafen/...      the entries kept under that path, as a JSON array.
// Usage: WebServices.exe http://127.0.0.1:PORT/   (runs until it is stopped)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WebServices
{
    public static class Program
    {
        private static readonly List<KeyValuePair<string, string>> Received = new List<KeyValuePair<string, string>>();

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:18080/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Answer(context.Response, 500, "text/plain", ex.Message);
                }
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = request.Url.AbsolutePath.ToLowerInvariant();

            switch (path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
            {
                case "autodiscover":
                    Autodiscover(request, response, body);
                    break;
                case "inputs":
                case "zentafen":
                    if (path == "/zentafen/activation")
                    {
                        Answer(response, 200, "application/json", "{\"type\":\"error\",\"status\":403,\"message\":\"Forbidden\","
                            + "\"error\":\"This address is not licensed to use the Outlook Setup Assistant.\"}");
                        break;
                    }
                    lock (Received)
                    {
                        if (request.HttpMethod == "POST")
                        {
                            Received.Add(new KeyValuePair<string, string>(path, body));
                            Answer(response, 200, "application/json", "{\"response\":\"ok\"}");
                        }
                        else
                        {
                            var kept = Received.Where(r => r.Key == path || r.Key.StartsWith(path + "/")).Select(r => r.Value);
                            Answer(response, 200, "application/json", "[" + string.Join(",", kept) + "]");
                        }
                    }
                    break;
                default:
                    Answer(response, 404, "text/plain", "Not found: " + path);
                    break;
            }
        }

        private static void Autodiscover(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            XNamespace requestSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
            var email = (string)XDocument.Parse(body).Descendants(requestSchema + "EMailAddress").FirstOrDefault();

            string[] credentials = null;
            var authorization = request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Basic "))
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            }
            // Any non-empty password passes as long as the user name matches the address asked
            // for. Exchange checks the password against the account and answers 401 when it is
            // wrong.
            if (credentials == null || credentials.Length < 2 || credentials[1].Length == 0
                || !string.Equals(credentials[0], email, StringComparison.OrdinalIgnoreCase))
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"autodiscover\"");
                Answer(response, 401, "text/plain", "Unauthorized");
                return;
            }

            string account;
            int at = email.IndexOf('@');
            if (at < 1)
            {
                account = "<Error><ErrorCode>600</ErrorCode><Message>Invalid Request</Message></Error>";
            }
            else
            {
                // The mailbox server is named, as Exchange Online does, by a GUID at the domain.
                var mailboxGuid = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));
                // The GUID comes from a hash of the lower-cased address rather than from a
                // mailbox, so an address gets the same server name on every call. Two addresses
                // that differ only in case get the same name.
                account = string.Format(
                    "<User><AutoDiscoverSMTPAddress>{0}</AutoDiscoverSMTPAddress></User><Account><AccountType>email</AccountType><Action>settings</Action>"
                    + "<Protocol><Type>EXCH</Type><Server>{1}@{2}</Server></Protocol><Protocol><Type>EXPR</Type><Server>{3}</Server></Protocol></Account>",
                    email, mailboxGuid, email.Substring(at + 1), request.Url.Host);
            }
            Answer(response, 200, "text/xml",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Autodiscover xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006\">"
                + "<Response xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a\">" + account + "</Response></Autodiscover>");
        }

        private static void Answer(HttpListenerResponse response, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
