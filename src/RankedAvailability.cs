namespace chronicle
{
    /// <summary>Why the last ranked search could not be offered; the testable policy behind Play's ranked picker.</summary>
    public readonly struct RankedAvailability
    {
        public const string ROOT = "general.matchmaking.";
        /// <summary>general.matchmaking.unavailable - no useful answer yet: the service is off or we have never reached it.</summary>
        public const string UNAVAILABLE = ROOT + "unavailable";
        public const string NO_SEASON = ROOT + "noSeason";
        public const string NO_PLAYLIST = ROOT + "noPlaylist";
        /// <summary>general.matchmaking.updateRequired - the service has no servers for this build: every search would die at the end.</summary>
        public const string UPDATE_REQUIRED = ROOT + "updateRequired";
        /// <summary>general.matchmaking.busy - ranked is playable but the light is red: a search may be long.</summary>
        public const string BUSY = ROOT + "busy";

        public readonly bool enabled;
        /// <summary>The key naming the reason when <see cref="enabled"/> is false.</summary>
        public readonly string reasonKey;

        public RankedAvailability(bool _enabled, string _reasonKey)
        {
            enabled = _enabled;
            reasonKey = _reasonKey;
        }

        /// <summary>
        /// Decide the ranked choice for the last status poll.
        /// </summary>
        /// <param name="_served"> The build the service said is served; null until it has answered.</param>
        /// <param name="_refusal">The shared status refusal naming an off service; null otherwise.</param>
        public static RankedAvailability Of(RankedHostPolicy _policy, MatchRulesetType _ruleset, PlaylistsData _playlists, bool? _served, string _refusal = null, PoolLight _light = PoolLight.Grey)
        {
            // A null policy falls back to the shared current one, so callers may pass null outside
            // tests.
            RankedHostPolicy policy = _policy ?? RankedHostPolicy.Current;
            // Until the service has named a switch, nothing more is known, so every ruleset reads
            // as unavailable.
            if (policy.Switch == RankedSwitch.Unknown)
            {
                return new RankedAvailability(false, UNAVAILABLE);
            }
            // A null reason here means ranked search is simply not this ruleset's path, such as an
            // unranked ruleset or a host switch, so no refusal label is shown.
            if (!policy.OffersSearch(_ruleset))
            {
                return new RankedAvailability(false, null);
            }
            // The off refusal and missing playlists both mean there is no useful answer yet.
            if (_refusal == "MATCHMAKING_OFF" || _playlists == null)
            {
                return new RankedAvailability(false, UNAVAILABLE);
            }
            // Only Season needs the season block; Progression reads its own playlist below.
            if (_ruleset == MatchRulesetType.Season && _playlists.season == null)
            {
                return new RankedAvailability(false, NO_SEASON);
            }
            PlaylistData playlist = _ruleset == MatchRulesetType.Season
                ? _playlists.season?.playlist
                : _playlists.progression?.playlist;
            // A playlist with no modes cannot be searched, just as a missing one cannot.
            if (playlist?.modes == null || playlist.modes.Count == 0)
            {
                return new RankedAvailability(false, NO_PLAYLIST);
            }
            // served==false is a definite no, and MATCHMAKING_BUILD_UNSERVED says the same: the service has no
            // servers for this build, so searching would only die into a refusal.
            if (_served == false || _refusal == "MATCHMAKING_BUILD_UNSERVED")
            {
                return new RankedAvailability(false, UPDATE_REQUIRED);
            }
            // Red still enables the search; BUSY only warns that it may take long.
            if (_light == PoolLight.Red)
            {
                return new RankedAvailability(true, BUSY);
            }
            return new RankedAvailability(true, null);
        }

        /// <summary> Every refusal label key. </summary>
        public static readonly string[] LabelKeys = new string[] { UNAVAILABLE, NO_SEASON, NO_PLAYLIST, UPDATE_REQUIRED, BUSY };
    }
}
