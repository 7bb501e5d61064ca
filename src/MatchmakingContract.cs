using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable IDE1006   // Wire names are the API's contract.

namespace chronicle
{
    // =============================================================================================
    // The shapes the matchmaking client reads and writes. They live apart from the client so the
    // reading of an envelope is the same object whichever caller asked for it.
    // =============================================================================================

    public sealed class Assigned
    {
        /// <summary>
        /// Fields are named as on the wire and filled by deserialisation; the join reads ticket,
        /// and the client requires it non-empty.
        /// </summary>
        public string sessionName;
        public string region;
        public string ruleset;
        public string mode;
        public string map;
        public string ticket;
        public string xpToken;
        /// <summary>
        /// Not read by the client; the join is bounded by JOIN_TIMEOUT_SECONDS instead.
        /// </summary>
        public double expiresAt;
    }

    /// <summary>
    /// Create's answer; only requestId is read, and a missing one counts as no request.
    /// </summary>
    public sealed class MatchmakingCreatedData
    {
        public string requestId;
        public string status;
    }

    /// <summary>
    /// The status read. Counts and seconds are doubles rather than ints.
    /// </summary>
    public sealed class MatchmakingStatusData
    {
        /// <summary>
        /// Fields may be absent from the body; numeric ones then stay at zero and strings at null.
        /// </summary>
        public string requestId;
        public string status;
        public double found;
        public double needed;
        public double? waitSeconds;
        public double queuedSeconds;
        public Assigned assignment;

        /// <summary>
        /// The queue the request is in, so a client that resumed it still learns which one it started.
        /// </summary>
        public string ruleset;
        /// <summary>
        /// Taken up after a resume only when both ruleset and mode are present.
        /// </summary>
        public string mode;
        public string region;
        public string seasonId;
    }

    /// <summary>
    /// The player's open request and any held seat; the client adopts only request.requestId.
    /// </summary>
    public sealed class MatchmakingActiveData
    {
        /// <summary>
        /// Null when the player has no open request; CreateOnce then fails with the original code.
        /// </summary>
        public Request request;
        public Held held;

        /// <summary>The player's open request.</summary>
        public sealed class Request
        {
            public string requestId;
            public string status;
            public string ruleset;
            public string mode;
            public string region;
            public string seasonId;
        }

        /// <summary>
        /// A seat held for the player, with seconds left on it, as the API reports.
        /// </summary>
        public sealed class Held
        {
            public string sessionName;
            public string region;
            public string ruleset;
            public string mode;
            public string map;
            public double secondsLeft;
        }
    }

    /// <summary>
    /// One queueable playlist: the mode, the maps its rotation offers, and its waiting rule.
    /// </summary>
    public sealed class PlaylistModeData
    {
        /// <summary>
        /// Mode, maps and rules as read; the counts and seconds are doubles like the status read.
        /// </summary>
        public string mode;
        public List<string> maps;
        public Rules rules;

        public sealed class Rules
        {
            public double minPlayers;
            public double capacity;
            public double fillSeconds;
            public double matchSeconds;
        }
    }

    /// <summary>
    /// Regions and modes offered by a playlist; either list may be null if absent.
    /// </summary>
    public sealed class PlaylistData
    {
        public List<string> regions;
        public List<PlaylistModeData> modes;
    }

    /// <summary>
    /// The matchmade queues this environment offers and each one's maps.
    /// </summary>
    public sealed class PlaylistsData
    {
        /// <summary>Whether matchmaking is open.</summary>
        public string matchmaking;

        /// <summary>
        /// A playlist can come from the season or from progression; each may be absent.
        /// </summary>
        public Season season;
        public Progression progression;

        /// <summary>Absent when the API does not report it.</summary>
        public bool? served;

        /// <summary>
        /// startsAt and endsAt are numbers as the API sends them.
        /// </summary>
        public sealed class Season
        {
            public string seasonId;

            public string name;
            public double startsAt;
            public double endsAt;
            public PlaylistData playlist;
        }

        public sealed class Progression
        {
            public PlaylistData playlist;
        }
    }

    /// <summary>The service's info read: its version and matchmaking switch.</summary>
    public sealed class InfoData
    {
        /// <summary>
        /// The version compared against this build by MultiplayerVersionGate.
        /// </summary>
        public string version;
        public string matchmaking;
    }

    /// <summary>The values the info read's matchmaking switch carries.</summary>
    public static class MatchmakingSwitch
    {
        /// <summary>
        /// The two switch values; only SERVER is tested, so any other value reads as not server.
        /// </summary>
        public const string HOST = "host";

        public const string SERVER = "server";

        public static bool IsServer(string _value) => _value == SERVER;
    }

    /// <summary>
    /// What a player queued for. The region is optional and null sends nothing. Kept so retrying a failed
    /// request can put back exactly what was first asked for.
    /// </summary>
    public struct QueueChoice
    {
        /// <summary>
        /// A struct, so copies in Last are independent; a default one has all three fields null.
        /// </summary>
        public string ruleset;
        public string mode;
        public string region;

        /// <summary>
        /// A null region sends nothing for the region.
        /// </summary>
        public QueueChoice(string _ruleset, string _mode, string _region = null)
        {
            ruleset = _ruleset;
            mode = _mode;
            region = _region;
        }
    }
}
