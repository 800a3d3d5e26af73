/*
 * Writes any object to a file as JSON text, replacing the file's contents, and parses JSON text
 * into a requested type, both through Newtonsoft.Json.
 */
using System.IO;
using Newtonsoft.Json;

namespace BoreOctopus.App.Core.Helper
{
    public static class JsonHelper
    {
        public static void SaveToFile(object value, string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(value));
        }

        public static T DeserializeObject<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
