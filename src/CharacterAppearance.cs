/*
 * Holds one character look as a race, a gender, and maps from part slots and color slots to option
 * ids, with deep-copy and value-comparison helpers. ToJson writes race, gender, a body object of
 * parts and a colors object. FromJson reads the same shape back leniently: a missing or unknown
 * race or gender is left at the enum default, and any entry whose key is not a known enum name or
 * whose value is not a string is dropped with a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    public class CharacterAppearance
    {
        public readonly Dictionary<CustomizablePartType, string> parts = new Dictionary<CustomizablePartType, string>();
        public readonly Dictionary<CustomizableColorType, string> colors = new Dictionary<CustomizableColorType, string>();
        public CustomizableRace race;
        public CustomizableGender gender;

        /// <summary>
        /// Copies the entries into the clone's own dictionaries, so editing the clone leaves this
        /// look untouched; sharing the id strings is harmless because strings are immutable.
        /// </summary>
        public CharacterAppearance Clone()
        {
            CharacterAppearance clone = new CharacterAppearance { race = race, gender = gender };
            foreach (KeyValuePair<CustomizablePartType, string> pair in parts)
                clone.parts[pair.Key] = pair.Value;
            foreach (KeyValuePair<CustomizableColorType, string> pair in colors)
                clone.colors[pair.Key] = pair.Value;
            return clone;
        }

        public bool SameAs(CharacterAppearance _other)
        {
            if (_other == null)
                return false;
            // Two looks match only when race, gender and every part and color entry are equal;
            // entry order does not matter.
            if (race != _other.race || gender != _other.gender)
                return false;
            return SameEntries(parts, _other.parts) && SameEntries(colors, _other.colors);
        }

        static bool SameEntries<TKey>(Dictionary<TKey, string> _a, Dictionary<TKey, string> _b)
        {
            // Equal counts plus every key of _a found in _b with the same value mean the maps hold
            // the same entries, because keys are unique.
            if (_a.Count != _b.Count)
                return false;
            foreach (KeyValuePair<TKey, string> pair in _a)
            {
                if (!_b.TryGetValue(pair.Key, out string other) || other != pair.Value)
                    return false;
            }
            return true;
        }

        public JObject ToJson()
        {
            JObject body = new JObject();
            // Sorting by enum value gives a fixed property order, so equal looks produce the same
            // JSON text.
            foreach (KeyValuePair<CustomizablePartType, string> pair in parts.OrderBy(_p => (int)_p.Key))
                body.Add(pair.Key.ToString(), pair.Value);
            JObject colorBody = new JObject();
            foreach (KeyValuePair<CustomizableColorType, string> pair in colors.OrderBy(_c => (int)_c.Key))
                colorBody.Add(pair.Key.ToString(), pair.Value);
            JObject json = new JObject();
            json.Add("race", race.ToString());
            json.Add("gender", gender.ToString());
            json.Add("body", body);
            json.Add("colors", colorBody);
            return json;
        }

        public static CharacterAppearance FromJson(JObject _json)
        {
            CharacterAppearance appearance = new CharacterAppearance();
            if (_json == null)
                return appearance;
            TryParseName(ReadString(_json["race"]), out appearance.race);
            TryParseName(ReadString(_json["gender"]), out appearance.gender);
            if (_json["body"] is JObject body)
            {
                foreach (KeyValuePair<string, JToken> pair in body)
                {
                    string id = ReadString(pair.Value);
                    if (id != null && TryParseName(pair.Key, out CustomizablePartType type))
                        appearance.parts[type] = id;
                    else
                        Debug.LogWarning($"CharacterAppearance: dropped part entry '{pair.Key}'");
                }
            }
            if (_json["colors"] is JObject palette)
            {
                foreach (KeyValuePair<string, JToken> pair in palette)
                {
                    string id = ReadString(pair.Value);
                    if (id != null && TryParseName(pair.Key, out CustomizableColorType type))
                        appearance.colors[type] = id;
                    else
                        Debug.LogWarning($"CharacterAppearance: dropped color entry '{pair.Key}'");
                }
            }
            return appearance;
        }

        static string ReadString(JToken _token)
        {
            return _token != null && _token.Type == JTokenType.String ? (string)_token : null;
        }

        static bool TryParseName<T>(string _name, out T _value) where T : struct, Enum
        {
            // Enum.IsDefined with a string accepts only exact member names, so numeric strings
            // such as "3" and comma-separated flag lists, which Enum.TryParse alone would accept,
            // are rejected.
            if (!string.IsNullOrEmpty(_name) && Enum.IsDefined(typeof(T), _name))
                return Enum.TryParse(_name, out _value);
            _value = default;
            return false;
        }
    }
}
