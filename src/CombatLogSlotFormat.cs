using System.Collections.Generic;
using EvraRex;

namespace chronicle
{
    /// <summary>
    /// The "Forge: …" summary, one slot at a time. The summary decides names by renderer, and
    /// material elements by their ledger tag, which are the same identifiers the tooltip's colour
    /// lookups use.
    /// </summary>
    public static class CombatLogSlotFormat
    {
        /// <summary>
        /// "3", "+1.5", "Fire". Colour is not in the string — the slot's renderer is the
        /// colour key, which is the point: <see cref="SlotRenderer"/> exists to stop the UI
        /// switching on the visible name, so the log must not either.
        /// </summary>
        public static CombatLogText Slot(SlotRenderer _renderer, CombatLogText _name, float _value)
        {
            // Material falls through to the named shape when its value is not a real element.
            switch (_renderer)
            {
                case SlotRenderer.Size:
                    return CombatLogText.Key(CombatLogKeys.SLOT_SIZE).With("value", CombatLogFormat.Number(_value));

                // The element's ledger tag key doubles as its display name, so the material reads
                // as e.g. the element's tag word.
                case SlotRenderer.Material when Material(_value, out LedgerTag _tag):
                    return CombatLogText.Key(CombatLogKeys.Tag(_tag));

                case SlotRenderer.Temperature:
                    return CombatLogText.Key(CombatLogKeys.SLOT_TEMPERATURE).With("value", Signed(_value));

                case SlotRenderer.Mass:
                    return CombatLogText.Key(CombatLogKeys.SLOT_MASS).With("value", CombatLogFormat.Number(_value));
            }

            // None/Secondary, plus a material whose slot value is not a valid element (an unfilled
            // slot). Named slots use their resolved name — "Blazing Edge 1", not the raw "1".
            return CombatLogText.Key(CombatLogKeys.SLOT_NAMED)
                .With("name", _name ?? CombatLogText.Text(""))
                .With("value", CombatLogFormat.Number(_value));
        }

        /// <summary>
        /// The localised name a <i>named</i> slot displays, or null when there is none: a
        /// perk-bound parameter whose perk is not in the set, a parameter whose perk does not
        /// verify, or an empty parameter name.
        /// </summary>
        public static CombatLogText Name(SkillParameter _parameter, Dictionary<int, PerkState> _perks)
        {
            // Null perks mean no name at all, even for parameters not bound to a perk.
            if (_parameter == null || _perks == null) return null;

            // Perk-bound parameters are named after their perk, and only while that perk is present.
            if (_parameter is SkillParameterSingle _single)
                return _perks.TryGetValue(_single.perk, out PerkState _state)
                    ? CombatLogText.Key(_state.definition.name)
                    : null;
            // Passive parameters follow the same perk-presence rule as single ones.
            if (_parameter is SkillParameterPassive _passive)
                return _perks.TryGetValue(_passive.perk, out PerkState _state)
                    ? CombatLogText.Key(_state.definition.name)
                    : null;

            // Other parameters must verify against the current perks before their name is used.
            if (!_parameter.VerifyPerk(_perks)) return null;

            string _name = _parameter.GetParameterName(_perks);
            return string.IsNullOrEmpty(_name) ? null : CombatLogText.Text(_name);
        }

        /// <summary>
        /// Joined in order through the localised join phrase, which keeps the phrases readable
        /// when a skill forges both a size and a temperature.
        /// </summary>
        public static CombatLogText Join(IReadOnlyList<CombatLogText> _parts)
        {
            // Null for no parts keeps the caller's "no forge" signal; a single part is returned
            // unwrapped.
            if (_parts == null || _parts.Count == 0) return null;
            CombatLogText _result = _parts[0];
            for (int _i = 1; _i < _parts.Count; ++_i)
                _result = CombatLogText.Key(CombatLogKeys.SLOT_JOIN).With("a", _result).With("b", _parts[_i]);
            return _result;
        }

        /// <summary>The tooltip's number grammar: "+1.5" for a positive slot, the plain number otherwise.</summary>
        public static string Signed(float _value) =>
            _value > 0f ? "+" + CombatLogFormat.Number(_value) : CombatLogFormat.Number(_value);

        /// <summary>
        /// Whether the raw slot value names a real element, and if so, which palette entry it is.
        /// Resolved through the element's ledger tag rather than by string-formatting the value,
        /// so "no material forged" stays out of the summary.
        /// </summary>
        static bool Material(float _value, out LedgerTag _tag)
        {
            // Cast is the "no element" sentinel, both as the default and as OfElement's answer for
            // an unmapped element.
            _tag = LedgerTag.Cast;
            // Truncates toward zero, so 2.9 reads as element 2.
            ElementType _element = (ElementType)(int)_value;
            if (_element == ElementType.None || !System.Enum.IsDefined(typeof(ElementType), _element))
                return false;

            _tag = LedgerTags.OfElement(_element);
            return _tag != LedgerTag.Cast;
        }
    }
}
