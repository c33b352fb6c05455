using System;
using Newtonsoft.Json.Linq;

namespace CORE.Repositories
{
    public static class Extensions
    {
        //The property of that name, ignoring case; null when absent
        public static JToken Get(this JObject obj, string name)
        {
            // Lets Login read "result" even when the server sends "Result".
            return obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
