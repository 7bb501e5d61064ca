using System.Collections.Generic;
using EvraRex;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    /// <summary>
    /// Scene singleton holding the language list; the first instance kept in Awake loads the
    /// default language, later copies destroy themselves.
    /// </summary>
    public class LabelManager : MonoBehaviour
    {
        // Singleton instance
        private static LabelManager _instance;
        public static LabelManager Instance
        {
            get
            {
                if (_instance == null) {
                    Debug.LogError("LabelManager instance is null!");
                }
                return _instance;
            }
        }
        public Labels.Language defaultLanguage;
        public List<Labels.LanguageInfo> languages = new List<Labels.LanguageInfo>(); // add languages in inspector

        /// <summary>Translate the key using the current language.</summary>
        /// <param name="_key">Example: "main.greet"</param>
        /// <param name="_default">Returns _default if the key is not found.</param>
        public static string Translate(string _key, string _default = null)
        {
            return Translate(_key, new Dictionary<string, string>(), _default);
        }

        /// <summary>Translate the key using the current language.</summary>
        /// <param name="_key">Example: "main.greet"</param>
        /// <param name="_values">Placeholders and their values. Example: {"name": "Alex"}</param>
        /// <param name="_default">Returns _default if the key is not found.</param>
        public static string Translate(string _key, Dictionary<string, string> _values, string _default = null)
        {
            // Falls back to _default when there is no instance, so callers get _default rather
            // than the key before a LabelManager exists.
            return Instance?.GetLabel(_key, _values, _default) ?? _default;
        }

        /// <summary>Get a label from the current language.</summary>
        /// <param name="_key">Example: "main.greet"</param>
        /// <param name="_values">Placeholders and their values. Example: {"name": "Alex"}</param>
        /// <param name="_default">Returns _default if the key is not found.</param>
        public string GetLabel(string _key, Dictionary<string, string> _values, string _default)
        {
            // When there is no Labels instance or its lookup gives null, the key itself is shown,
            // so an untranslated label stays visible.
            return Labels.GetInstance()?.GetLabel(_key, _values, _default) ?? _key;
        }

        /// <summary>Load a language</summary>
        public void LoadLanguage(Labels.Language _language)
        {
            // Load reporting false only logs an error; the previously loaded language, if any, is
            // not restored here.
            if (Labels.GetInstance().Load(_language)) {
                Debug.Log($"{EvraRex.Debug.Colorize("[LabelManager]", EvraRex.Debug.blue)} loaded {EvraRex.Debug.Colorize($"[{_language}]", EvraRex.Debug.blue)}");
            } else {
                Debug.LogError($"{EvraRex.Debug.Colorize("[LabelManager]", EvraRex.Debug.blue)} failed to load {EvraRex.Debug.Colorize($"[{_language}]", EvraRex.Debug.blue)}");
            }
        }

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[LabelManager]", EvraRex.Debug.blue) + " loaded");
            // A duplicate is destroyed before it can load a language, so only the kept instance
            // ever calls LoadLanguage.
            if (_instance != null && _instance != this) {
                Destroy(gameObject);
            } else {
                _instance = this;
                LoadLanguage(defaultLanguage);
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so a destroyed duplicate cannot null
            // out the live one.
            if (_instance == this) {
                _instance = null;
            }
        }
    }
}
