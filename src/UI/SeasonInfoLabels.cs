/*
 * Lists the localization keys for the season info panel as string constants. These cover the
 * title, loading and failure texts, phase names, playlist, regions, maps, match rules and a log.
 * UI code looks up display text with these keys instead of repeating the literals.
 */
namespace chronicle.UI
{
    public static class SeasonInfoLabels
    {
        /// <summary>
        /// ROOT is the prefix shared by every other key here. Each key is written out in full
        /// rather than built from ROOT, so changing ROOT alone renames nothing.
        /// </summary>
        public const string ROOT = "general.seasonInfo.";
        public const string INFO = "general.seasonInfo.info";
        public const string TITLE = "general.seasonInfo.title";
        public const string LOADING = "general.seasonInfo.loading";
        public const string UNAVAILABLE = "general.seasonInfo.unavailable";
        public const string RETRY = "general.seasonInfo.retry";
        public const string PERIOD = "general.seasonInfo.period";
        /// <summary>
        /// Nested segments such as facts., phase., playlist., rule. and log. group related keys
        /// under the shared prefix.
        /// </summary>
        public const string FACT_PERIOD = "general.seasonInfo.facts.period";
        public const string FACT_STATE = "general.seasonInfo.facts.state";
        /// <summary>
        /// There is one phase key each for running, upcoming and past, so a season in any of these
        /// states has a label.
        /// </summary>
        public const string PHASE_RUNNING = "general.seasonInfo.phase.running";
        public const string PHASE_UPCOMING = "general.seasonInfo.phase.upcoming";
        public const string PHASE_PAST = "general.seasonInfo.phase.past";
        public const string PLAYLIST_TITLE = "general.seasonInfo.playlist.title";
        public const string PLAYLIST_NONE = "general.seasonInfo.playlist.none";
        public const string REGIONS = "general.seasonInfo.regions";
        public const string MAPS = "general.seasonInfo.maps";
        /// <summary>
        /// The four rule keys label the minimum players, capacity, fill time and match time.
        /// SECONDS supplies the unit text for the two time values.
        /// </summary>
        public const string RULE_MIN_PLAYERS = "general.seasonInfo.rule.minPlayers";
        public const string RULE_CAPACITY = "general.seasonInfo.rule.capacity";
        public const string RULE_FILL_SECONDS = "general.seasonInfo.rule.fillSeconds";
        public const string RULE_MATCH_SECONDS = "general.seasonInfo.rule.matchSeconds";
        public const string SECONDS = "general.seasonInfo.seconds";
        public const string LOG_TITLE = "general.seasonInfo.log.title";
        public const string LOG_NONE = "general.seasonInfo.log.none";
    }
}
