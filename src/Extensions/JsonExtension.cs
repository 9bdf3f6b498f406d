using Newtonsoft.Json;

namespace FensaZo.Common.Extensions
{
    public static class JsonExtension
    {
        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
        public static string SerializeObject(this object obj)
        {
            return JsonConvert.SerializeObject(obj, serializerSettings);
        }

        public static T DeserializeObject<T>(this string json)
        {
            // Uses default settings, not the shared ones above. A "null" input yields default(T).
            return JsonConvert.DeserializeObject<T>(json); 
        }
    }
}
