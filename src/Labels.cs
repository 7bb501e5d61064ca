/*
 * Holds the labels of the selected language in a lazily created Labels object. Load looks up the
 * language asset in LabelManager's list, flattens its JSON into a key-to-text dictionary and fires
 * onLanguageLoaded. GetLabel then reads from that dictionary and substitutes placeholders.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
public class Labels {
    [System.Serializable]
    public class LanguageInfo {
        public string name;
        public Language language;

        public TextAsset asset;
    }

    public enum Language {
        en_US = 0
    }

    public delegate void OnLanguageLoaded();

    private static Labels instance = null;

    private Dictionary<string, string> labels = new Dictionary<string, string>();


    public static OnLanguageLoaded onLanguageLoaded;

    public static Labels GetInstance() {
        if(instance == null) {
            instance = new Labels();
        }

        return instance;
    }

    private Labels() {
    }

    public string GetLabel( string _key, Dictionary<string, string> _values, string _default) { 
        if(_key == null)
            return _default;

        // A null key returns _default unchanged. A missing key returns _default, or the key itself
        // when _default is null.
        string label = _default ?? _key;

        if(labels.ContainsKey(_key))
            label = labels[_key];

        if(_values != null) {
            foreach(var kvp in _values) {
                // Each value replaces every "{name}" occurrence, so "{count} left" with count=3
                // gives "3 left".
                label = label.Replace("{" + kvp.Key + "}", kvp.Value);
            }
        }

        return label;
    }

    // Select a language: store its (flattened) labels and announce it.
    public bool Load(Language language) {
        List<LanguageInfo> languages = LabelManager.Instance?.languages;
        LanguageInfo info = languages?.Find(l => l.language == language);
        string json = info?.asset?.text;
        // When the manager, the language entry or its asset is missing, the current labels stay in
        // place and no event fires.
        if (json == null)
            return false;

        // The dictionary is replaced whole, not merged, so keys from the previous language
        // disappear.
        labels = EvraRex.File.FlattenJSON(JObject.Parse(json), "");
        onLanguageLoaded?.Invoke();
        return true;
    }
}
}
