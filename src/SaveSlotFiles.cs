using System;
using System.Globalization;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace chronicle
{
    /// <summary>
    /// The three files of a save slot (docs/architecture/metagame.md "Save
    /// format"):
    ///
    /// <code>
    /// slot-n/
    ///   meta.json       id, display name, times, playtime, current level
    ///   character.json  everything that persists with the player — skills,
    ///                   bars, perks, lifetime counters
    ///   story.json      the campaign cursor, the running run's quests and
    ///                   decisions
    /// </code>
    ///
    /// Pure translation between the data model and JSON text — no I/O, no
    /// clock — so the format is testable to the byte and SingleplayerSaves
    /// owns the disk. Every file carries its own version.
    /// </summary>
    public static class SaveSlotFiles
    {
        /// <summary>The current shape of every save file.</summary>
        public const int VERSION = 1;

        /// <summary>
        /// File names are shared by the writer and the reader; renaming one strands every existing
        /// save's copy of that file.
        /// </summary>
        public const string META = "meta.json";
        public const string CHARACTER = "character.json";
        public const string STORY = "story.json";

        /// <summary>Text to object — the syntax gate for a save file.</summary>
        /// <exception cref="JsonReaderException">not a single JSON object</exception>
        public static JObject Parse(string _text)
        {
            // Dates stay plain strings here; Date parses them itself.
            using (JsonTextReader _reader = new JsonTextReader(new StringReader(_text)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(_reader);
        }

        // -- Write -----------------------------------------------------------

        public static JObject WriteMeta(SlotMeta _meta)
        {
            // Times are written as UTC round-trip text, so a save taken in one time zone reads
            // back to the same instant in another.
            return new JObject
            {
                { "version",         VERSION },
                { "slot",            _meta.slot },
                { "displayName",     _meta.displayName },
                { "created",         Iso(_meta.created) },
                { "lastSaved",       Iso(_meta.lastSaved) },
                { "playTimeSeconds", _meta.playTimeSeconds },
                { "levelKey",        _meta.levelKey },
            };
        }

        public static JObject WriteCharacter(SlotCharacter _character)
        {
            // Perk ids become property names because JSON object keys must be strings; they are
            // written invariant so that ReadCharacter can parse them back.
            JObject _perks = new JObject();
            foreach (var _pair in _character.perks)
                _perks.Add(_pair.Key.ToString(CultureInfo.InvariantCulture),
                           new JObject { { "level", _pair.Value.level }, { "xp", _pair.Value.xp } });

            // Skills and bars are deep-cloned so the written tree shares no nodes with the live
            // character; a later edit in play cannot change a JObject already handed to the
            // writer.
            return new JObject
            {
                { "version",    VERSION },
                { "skills",     _character.skills.DeepClone() },
                { "actionBars", _character.actionBars.DeepClone() },
                { "perks",      _perks },
                { "counters",   (_character.counters ?? new LifetimeCounters()).ToJObject() },
            };
        }

        public static JObject WriteStory(SlotStory _story)
        {
            // The act is written as its integer value, so renumbering the Act enum changes what
            // every existing save means.
            return new JObject
            {
                { "version",   VERSION },
                { "act",       (int)_story.act },
                { "chapter",   _story.chapter },
                { "level",     _story.level },
                { "quests",    _story.quests.DeepClone() },
                { "decisions", _story.decisions.DeepClone() },
            };
        }

        // -- Read ------------------------------------------------------------

        /// <exception cref="SaveFormatException">missing or mistyped</exception>
        public static SlotMeta ReadMeta(JObject _json)
        {
            // The version gate runs before any field is read, so a newer file is refused as a
            // whole rather than half-read.
            Upgrade(_json, META);
            return new SlotMeta
            {
                slot            = Int(_json, "slot", META),
                displayName     = Str(_json, "displayName", META),
                created         = Date(_json, "created", META),
                lastSaved       = Date(_json, "lastSaved", META),
                playTimeSeconds = Num(_json, "playTimeSeconds", META),
                levelKey        = Str(_json, "levelKey", META)
            };
        }

        /// <exception cref="SaveFormatException">missing or mistyped</exception>
        public static SlotCharacter ReadCharacter(JObject _json)
        {
            Upgrade(_json, CHARACTER);

            SlotCharacter _character = new SlotCharacter
            {
                skills     = Arr(_json, "skills", CHARACTER),
                actionBars = Arr(_json, "actionBars", CHARACTER)
            };

            // A missing perks key and a non-object perks value are both rejected with the same
            // message.
            JObject _perks = _json["perks"] as JObject;
            if (_perks == null)
                throw new SaveFormatException("character.json: perks is not an object");

            foreach (JProperty _perk in _perks.Properties())
            {
                // Each perk key must parse as an invariant integer and its value must be an
                // object; one bad entry damages the whole file.
                if (!int.TryParse(_perk.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int _id)
                    || !(_perk.Value is JObject _data))
                    throw new SaveFormatException("character.json: bad perk entry '" + _perk.Name + "'");

                // A repeated id keeps the last entry, since the dictionary is assigned by index.
                _character.perks[_id] = new PerkSave(Int(_data, "level", CHARACTER), (float)Num(_data, "xp", CHARACTER));
            }

            // Counters are not checked here; whatever FromJObject makes of a missing or odd value
            // is what the character gets.
            _character.counters = LifetimeCounters.FromJObject(_json["counters"]);
            return _character;
        }

        /// <exception cref="SaveFormatException">missing or mistyped</exception>
        public static SlotStory ReadStory(JObject _json)
        {
            Upgrade(_json, STORY);

            int _act = Int(_json, "act", STORY);
            // A cursor naming an act that does not exist is rejected.
            if (!Enum.IsDefined(typeof(Act), _act))
                throw new SaveFormatException($"{STORY}: unknown act {_act}");

            int _chapter = Int(_json, "chapter", STORY);
            // Chapter zero is accepted; only negative values are rejected.
            if (_chapter < 0)
                throw new SaveFormatException($"{STORY}: chapter {_chapter}");

            return new SlotStory
            {
                act       = (Act)_act,
                chapter   = _chapter,
                level     = Str(_json, "level", STORY),
                quests    = _json["quests"]    as JObject ?? new JObject(),
                decisions = _json["decisions"] as JObject ?? new JObject()
            };
        }

        // -- Helpers ---------------------------------------------------------

        /// <summary>
        /// Refuses a file this build cannot read. A NEWER version is a save
        /// from a newer game: reject it and let the caller show the slot as
        /// damaged rather than load a truncating rewrite of it.
        /// </summary>
        private static void Upgrade(JObject _json, string _file)
        {
            JToken _token = _json["version"];
            // A version written as a float or a string counts as missing: 1.0 is refused just as
            // "1" is.
            if (_token == null || _token.Type != JTokenType.Integer)
                throw new SaveFormatException(_file + ": no version");

            int _version = (int)_token;
            if (_version > VERSION)
                throw new SaveFormatException($"{_file}: version {_version} is newer than {VERSION}");
            if (_version < 1) // there is no version 0; the first shipped shape is 1
                throw new SaveFormatException($"{_file}: unknown version {_version}");
        }

        /// <summary>ISO's profile — UTC, "o", Invariant. Nothing else on disk.</summary>
        private static string Iso(DateTime _time)
        {
            return _time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each reader helper throws SaveFormatException naming the file and key, and the slot
        /// screen turns that into a damaged slot.
        /// </summary>
        private static int Int(JObject _json, string _key, string _file)
        {
            JToken _token = _json[_key];
            if (_token == null || _token.Type != JTokenType.Integer)
                throw new SaveFormatException(_file + ": " + _key + " is not a whole number");
            return (int)_token;
        }

        /// <summary>
        /// Whole numbers are accepted where a fraction is expected, so playtime 120 and 120.0 both
        /// read.
        /// </summary>
        private static double Num(JObject _json, string _key, string _file)
        {
            JToken _token = _json[_key];
            if (_token == null || (_token.Type != JTokenType.Integer && _token.Type != JTokenType.Float))
                throw new SaveFormatException(_file + ": " + _key + " is not a number");
            return (double)_token;
        }

        private static string Str(JObject _json, string _key, string _file)
        {
            JToken _token = _json[_key];
            if (_token == null || _token.Type != JTokenType.String)
                throw new SaveFormatException(_file + ": " + _key + " is not text");
            return (string)_token;
        }

        private static JArray Arr(JObject _json, string _key, string _file)
        {
            if (!(_json[_key] is JArray _array))
                throw new SaveFormatException(_file + ": " + _key + " is not a list");
            return _array;
        }

        private static DateTime Date(JObject _json, string _key, string _file)
        {
            // RoundtripKind keeps the kind recorded in the text, so a "Z" stamp reads as UTC and
            // converting it again leaves it unchanged.
            if (!DateTime.TryParse(Str(_json, _key, _file), CultureInfo.InvariantCulture,
                                   DateTimeStyles.RoundtripKind, out DateTime _time))
                throw new SaveFormatException(_file + ": " + _key + " is not a date");
            return _time.ToUniversalTime();
        }
    }
}
