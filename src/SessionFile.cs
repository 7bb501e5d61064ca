/*
 * Stores the session token in a small JSON file; CreateLocal places it at a fixed path under the
 * persistent data folder.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    public class SessionFile
    {
        public const string PATH = "user/account/session.json";
        readonly string path;

        public SessionFile(string _path)
        {
            path = _path;
        }

        public static SessionFile CreateLocal()
        {
            return new SessionFile(EvraRex.File.GetPersistentDataPath(PATH));
        }

        public string Read()
        {
            // Read returns null for a missing file, and for a token that is absent, not a string
            // or empty.
            if (!File.Exists(path))
                return null;
            try
            {
                JToken token = JObject.Parse(File.ReadAllText(path))["token"];
                return token != null && token.Type == JTokenType.String && ((string)token).Length > 0 ? (string)token : null;
            }
            catch (Exception exception) when (exception is Newtonsoft.Json.JsonException || exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning($"SessionFile: ignoring unreadable {path}: {exception.Message}");
                return null;
            }
        }

        public void Write(string _token)
        {
            EvraRex.File.WriteFile(path, new JObject { ["token"] = _token }.ToString());
        }

        public void Delete()
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
