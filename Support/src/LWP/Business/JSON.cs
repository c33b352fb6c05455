/*
 * Thin wrappers over Newtonsoft's JsonConvert with default settings. CloneAs copies an object by
 * serializing it and reading it back as T, so only serialized members carry over. DumpToFile
 * writes indented text, while Serialize writes it compact.
 */
using System.IO;
using Newtonsoft.Json;

namespace LWP.Business
{
    public static class JSON
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T CloneAs<T>(object obj)
        {
            return Deserialize<T>(Serialize(obj));
        }

        public static T LoadFromFile<T>(string fileName)
        {
            return Deserialize<T>(File.ReadAllText(fileName));
        }

        public static void DumpToFile(string fileName, object obj)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }
    }
}
