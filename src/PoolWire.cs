using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// Builds the JSON bodies sent to the pool service and reads its assignment back. The constants
    /// below are the exact strings put on the wire, so renaming one changes what the service
    /// receives.
    /// </summary>
    public static class PoolWire
    {
        /// <summary>
        /// Starts every error TryAssignment returns, including the ones passed up from
        /// ServerSettings.TryAssignmentFrom.
        /// </summary>
        public const string ASSIGNMENT_ERROR_PREFIX = "pool assignment: ";

        // wire names for state and phase
        public const string STATE_IDLE = "idle";
        public const string STATE_RESERVED = "reserved";
        public const string STATE_DRAINING = "draining";
        public const string STATE_WRONG_VERSION = "wrong_version";
        public const string PHASE_FILLING = "filling";
        public const string PHASE_IN_MATCH = "in_match";
        public const string PHASE_PAUSED = "paused";
        public const string PHASE_POST_MATCH = "post_match";

        // The register body: this server's pool identity, public address,
        // capacity, build version, scene hash and the maps it can host.
        public static JObject RegisterBody(ServerSettings _s, string _buildVersion,
            string _sceneHash, IEnumerable<string> _maps)
        {
            if (_s == null) { throw new ArgumentNullException("_s"); }
            JArray maps = new JArray();
            // A null map list is sent as an empty array, so the key is always present.
            if (_maps != null) { foreach (string m in _maps) { maps.Add(m); } }
            // Capacity is always sent as 8 and is not taken from _s.
            return new JObject
            {
                { "poolId", _s.poolId },
                { "region", _s.region },
                { "publicIp", _s.publicIp },
                { "publicPort", (int)_s.publicPort },
                { "capacity", 8 },
                { "buildVersion", _buildVersion },
                { "sceneHash", _sceneHash },
                { "maps", maps }
            };
        }

        // The heartbeat body: the server's state, its players, and the match
        // phase (null when there is none).
        public static JObject HeartbeatBody(string _state, IEnumerable<string> _players,
            MatchPhase? _phase, IReadOnlyDictionary<string, double> _held = null)
        {
            JArray players = new JArray();
            // A null player list is sent as an empty array.
            if (_players != null) { foreach (string p in _players) { players.Add(p); } }
            // The phase key is always present. When there is no phase it holds an explicit JSON
            // null rather than being left out.
            JObject body = new JObject
            {
                { "state", _state },
                { "players", players },
                { "phase", _phase.HasValue ? new JValue(PhaseName(_phase.Value)) : JValue.CreateNull() }
            };
            // The userId to seconds-left list is sent only when something is held.
            JArray held = HeldArray(_held);
            if (held.Count > 0) { body["held"] = held; }
            return body;
        }

        // Ordinal-sorted so the key order is stable on the wire. Each seconds-left
        // is floor()ed: it is a deadline remainder, and rounding up would
        // overstate a reservation that is about to lapse.
        static JArray HeldArray(IReadOnlyDictionary<string, double> _held)
        {
            JArray array = new JArray();
            if (_held == null) { return array; }
            List<string> ids = new List<string>();
            // Null ids are skipped, so they are neither sorted nor sent.
            foreach (string id in _held.Keys) { if (id != null) { ids.Add(id); } }
            ids.Sort(StringComparer.Ordinal);
            foreach (string id in ids)
            {
                double seconds = _held[id];
                // For example, 12.9 sends 12, while NaN, 0 and -3 send 0. Very large values and
                // +infinity are clamped to int.MaxValue before the cast, so the cast cannot
                // overflow.
                int left = double.IsNaN(seconds) || seconds <= 0d
                    ? 0
                    : (int)System.Math.Min((double)int.MaxValue, System.Math.Floor(seconds));
                array.Add(new JObject { { "userId", id }, { "secondsLeft", left } });
            }
            return array;
        }

        // The state a server reports to the plane: booting and idle read as idle
        // (wrong_version on a stale build), starting as reserved, a running server
        // by its match phase (filling until one is seen), an ending or exiting one
        // as post_match and a drained one as draining. A drain request wins over
        // every state.
        public static string StateOf(ServerState _s, MatchPhase? _phase, bool _draining,
            bool _wrongVersion)
        {
            // This is checked before the switch, so a drain request overrides every state, Running
            // included.
            if (_draining) { return STATE_DRAINING; }
            switch (_s)
            {
                case ServerState.Booting:
                    return STATE_IDLE;
                case ServerState.Idle:
                    // wrong image: still registering, so matchmaking sees a live
                    // process on a stale build rather than silence
                    return _wrongVersion ? STATE_WRONG_VERSION : STATE_IDLE;
                case ServerState.Starting:
                    return STATE_RESERVED;
                case ServerState.Running:
                    // A running server that has not reported a phase yet reads as filling.
                    return _phase.HasValue ? PhaseName(_phase.Value) : PHASE_FILLING;
                case ServerState.Ending:
                case ServerState.Exiting:
                    return PHASE_POST_MATCH;
                case ServerState.Drained:
                    return STATE_DRAINING;
            }
            // An enum value with no mapping throws rather than putting an invented word on the
            // wire.
            throw new ArgumentOutOfRangeException("_s", _s, "no pool state");
        }

        /// <summary>
        /// Ended and Aborted both map to post_match, so the service cannot tell them apart.
        /// </summary>
        public static string PhaseName(MatchPhase _p)
        {
            switch (_p)
            {
                case MatchPhase.Filling: return PHASE_FILLING;
                case MatchPhase.Playing: return PHASE_IN_MATCH;
                case MatchPhase.Paused: return PHASE_PAUSED;
                case MatchPhase.Ended:
                case MatchPhase.Aborted:
                    return PHASE_POST_MATCH;
            }
            throw new ArgumentOutOfRangeException("_p", _p, "no pool phase");
        }

        // The build's maps in GameModeType enum order, distinct, with blank
        // scene names dropped.
        public static IEnumerable<string> MapsOf(Dictionary<GameModeType, GameModeDescription> _modes)
        {
            List<string> maps = new List<string>();
            if (_modes == null) { return maps; }
            List<GameModeType> modes = new List<GameModeType>(_modes.Keys);
            // Sorting by the underlying integer keeps the map order independent of dictionary
            // enumeration order.
            modes.Sort((x, y) => ((int)x).CompareTo((int)y));
            foreach (GameModeType mode in modes)
            {
                if (mode == GameModeType.None) { continue; }
                GameModeDescription description = _modes[mode];
                if (description == null || description.maps == null) { continue; }
                foreach (GameModeMap map in description.maps)
                {
                    if (map == null || string.IsNullOrEmpty(map.sceneName)) { continue; }
                    // The first occurrence wins. A scene shared by two modes keeps the position it
                    // has under the lower-numbered mode.
                    if (maps.Contains(map.sceneName)) { continue; }
                    maps.Add(map.sceneName);
                }
            }
            return maps;
        }

        // The plane's assignment body into a ServerAssignment: the same value set
        // ServerSettings.TryAssignmentFrom reads, as decimal-string values.
        public static bool TryAssignment(PoolAssignmentData _d, IReadOnlyList<MatchRulesetType> _allowed,
            out ServerAssignment _a, out string _error)
        {
            _a = null;
            if (_d == null) { _error = ASSIGNMENT_ERROR_PREFIX + "missing"; return false; }
            // Rules is checked before its fields are read, because reading them would throw on
            // null.
            if (_d.rules == null) { _error = ASSIGNMENT_ERROR_PREFIX + "rules: required"; return false; }
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("ASSIGN_SESSION", _d.sessionName);
            values.Add("ASSIGN_RULESET", _d.ruleset);
            values.Add("ASSIGN_MODE", _d.mode);
            values.Add("ASSIGN_MAP", _d.map);
            values.Add("ASSIGN_MIN_PLAYERS", Number(_d.rules.minPlayers));
            values.Add("ASSIGN_CAPACITY", Number(_d.rules.capacity));
            values.Add("ASSIGN_FILL_SECONDS", Number(_d.rules.fillSeconds));
            values.Add("ASSIGN_MATCH_SECONDS", Number(_d.rules.matchSeconds));
            // On success, _error is whatever TryAssignmentFrom set. On failure, the prefix is
            // added once here.
            if (ServerSettings.TryAssignmentFrom(values, _allowed, out _a, out _error)) { return true; }
            _error = ASSIGNMENT_ERROR_PREFIX + _error;
            return false;
        }

        static string Number(int _n)
        {
            // Invariant culture keeps the decimal string identical on any host locale, so
            // TryAssignmentFrom reads the same number back.
            return _n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
