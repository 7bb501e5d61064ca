/*
 * Holds the service's matchmaking switch and answers which rulesets Play may host, list for
 * joining, or search. Current is one shared instance, replaced at subsystem registration and by
 * ResetForTests.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Play can host unranked matches right away. Ranked hosting and ranked sessions in the join list
    /// stay hidden until the service switches matchmaking to host; ranked search is offered when it
    /// switches to server.
    /// </summary>
    public sealed class RankedHostPolicy
    {
        public const double REREAD_SECONDS = 60.0;
        public const double UNKNOWN_REREAD_SECONDS = 10.0;

        public static RankedHostPolicy Current { get; private set; } = new RankedHostPolicy();
        public RankedSwitch Switch { get; private set; }

        /// <summary>
        /// Unknown rereads every 10 s, a known switch every 60 s.
        /// </summary>
        public double RereadSeconds =>
            Switch != RankedSwitch.Unknown ? REREAD_SECONDS : UNKNOWN_REREAD_SECONDS;

        /// <summary>
        /// Only the exact texts "host" and "server" change Switch; null or anything else leaves it
        /// as it was, so a known switch never returns to Unknown.
        /// </summary>
        public void Observe(string _matchmaking)
        {
            if (_matchmaking == "host")
            {
                Switch = RankedSwitch.Host;
            }
            else if (_matchmaking == "server")
            {
                Switch = RankedSwitch.Server;
            }
        }

        public static bool IsRanked(MatchRulesetType _ruleset)
        {
            return _ruleset == MatchRulesetType.Season || _ruleset == MatchRulesetType.Progression;
        }

        public bool CanHost(MatchRulesetType _ruleset)
        {
            // Unranked rulesets are always allowed; ranked ones only under Host. Under Server,
            // OffersSearch holds instead, so a ranked ruleset is never both hostable and
            // searchable.
            return !IsRanked(_ruleset) || Switch == RankedSwitch.Host;
        }

        public bool ShowsInJoin(MatchRulesetType _ruleset)
        {
            return !IsRanked(_ruleset) || Switch == RankedSwitch.Host;
        }

        public bool ShowsInJoin(IReadOnlyDictionary<string, SessionProperty> _properties)
        {
            // Properties that yield no ruleset are hidden.
            return SessionFilter.RulesetOf(_properties) is MatchRulesetType ruleset && ShowsInJoin(ruleset);
        }

        public bool OffersSearch(MatchRulesetType _ruleset)
        {
            return IsRanked(_ruleset) && Switch == RankedSwitch.Server;
        }

        public static void ResetForTests()
        {
            ResetStatics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Current = new RankedHostPolicy();
        }
    }
}
