/*
 * Plain data classes for one save slot: metadata, character progress and story state. Free-form
 * parts are kept as Newtonsoft JSON arrays and objects, with an exception type that carries a
 * message.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    public class SlotMeta
    {
        /// <summary>
        /// levelKey values are this prefix followed by a level number.
        /// </summary>
        public const string LEVEL_KEY_PREFIX = "menu.singleplayer.level.";

        public int      slot;
        public string   displayName;
        public DateTime created;      // slot birth
        public DateTime lastSaved;
        public double   playTimeSeconds;
        public string   levelKey;     // "menu.singleplayer.level.<n>"
    }

    public struct PerkSave
    {
        public int level;    // current perk level
        public float xp;     // accumulated experience at that level

        public PerkSave(int _level, float _xp) { level = _level; xp = _xp; }
    }

    public class SlotCharacter
    {
        /// <summary>
        /// Kept as raw JSON so their contents are not typed here.
        /// </summary>
        public JArray                  skills     = new JArray();
        public JArray                  actionBars = new JArray();
        /// <summary>
        /// Perk id to its level and experience.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, PerkSave> perks = new System.Collections.Generic.Dictionary<int, PerkSave>();
        public LifetimeCounters        counters   = new LifetimeCounters();
    }

    public class SlotStory
    {
        public string  level;      // current scene
        public Act     act      = Act.I;
        public int     chapter  = 1;
        public JObject quests    = new JObject();
        public JObject decisions = new JObject();
    }

    public class SaveGame
    {
        /// <summary>
        /// Read-only; set the slot through meta.slot.
        /// </summary>
        public int  slot => meta.slot;   // forwarded from meta
        public SlotMeta      meta      = new SlotMeta();
        public SlotCharacter character = new SlotCharacter();
        public SlotStory     story     = new SlotStory();
    }

    /// <summary>
    /// Pairs a slot number with its state and its loaded game.
    /// </summary>
    public class SlotInfo
    {
        public int       slot;
        public SlotState state;
        public SaveGame  game;
    }

    public class SaveFormatException : Exception
    {
        public SaveFormatException(string _message) : base(_message) { }
    }
}
