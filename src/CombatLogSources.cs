using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// The default source set. Kept as the registration point so the combat log does not grow a
    /// new hook in several call sites when the next event kind arrives.
    /// </summary>
    public static class CombatLogSources
    {
        /// <summary>
        /// A new list per call, so each log owns its own source instances and their state.
        /// </summary>
        public static List<ICombatLogSource> Default() => new List<ICombatLogSource>
        {
            new CastLogSource(),
            new StatusLogSource(),
            new PerkLogSource(),
            new XpAbsorbLogSource(),
            new ClientXpLogSource(),
        };
    }

    public static class CombatLogTabs
    {
        /// <summary>
        /// Must equal the length of ORDER; it is not derived from it.
        /// </summary>
        public const int COUNT = 5;

        /// <summary>Tab order, left to right.</summary>
        public static readonly CombatLogTab[] ORDER =
        {
            CombatLogTab.Status,
            CombatLogTab.DamageDone,
            CombatLogTab.DamageReceived,
            CombatLogTab.Xp,
            CombatLogTab.Costs,
        };
    }
}
