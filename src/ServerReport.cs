using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// The dedicated server's trace lines, one vocabulary and one place. The emitted text is the contract
    /// that log readers parse.
    /// </summary>
    public static class ServerReport
    {
        /// <summary>The prefix of the server's trace lines.
        /// </summary>
        public const string PREFIX = "[Server] ";

        /// <summary>Lowercase with underscores: the console's enum notation.</summary>
        public static string Name(Enum _value)
        {
            // Each uppercase letter after the first gets an underscore. For example,
            // WaitingForPlayers becomes waiting_for_players.
            string raw = _value.ToString();
            StringBuilder result = new StringBuilder(raw.Length + 4);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Consecutive capitals each get an underscore: AB becomes a_b.
                if (char.IsUpper(c) && i > 0)
                {
                    result.Append('_');
                }
                result.Append(char.ToLowerInvariant(c));
            }
            return result.ToString();
        }

        /// <summary>
        /// These lines are parsed by log readers, so their wording and word order are part of the
        /// contract.
        /// </summary>
        public static string Ready(string _session) { return "[Server] ready " + _session; }
        public static string Phase(MatchPhase _phase) { return "[Server] phase " + Name(_phase); }
        public static string Conduct(string _session, string _userId, LeaveKind _kind)
        { return "[Server] conduct " + _session + " " + _userId + " " + Name(_kind); }
        public static string Ended(string _session, DedicatedMatchEnd _end) { return "[Server] ended " + _session + " " + Name(_end); }
        public static string Draining() { return "[Server] draining"; }

        /// <summary>A pool call that did not succeed: its HTTP status, or no answer.</summary>
        public static string PoolCallFailed(string _route, long _status)
        {
            // A status of 0 means no answer was received, matching the retry classification.
            return "[Server] pool " + _route + " failed: "
                + (_status == 0 ? "no answer" : "HTTP " + _status.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>A report that did not succeed even after its retries.</summary>
        public static string PoolReportGaveUp(string _route, int _tries)
        {
            return "[Server] pool " + _route + " gave up after " + _tries.ToString(CultureInfo.InvariantCulture) + " tries";
        }

        /// <summary>A call that threw rather than answered: one line naming the exception type.</summary>
        public static string PoolCallThrew(string _route, Exception _e)
        { return "[Server] pool " + _route + " failed: " + (_e != null ? _e.GetType().Name : "exception"); }

        /// <summary>A refused assignment's error text, kept on one line.</summary>
        public static string PoolAssignmentRefused(string _error)
        { return PREFIX + (_error ?? "").Replace("\r", "\\r").Replace("\n", "\\n"); }

        /// <summary>The required game version does not match this build; no new match until it does.</summary>
        public static string PoolWrongVersion(string _required, string _own)
        {
            return "[Server] pool wrong version: required " + VersionText(_required) + ", own " + VersionText(_own)
                + "; no new match until it matches";
        }

        /// <summary>The required game version matches this build again.</summary>
        public static string PoolVersionRecovered(string _required, string _own)
        {
            return "[Server] pool version ok: required " + VersionText(_required) + ", own " + VersionText(_own);
        }

        /// <summary>A version text trimmed and kept on one line, or "none" when blank.</summary>
        private static string VersionText(string _v)
        {
            // Blank or whitespace-only versions print as "none". Line breaks are escaped so the
            // line cannot be split.
            return !string.IsNullOrWhiteSpace(_v) ? _v.Trim().Replace("\r", "\\r").Replace("\n", "\\n") : "none";
        }
    }
}
