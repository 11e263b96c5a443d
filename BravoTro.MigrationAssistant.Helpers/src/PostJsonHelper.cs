using System.Net;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Posts a JSON request and returns the response text; the JSON twin of
    /// WCFRESTHelper.CallPostMethod. An HTTP error status or a failed connection throws.
    /// </summary>
    public static class PostJsonHelper
    {
        public static string CallPostMethod(string json, string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, "POST", json).Trim();
            }
        }
    }
}
