/*
 * Holds every label key the combat log looks up, as full dotted strings under one root, plus three
 * helpers that build keys from enum values at run time. Fixed hands the constant keys to a
 * coverage test. The tab, tag and category keys built by the helpers are not in that list, so that
 * test does not walk them.
 */
using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// Every key the log resolves through <see cref="LabelManager"/>.
    ///
    /// The string constants exist so the label tables and this file cannot drift: a coverage
    /// test walks <see cref="Fixed"/> and asserts each key resolves to a real phrase.
    /// </summary>
    public static class CombatLogKeys
    {
        /// <summary>
        /// The helpers below prepend ROOT, but the constants spell the prefix out in full, so
        /// changing the root means editing both.
        /// </summary>
        public const string ROOT = "general.combatLog";

        public const string WINDOW_TITLE = "general.combatLog.windowTitle";
        public const string EMPTY = "general.combatLog.empty";

        /// <summary>
        /// ENTRY_REPEAT wraps another header with a repeat count once folding has merged repeats.
        /// ENTRY_FORGE carries the joined slot summary.
        /// </summary>
        public const string ENTRY_CAST = "general.combatLog.entry.cast";
        public const string ENTRY_TOGGLE_ON = "general.combatLog.entry.toggleOn";
        public const string ENTRY_FORGE = "general.combatLog.entry.forge";
        public const string ENTRY_REPEAT = "general.combatLog.entry.repeat";

        /// <summary>
        /// Slot phrases are chosen by slot renderer. SLOT_JOIN combines two parts at a time, so
        /// three parts nest as join(join(a, b), c).
        /// </summary>
        public const string SLOT_SIZE = "general.combatLog.slot.size";
        public const string SLOT_TEMPERATURE = "general.combatLog.slot.temperature";
        public const string SLOT_MASS = "general.combatLog.slot.mass";
        public const string SLOT_NAMED = "general.combatLog.slot.named";
        public const string SLOT_JOIN = "general.combatLog.slot.join";

        /// <summary>
        /// COST_BOTH takes the mana and stamina phrases as its arguments and is used only when both
        /// totals are above zero. COST_FREE is used when neither is.
        /// </summary>
        public const string COST_MANA = "general.combatLog.cost.mana";
        public const string COST_STAMINA = "general.combatLog.cost.stamina";
        public const string COST_BOTH = "general.combatLog.cost.both";
        public const string COST_FREE = "general.combatLog.cost.free";
        public const string COST_UPKEEP = "general.combatLog.cost.upkeep";

        public const string LINE_MANA = "general.combatLog.line.mana";
        public const string LINE_STAMINA = "general.combatLog.line.stamina";
        public const string LINE_UPKEEP = "general.combatLog.line.upkeep";
        public const string LINE_DAMAGE = "general.combatLog.line.damage";
        public const string LINE_XP_PERK = "general.combatLog.line.xpPerk";
        public const string LINE_UNKNOWN_PERK = "general.combatLog.line.unknownPerk";
        public const string LINE_GLOBAL_COOLDOWN = "general.combatLog.line.globalCooldown";
        public const string LINE_CATEGORY_COOLDOWN = "general.combatLog.line.categoryCooldown";

        /// <summary>
        /// There is one key per failure kind that the formatter maps. A kind it does not map
        /// produces no entry at all.
        /// </summary>
        public const string FAILURE_LOCKED = "general.combatLog.failure.locked";
        public const string FAILURE_MANA = "general.combatLog.failure.mana";
        public const string FAILURE_STAMINA = "general.combatLog.failure.stamina";
        public const string FAILURE_COOLDOWN = "general.combatLog.failure.cooldown";
        public const string FAILURE_CATEGORY = "general.combatLog.failure.category";
        public const string FAILURE_CANNOT_CAST = "general.combatLog.failure.cannotCast";

        public const string STATUS_ON = "general.combatLog.status.on";
        public const string STATUS_ON_UNTIMED = "general.combatLog.status.onUntimed";
        public const string STATUS_OFF = "general.combatLog.status.off";
        public const string LEVEL_UP = "general.combatLog.status.levelUp";
        public const string CATEGORY_BLOCK = "general.combatLog.status.categoryBlock";

        public const string DAMAGE_DONE = "general.combatLog.damage.done";
        public const string DAMAGE_RECEIVED = "general.combatLog.damage.received";
        public const string DAMAGE_SOMEONE = "general.combatLog.damage.someone";

        public const string XP_DAMAGE_TAKEN = "general.combatLog.xp.damageTaken";
        public const string XP_LEDGER_HEADER = "general.combatLog.xp.ledger.header";

        /// <summary>
        /// For example, Tab(CombatLogTab.DamageDone) gives "general.combatLog.tabs.damageDone".
        /// Renaming an enum member therefore changes its key.
        /// </summary>
        public static string Tab(CombatLogTab _tab) => ROOT + ".tabs." + Camel(_tab.ToString());
        public static string Tag(LedgerTag _tag) => ROOT + ".tags." + Camel(_tag.ToString());
        public static string Category(CooldownCategory _category) => ROOT + ".category." + Camel(_category.ToString());

        /// <summary>Every fixed key, for the coverage test.</summary>
        public static IEnumerable<string> Fixed()
        {
            // Every constant except ROOT is listed here. A new constant must also be added to this
            // list, or the coverage test will not check it.
            return new[]
            {
                WINDOW_TITLE,
                EMPTY,
                ENTRY_CAST,
                ENTRY_TOGGLE_ON,
                ENTRY_FORGE,
                ENTRY_REPEAT,
                SLOT_SIZE,
                SLOT_TEMPERATURE,
                SLOT_MASS,
                SLOT_NAMED,
                SLOT_JOIN,
                COST_MANA,
                COST_STAMINA,
                COST_BOTH,
                COST_FREE,
                COST_UPKEEP,
                LINE_MANA,
                LINE_STAMINA,
                LINE_UPKEEP,
                LINE_GLOBAL_COOLDOWN,
                LINE_CATEGORY_COOLDOWN,
                FAILURE_LOCKED,
                FAILURE_MANA,
                FAILURE_STAMINA,
                FAILURE_COOLDOWN,
                FAILURE_CATEGORY,
                FAILURE_CANNOT_CAST,
                STATUS_ON,
                STATUS_ON_UNTIMED,
                STATUS_OFF,
                LEVEL_UP,
                CATEGORY_BLOCK,
                DAMAGE_DONE,
                DAMAGE_RECEIVED,
                DAMAGE_SOMEONE,
                XP_DAMAGE_TAKEN,
                LINE_DAMAGE,
                LINE_XP_PERK,
                LINE_UNKNOWN_PERK,
                XP_LEDGER_HEADER,
            };
        }

        /// <summary>
        /// Lowers only the first character, using the invariant culture so the key does not depend
        /// on the machine's locale. For example, "NoMana" becomes "noMana".
        /// </summary>
        static string Camel(string _name) => char.ToLowerInvariant(_name[0]) + _name.Substring(1);
    }
}
