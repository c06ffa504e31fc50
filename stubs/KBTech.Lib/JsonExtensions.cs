// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): reading result values.
using Newtonsoft.Json.Linq;

namespace KBTech.Lib
{
    public static class JsonExtensions
    {
        /// <summary>The value named name as T, or default(T) where it is missing or null.</summary>
        public static T ValueOf<T>(this JToken token, string name)
        {
            var value = token?[name];
            return value == null || value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }
    }
}
