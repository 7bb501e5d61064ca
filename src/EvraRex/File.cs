/*
 * Static file helpers. They build paths under Unity's streaming assets, persistent data and the
 * application base directory, read and write whole text files, and parse JSON with Newtonsoft.
 * FlattenJSON turns nested objects into a flat map from dot-joined keys to value strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EvraRex
{
    public class File
    {
        public static string GetStreamingAssetsPath(string _file)
        {
            return System.IO.Path.Combine(UnityEngine.Application.streamingAssetsPath, _file);
        }

        public static string GetPersistentDataPath(string _file)
        {
            return System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, _file);
        }

        public static string GetApplicationPath(string _file)
        {
            return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, _file);
        }

        public static string ReadFile(string _path)
        {
            return System.IO.File.ReadAllText(_path);
        }

        public static void WriteFile(string _path, string _content)
        {
            // Ensure the directory exists before writing
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, _content);
        }

        public static JObject ReadJSON(string _path)
        {
            return JObject.Parse(ReadFile(_path));
        }

        /// <summary>
        /// Recurses once per property and extends the prefix with a dot and the property name. For
        /// example, {"a":{"b":1}} gives "a.b" mapped to "1". Arrays match neither branch and add
        /// nothing.
        /// </summary>
        public static Dictionary<string, string> FlattenJSON(JToken _token, string prefix = "")
        {
            var dict = new Dictionary<string, string>();

            if (_token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                {
                    string newKey = string.IsNullOrEmpty(prefix) ? prop.Name : prefix + "." + prop.Name;
                    // Later keys overwrite earlier ones, so a property name that itself contains a
                    // dot can collide with a nested path.
                    foreach (var kvp in FlattenJSON(prop.Value, newKey))
                        dict[kvp.Key] = kvp.Value;
                }
            }
            else if (_token is JValue val)
            {
                dict[prefix] = val.ToString();
            }

            return dict;
        }
    }
}
