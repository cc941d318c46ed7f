using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SearchHelper
{
    public static class Helper
    {
        public static string ConvertFromJsonToString(string json)
        {
            return JToken.Parse(json).ToString(Formatting.None);
        }

        public static string ConvertToJsonArray(List<string> items, bool itemsAreJson)
        {
            return new JArray(items.Select(item => itemsAreJson ? JToken.Parse(item) : new JValue(item))).ToString(Formatting.None);
        }
    }
}
