using System;
using System.Collections.Generic;
using EvraRex;

namespace chronicle
{
    /// <summary>
    /// One piece of combat log text, in one of two shapes discriminated by <see cref="key"/>:
    ///
    /// <list type="bullet">
    /// <item><c>key != null</c> — a <see cref="LabelManager"/> key, with named args substituted
    /// into <c>{name}</c> placeholders at resolve time. Every piece carries the key, not a baked
    /// string, so flipping the language reflows the whole log.</item>
    /// <item><c>key == null</c> — verbatim text, such as a number or a slot's resolved name.</item>
    /// </list>
    ///
    /// Kept apart from <see cref="CombatLogEntry"/>/<see cref="CombatLogLine"/> so the log's
    /// storage and folding stay unable to reach the language layer.
    /// </summary>
    public sealed class CombatLogText
    {
        readonly List<KeyValuePair<string, CombatLogText>> args = new List<KeyValuePair<string, CombatLogText>>();

        /// <summary>
        /// Exactly one of key and verbatim is meaningful; key being null selects verbatim.
        /// </summary>
        CombatLogText(string _key, string _verbatim)
        {
            key = _key;
            verbatim = _verbatim;
        }

        public static CombatLogText Key(string _key) => new CombatLogText(_key, null);
        /// <summary>
        /// Null verbatim becomes empty, so Resolve never returns null for text pieces.
        /// </summary>
        public static CombatLogText Text(string _verbatim) => new CombatLogText(null, _verbatim ?? "");

        public string key { get; }
        public string verbatim { get; }

        /// <summary>An argument that must itself localise — a tag, a slot value, a perk name.</summary>
        public CombatLogText With(string _name, CombatLogText _value)
        {
            // Arguments are appended, not replaced: a repeated name is substituted by whichever
            // arrives first in the list.
            args.Add(new KeyValuePair<string, CombatLogText>(_name, _value ?? Text("")));
            return this;
        }

        /// <summary>A raw text argument — a formatted number, a level or a count — substituted verbatim.</summary>
        public CombatLogText With(string _name, string _verbatim) => With(_name, Text(_verbatim));

        /// <summary>A named argument by key, or null. Used by tests to assert structure.</summary>
        public CombatLogText Arg(string _name)
        {
            foreach (KeyValuePair<string, CombatLogText> _pair in args)
                if (_pair.Key == _name) return _pair.Value;
            return null;
        }

        /// <summary>
        /// Renders to display text. Unknown keys resolve to themselves (<see cref="Labels"/>'s
        /// contract), so a missing entry shows a readable placeholder rather than a blank row.
        /// </summary>
        public string Resolve(Func<string, string> _lookup)
        {
            if (key == null) return verbatim;
            // A missing lookup or a null answer shows the key itself.
            string _text = _lookup?.Invoke(key) ?? key;
            foreach (KeyValuePair<string, CombatLogText> _pair in args)
                _text = _text.Replace("{" + _pair.Key + "}", _pair.Value.Resolve(_lookup));
            return _text;
        }

        /// <summary>Production lookup; a test passes its own.</summary>
        public static string Labels(string _key) => LabelManager.Translate(_key, _key);
    }
}
