using System.Collections.Generic;
using EvraRex;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    /// <summary>
    /// The single place that turns log data into <see cref="CombatLogText"/>. Everything that
    /// adds an entry goes through here so the wording, the colours and the slot rendering cannot
    /// drift apart.
    ///
    /// This class decides <i>wording</i>: it reuses <see cref="SlotRenderer"/> and the
    /// <c>Skill</c> caches, but it never reads <c>Skill.virtualText</c> — that string is the old
    /// compact slot tooltip, which this replaces outright.
    /// </summary>
    public static class CombatLogFormat
    {
        /// <summary>
        /// Static, so the unknown-perk warning fires once per process, not once per instance or per
        /// perk id.
        /// </summary>
        static bool warnedUnknownXpPerk;

        /// <summary>
        /// A caster-known amount. Public so the xp ledger can reuse the exact wording this log
        /// uses for spend and granted lines, instead of growing a second formatter that drifts.
        /// </summary>
        public static string Number(float _value) => Format.FloatToString(_value, 1);

        /// <summary>Seconds to two places — never "0.17947". Public for the same reason.</summary>
        public static string Seconds(float _value) => Format.FloatToString(_value, 2);

        /// <summary>
        /// One <c>LedgerLine</c> group as displayable lines. Zero-contribution lines are dropped:
        /// they are upkeep/base rows whose clean total is not known caster-side, and showing
        /// "0 Damage" against a real cost is noise, not information.
        /// </summary>
        public static List<CombatLogLine> Lines(LedgerResult _result, string _lineKey)
        {
            // Always returns a list, never null, so callers can AddRange without a check.
            List<CombatLogLine> _lines = new List<CombatLogLine>();
            if (_result == null) return _lines;
            foreach (LedgerLine _line in _result.lines)
            {
                // Negative finals are dropped too, not just zero; a line that nets below zero
                // never shows.
                if (_line.final <= 0f) continue;
                _lines.Add(new CombatLogLine(
                    CombatLogText.Key(_lineKey)
                        .With("value", Number(_line.final))
                        .With("tag", CombatLogText.Key(CombatLogKeys.Tag(_line.tag))),
                    LedgerColors.Of(_line.tag)));
            }
            return _lines;
        }

        /// <summary>"Free", "8 mana", "0.5 stamina", or "8 mana · 0.5 stamina" — same grammar and
        /// word order as the cast tooltip's <c>CostString</c>.</summary>
        public static CombatLogText Cost(LedgerResult _mana, LedgerResult _stamina)
        {
            // A null ledger counts as zero cost, so a skill with no mana ledger renders as
            // stamina-only or free.
            float _manaTotal = _mana != null ? _mana.total : 0f;
            float _staminaTotal = _stamina != null ? _stamina.total : 0f;
            CombatLogText _manaText = CombatLogText.Key(CombatLogKeys.COST_MANA)
                .With("value", Number(_manaTotal));
            CombatLogText _staminaText = CombatLogText.Key(CombatLogKeys.COST_STAMINA)
                .With("value", Number(_staminaTotal));

            // Order matters: the both-case must be checked first, or a dual-cost cast would show
            // only mana.
            if (_manaTotal > 0f && _staminaTotal > 0f)
                return CombatLogText.Key(CombatLogKeys.COST_BOTH)
                    .With("mana", _manaText).With("stamina", _staminaText);
            if (_manaTotal > 0f) return _manaText;
            if (_staminaTotal > 0f) return _staminaText;
            return CombatLogText.Key(CombatLogKeys.COST_FREE);
        }

        /// <summary>
        /// A cast entry: mana and stamina lines, then the cooldowns it starts.
        ///
        /// <p>Takes wording and the ledger <b>data</b> rather than a <c>Skill</c>, so whichever
        /// machine displays the log can build the same entry from the names and
        /// <c>CastCosts</c> alone.</p>
        /// </summary>
        public static CombatLogEntry Cast(string _skillName, CombatLogText _forge,
            CooldownCategory _category, CastCosts _costs, float _time)
        {
            // Lines go mana, then stamina, then global cooldown, then category cooldown; the body
            // reads in that order.
            List<CombatLogLine> _lines = Lines(_costs.mana, CombatLogKeys.LINE_MANA);
            _lines.AddRange(Lines(_costs.stamina, CombatLogKeys.LINE_STAMINA));
            AddCooldowns(_lines, _category, _costs);

            // The skill name is passed as a key, so it re-renders on a language change like the
            // rest of the header.
            CombatLogText _header = CombatLogText.Key(CombatLogKeys.ENTRY_CAST)
                .With("skill", CombatLogText.Key(_skillName))
                .With("forge", Forge(_forge))
                .With("cost", Cost(_costs.mana, _costs.stamina));

            return new CombatLogEntry(CombatLogTab.Costs, _time, _header, _lines);
        }

        /// <summary>Toggling a skill on. The body carries the cooldowns the cast would have, since
        /// those are what set how soon it can be toggled off.</summary>
        public static CombatLogEntry ToggleOn(string _skillName, CooldownCategory _category,
            LedgerResult _upkeep, CastCosts _costs, float _time)
        {
            // Upkeep lines use the upkeep key but the same zero-drop rule as cast costs.
            List<CombatLogLine> _lines = Lines(_upkeep, CombatLogKeys.LINE_UPKEEP);
            AddCooldowns(_lines, _category, _costs);

            CombatLogText _header = CombatLogText.Key(CombatLogKeys.ENTRY_TOGGLE_ON)
                .With("skill", CombatLogText.Key(_skillName))
                .With("cost", CombatLogText.Key(CombatLogKeys.COST_UPKEEP)
                    .With("value", Number(_upkeep != null ? _upkeep.total : 0f)));

            return new CombatLogEntry(CombatLogTab.Costs, _time, _header, _lines);
        }

        static void AddCooldowns(List<CombatLogLine> _lines, CooldownCategory _category, CastCosts _costs)
        {
            // Each cooldown line is added only when positive, so a skill with neither adds no
            // cooldown lines.
            float _shared = _costs.globalCooldown != null ? _costs.globalCooldown.total : 0f;
            if (_shared > 0f)
                _lines.Add(new CombatLogLine(
                    CombatLogText.Key(CombatLogKeys.LINE_GLOBAL_COOLDOWN).With("value", Seconds(_shared)),
                    LedgerColors.Palette.TextSecondary));

            float _category_cooldown = _costs.categoryCooldown != null ? _costs.categoryCooldown.total : 0f;
            if (_category_cooldown > 0f)
                _lines.Add(new CombatLogLine(
                    CombatLogText.Key(CombatLogKeys.LINE_CATEGORY_COOLDOWN)
                        .With("value", Seconds(_category_cooldown))
                        .With("category", CombatLogText.Key(CombatLogKeys.Category(_category))),
                    LedgerColors.Palette.TextSecondary));
        }

        /// <summary>
        /// An empty verbatim rather than null, so the header's forge placeholder is replaced with
        /// nothing instead of left in.
        /// </summary>
        static CombatLogText Forge(CombatLogText _summary) =>
            _summary != null
                ? CombatLogText.Key(CombatLogKeys.ENTRY_FORGE).With("slots", _summary)
                : CombatLogText.Text("");

        /// <summary>One blocked attempt — what would otherwise show as a dark grey button this second.</summary>
        public static CombatLogEntry Failure(string _skillName, CombatLogFailure _failure,
            CooldownCategory _category, float _value, float _time)
        {
            // Unknown failure kinds yield a null entry, which the caller must tolerate; Locked and
            // CannotCast take no value argument.
            string _key = _failure switch
            {
                CombatLogFailure.Locked => CombatLogKeys.FAILURE_LOCKED,
                CombatLogFailure.NoMana => CombatLogKeys.FAILURE_MANA,
                CombatLogFailure.NoStamina => CombatLogKeys.FAILURE_STAMINA,
                CombatLogFailure.Cooldown => CombatLogKeys.FAILURE_COOLDOWN,
                CombatLogFailure.CategoryCooldown => CombatLogKeys.FAILURE_CATEGORY,
                CombatLogFailure.CannotCast => CombatLogKeys.FAILURE_CANNOT_CAST,
                _ => null,
            };
            if (_key == null) return null;

            CombatLogText _header = CombatLogText.Key(_key)
                .With("skill", CombatLogText.Key(_skillName));
            switch (_failure)
            {
                case CombatLogFailure.NoMana:
                case CombatLogFailure.NoStamina:
                    _header.With("value", Number(_value));
                    break;
                case CombatLogFailure.Cooldown:
                    _header.With("value", Seconds(_value));
                    break;
                case CombatLogFailure.CategoryCooldown:
                    // Category cooldown carries both the remaining seconds and the category name;
                    // the other failures carry at most one of these.
                    _header.With("value", Seconds(_value))
                        .With("category", CombatLogText.Key(CombatLogKeys.Category(_category)));
                    break;
            }

            // Built through FailureFoldKey so the entry and the input caller fold on the identical
            // string.
            string _fold = FailureFoldKey(_skillName, _failure);
            return new CombatLogEntry(CombatLogTab.Status, _time, _header, null, null, _fold);
        }

        /// <summary>
        /// The fold key a failure entry carries. One definition, shared with <see cref="Failure"/>,
        /// so the input-facing caller cannot end up folding on a different string than the one the
        /// entry was built with.
        /// </summary>
        public static string FailureFoldKey(string _skillName, CombatLogFailure _failure) =>
            $"failure:{_skillName}:{(int)_failure}";

        /// <summary>A hazard, ring or drone coming on — including ones already running when the
        /// log gains a reader, covered by <see cref="StatusLogSource"/> seeding its snapshot
        /// without logging it.</summary>
        public static CombatLogEntry StatusOn(string _statusName, float _seconds, float _time)
        {
            // Zero or negative seconds mean an untimed status, which uses its own phrase without a
            // value.
            CombatLogText _header = _seconds > 0f
                ? CombatLogText.Key(CombatLogKeys.STATUS_ON)
                    .With("status", CombatLogText.Key(_statusName))
                    .With("value", Seconds(_seconds))
                : CombatLogText.Key(CombatLogKeys.STATUS_ON_UNTIMED)
                    .With("status", CombatLogText.Key(_statusName));

            return new CombatLogEntry(CombatLogTab.Status, _time, _header);
        }

        public static CombatLogEntry StatusOff(string _statusName, float _time) =>
            new CombatLogEntry(CombatLogTab.Status, _time,
                CombatLogText.Key(CombatLogKeys.STATUS_OFF).With("status", CombatLogText.Key(_statusName)));

        public static CombatLogEntry LevelUp(string _perkName, int _level, Color _accent, float _time) =>
            new CombatLogEntry(CombatLogTab.Status, _time,
                CombatLogText.Key(CombatLogKeys.LEVEL_UP)
                    .With("perk", CombatLogText.Key(_perkName))
                    .With("level", _level.ToString()),
                null, _accent);

        public static CombatLogEntry CategoryBlock(CooldownCategory _category, float _seconds, float _time) =>
            new CombatLogEntry(CombatLogTab.Status, _time,
                CombatLogText.Key(CombatLogKeys.CATEGORY_BLOCK)
                    .With("category", CombatLogText.Key(CombatLogKeys.Category(_category)))
                    .With("value", Seconds(_seconds)));

        /// <summary>
        /// The header a UI draws: the entry's own header, wrapped with the repeat count once
        /// folding has merged repeats.
        /// </summary>
        public static CombatLogText HeaderOf(CombatLogEntry _entry)
        {
            // A null entry renders as empty text rather than throwing in the UI.
            if (_entry == null) return CombatLogText.Text("");
            // Repeats of one or less show the plain header; the count wrapper appears only from
            // two.
            if (_entry.repeats <= 1) return _entry.header;
            return CombatLogText.Key(CombatLogKeys.ENTRY_REPEAT)
                .With("text", _entry.header)
                .With("count", _entry.repeats.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The "Forge: …" summary, built from a skill's slot caches — the same rule
        /// <c>Skill.virtualText</c> applied, written here rather than read from it.
        /// </summary>
        public static CombatLogText ForgeSummary(Skill _skill, Dictionary<int, PerkState> _perks)
        {
            // Null means "no forge", which Forge turns into an empty string in the cast header.
            if (_skill?.definition == null || _skill.slotLevels == null || _skill.slotValues == null)
                return null;

            List<CombatLogText> _parts = new List<CombatLogText>();
            foreach (SkillParameter _parameter in _skill.definition.slotParameters)
            {
                // Slot 0 is skipped, and so is any slot with no level, level 0, or no cached
                // value.
                if (_parameter.slot == 0) continue;
                if (!_skill.slotLevels.TryGetValue(_parameter.slot, out int _level)) continue;
                if (_level == 0) continue;
                if (!_skill.slotValues.TryGetValue(_parameter.slot, out float _value)) continue;

                _parts.Add(CombatLogSlotFormat.Slot(_parameter.slotRenderer,
                    CombatLogSlotFormat.Name(_parameter, _perks), _value));
            }
            // Null when no slot qualifies, so an unforged skill has no "Forge:" part at all.
            return CombatLogSlotFormat.Join(_parts);
        }

        /// <summary>The skill must already be verified and slot-filled.</summary>
        public static CombatLogEntry Cast(Skill _skill, Dictionary<int, PerkState> _perks, float _time) =>
            Cast(_skill.definition.name, ForgeSummary(_skill, _perks),
                _skill.definition.cooldownCategory, _skill.ResolveCastCosts(_perks), _time);

        /// <summary>
        /// The toggle-on entry a client builds from its own loadout replica, resolving the upkeep
        /// ledger and cast costs locally.
        /// </summary>
        public static CombatLogEntry ToggleOn(Skill _skill, UnitBase _caster,
            Dictionary<int, PerkState> _perks, float _time)
        {
            // Resolves upkeep against this caster, so the number matches what the local client
            // would pay.
            LedgerResult _upkeep = _skill.ResolveLedger(_skill.UpkeepLedger(_caster), _perks);
            return ToggleOn(_skill.definition.name, _skill.definition.cooldownCategory,
                _upkeep, _skill.ResolveCastCosts(_perks), _time);
        }

        /// <summary>A single damage component as a displayable line — used by the panel body, which
        /// already holds the components in hand rather than going through a ledger result.</summary>
        public static CombatLogLine DamageLine(LedgerTag _tag, float _value) =>
            new CombatLogLine(
                CombatLogText.Key(CombatLogKeys.LINE_DAMAGE)
                    .With("value", Number(_value))
                    .With("tag", CombatLogText.Key(CombatLogKeys.Tag(_tag))),
                LedgerColors.Of(_tag));

        /// <summary>An absorbed-XP source: its perk's own localised name beside the caster-facing
        /// amount. The perk name is what the ledger summary shows as the row title, so the combat
        /// log speaks the same vocabulary rather than its own.</summary>
        public static CombatLogLine XpLine(int _perkId, float _value)
        {
            // Falls back to a placeholder naming the id when the perk is not in the global
            // definitions table.
            CombatLogText _name = PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_perkId, out PerkDefinition _definition)
                ? CombatLogText.Key(_definition.name)
                : UnknownPerkName(_perkId);
            return new CombatLogLine(
                CombatLogText.Key(CombatLogKeys.LINE_XP_PERK)
                    .With("name", _name)
                    .With("value", Number(_value)),
                LedgerColors.OfPerk(_perkId));
        }

        static CombatLogText UnknownPerkName(int _perkId)
        {
            if (!warnedUnknownXpPerk)
            {
                warnedUnknownXpPerk = true;
                Debug.LogWarning($"CombatLogFormat.XpLine: unknown perk id {_perkId}; showing a fallback name.");
            }
            return CombatLogText.Key(CombatLogKeys.LINE_UNKNOWN_PERK).With("id", _perkId.ToString());
        }

        /// <summary>Test support only: the one-shot warning is static, so without this an earlier
        /// unknown-perk line in the same process silences the test asserting it warns once.</summary>
        public static void ResetXpLineWarningForTests() => warnedUnknownXpPerk = false;
    }
}
