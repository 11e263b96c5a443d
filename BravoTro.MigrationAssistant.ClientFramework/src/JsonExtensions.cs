using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CV.GLL.Common
{
    /// <summary>
    /// JSON text of objects and objects of JSON text, by Json.NET. Enum values are written by
    /// name, as the service contracts send them.
    /// </summary>
    public static class JsonExtensions
    {
        public static string ToJson<T>(this T value)
        {
            return JsonConvert.SerializeObject(value, new StringEnumConverter());
        }

        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
