using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>One call's fate for the retry discipline: success, retry, or a refusal no retry can change.</summary>
    public enum PoolCallOutcome : byte { Ok, Retry, Fatal }

    /// <summary>What one pool beat means for this process: a new assignment, a drain, a named error, or nothing to act on.</summary>
    public readonly struct BeatDecision
    {
        public readonly ServerAssignment assignment;
        public readonly string error;
        public readonly bool drain;
        public readonly bool reregister;
        public BeatDecision(ServerAssignment _assignment, string _error, bool _drain, bool _reregister = false)
        { assignment = _assignment; error = _error; drain = _drain; reregister = _drain && _reregister; } // the switch never rides a non-drain
    }

    /// <summary>
    /// The server pool agent's decisions, away from the transport: call classification, retry backoff,
    /// heartbeat cadence and the handling of each beat.
    /// </summary>
    public static class PoolAgent
    {
        /// <summary>The retry delay's ceiling.</summary>
        public const double MAX_RETRY_SECONDS = 30.0;
        private const int DOUBLINGS = 5;
        /// <summary>A register answer without one leaves the agent this cadence.</summary>
        public const double DEFAULT_HEARTBEAT_SECONDS = 5.0;
        /// <summary>The cadence's ceiling: a larger number from the service waits this long between beats and no longer.</summary>
        public const double MAX_HEARTBEAT_SECONDS = 10.0;

        /// <summary>2xx: success. No answer at all, 429 or a 5xx: retry. Every other status is fatal.</summary>
        public static PoolCallOutcome Classify(long _status)
        {
            if (_status >= 200 && _status < 300) return PoolCallOutcome.Ok;
            // A missing answer, 429 and 5xx are transient. Any other non-2xx status, including 3xx
            // and 4xx, will not change on retry.
            if (_status == 0 || _status == 429 || (_status >= 500 && _status < 600)) return PoolCallOutcome.Retry;
            return PoolCallOutcome.Fatal;
        }

        /// <summary>Seconds before retry <paramref name="_attempt"/> (zero-based): 1 s doubling, capped at 30 s.</summary>
        public static double RetryDelay(int _attempt)
        {
            // Negative attempts are treated as the first attempt.
            if (_attempt < 0) _attempt = 0;
            // The delays for attempts 0 to 4 are 1, 2, 4, 8 and 16 seconds. From attempt 5 on, the
            // delay is 30, which also avoids large shifts.
            if (_attempt >= DOUBLINGS) return MAX_RETRY_SECONDS;
            return 1 << _attempt;
        }

        /// <summary><see cref="Classify"/> over one call's result: a 2xx whose result is not ok is retried.</summary>
        public static PoolCallOutcome Outcome(bool _ok, long _status)
        {
            PoolCallOutcome outcome = Classify(_status);
            // A 2xx status whose result is not ok counts as a retry, not a success.
            return outcome != PoolCallOutcome.Ok || _ok ? outcome : PoolCallOutcome.Retry;
        }

        /// <summary>The heartbeat interval from the register answer: the default below one second, capped at the ceiling.</summary>
        public static double HeartbeatSeconds(PoolRegisterData _d)
        {
            int seconds = _d != null ? _d.heartbeatSeconds : 0;
            // Zero or negative means the default of 5 seconds. For example, 30 is capped to 10,
            // and 7 stays 7.
            return (seconds < 1) ? DEFAULT_HEARTBEAT_SECONDS
                : (seconds > MAX_HEARTBEAT_SECONDS) ? MAX_HEARTBEAT_SECONDS
                : seconds;
        }

        /// <summary>The next beat's due instant: the interval after the previous due time, but never before <paramref name="_now"/>, so missed beats are not fired at once after a stalled frame.</summary>
        public static double NextBeatDue(double _due, double _interval, double _now)
        {
            double next = _due + _interval;
            // For example, with due = 10, interval = 5 and now = 22, the next beat is due at 22,
            // not 15, so missed beats are not fired in a burst.
            return next < _now ? _now : next;
        }

        /// <summary>
        /// What a pool beat means for this process. The inbox takes the beat's reservations and declines first:
        /// reservations are offered unless the beat drains or the version does not match while an assignment is wanted;
        /// declines are always applied. Then a drain, an unwanted or version-mismatched assignment, or no assignment
        /// yields no assignment; otherwise the assignment is accepted or refused with a named error.
        /// </summary>
        /// <param name="_wantAssignment">Whether this process can take a new assignment now.</param>
        public static BeatDecision OnBeat(PoolBeatData _d, IReadOnlyList<MatchRulesetType> _allowed,
            ReservationInbox _inbox, double _now, bool _wantAssignment, bool _versionOk)
        {
            // A null beat yields the default decision: no assignment, no error, no drain.
            if (_d == null) return default(BeatDecision);
            bool drain = _d.drain;
            bool reregister = Reregisters(_d);
            if (_inbox != null)
            {
                // The version only gates reservations while an assignment is wanted. An idle
                // process still takes reservations whatever the version.
                bool versionOk = _versionOk || !_wantAssignment;
                if (!drain && versionOk && _d.reserved != null)
                {
                    foreach (PoolReservationData reservation in _d.reserved)
                    {
                        if (reservation == null || reservation.userId == null) continue;
                        _inbox.Offer(reservation.userId, reservation.secondsLeft, _now);
                    }
                }
                // Declines apply even on a drain or a version mismatch, so players released by the
                // pool are never left reserved here.
                if (_d.declined != null)
                {
                    foreach (string declined in _d.declined)
                    {
                        if (declined != null) _inbox.Decline(declined);
                    }
                }
            }
            // The drain and reregister flags are carried through even when no assignment is
            // considered.
            if (drain || !_wantAssignment || !_versionOk || _d.assignment == null) return new BeatDecision(null, null, drain, reregister);
            ServerAssignment a;
            return PoolWire.TryAssignment(_d.assignment, _allowed, out a, out string error)
                ? new BeatDecision(a, null, false)
                : new BeatDecision(null, error, false);
        }

        /// <summary>A drain re-registers unless the beat explicitly says reregister=false.</summary>
        public static bool Reregisters(PoolBeatData _d) { return _d != null && _d.drain && _d.reregister != false; }

        /// <summary>Which process end a drain decision takes: re-register when the switch is set, otherwise drain.</summary>
        public static PoolStop DrainStop(BeatDecision _d)
        { return _d.reregister ? PoolStop.Reregister : PoolStop.Drain; }

        /// <summary>
        /// Everyone this process knows by id: every connected player and every held id, once each, in ordinal order.
        /// </summary>
        public static List<string> Players(IDedicatedMatchView _view)
        {
            // The ordinal sorted set removes duplicates between connected and held ids and gives a
            // stable order.
            SortedSet<string> all = new SortedSet<string>(StringComparer.Ordinal);
            if (_view != null)
            {
                if (_view.ConnectedUsers != null) foreach (string id in _view.ConnectedUsers) if (id != null) all.Add(id);
                if (_view.HeldUsers != null) foreach (string id in _view.HeldUsers) if (id != null) all.Add(id);
            }
            return new List<string>(all);
        }

        /// <summary>
        /// A copy of the held ids' remaining seconds, without null ids.
        /// </summary>
        public static IReadOnlyDictionary<string, double> HeldSecondsLeft(IDedicatedMatchView _view)
        {
            Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.Ordinal);
            if (_view?.HeldSecondsLeft != null)
            {
                foreach (KeyValuePair<string, double> end in _view.HeldSecondsLeft)
                    if (end.Key != null) map[end.Key] = end.Value;
            }
            return map;
        }

        /// <summary>The assignment's session name, if it carried a valid one.</summary>
        public static string SessionOf(PoolAssignmentData _d)
        {
            string name = _d != null ? _d.sessionName : null;
            // An invalid or missing name yields null instead of the raw text.
            return ServerSettings.IsSessionName(name) ? name : null;
        }
    }

    /// <summary>Tracks whether the required version matches this build and reports each change.</summary>
    public sealed class VersionWatch
    {
        /// <summary>
        /// The watch starts as ok, so the first matching observation reports no change and only a
        /// mismatch is reported.
        /// </summary>
        public bool Ok { get; private set; } = true;

        public VersionChange Observe(string _required, string _own)
        {
            bool ok = GameVersion.Matches(_required, _own);
            if (ok == Ok) return VersionChange.None;
            Ok = ok;
            return ok ? VersionChange.Recovered : VersionChange.BecameWrong;
        }
    }

    /// <summary>How many attempts a report gets, and within how many seconds.</summary>
    public readonly struct PoolReportPolicy
    {
        public readonly int attempts;
        public readonly double windowSeconds;

        public PoolReportPolicy(int _attempts, double _windowSeconds)
        {
            // The attempt count is at least 1, so every report is sent once. The window is not
            // clamped.
            attempts = _attempts < 1 ? 1 : _attempts;
            windowSeconds = _windowSeconds;
        }
    }

    /// <summary>
    /// Sending reports to the pool service with bounded retries.
    /// </summary>
    public static class PoolReports
    {
        /// <summary>Attempts for the match-ended report.</summary>
        public const int ENDED_ATTEMPTS = 4;
        /// <summary>The window within which the match-ended report may retry.</summary>
        public const double ENDED_WINDOW_SECONDS = 11.0;
        /// <summary>Attempts for the phase report.</summary>
        public const int PHASE_ATTEMPTS = 3;
        /// <summary>The window within which the phase report may retry.</summary>
        public const double PHASE_WINDOW_SECONDS = 11.0;

        /// <summary>Exactly one attempt, never a retry.</summary>
        public static readonly PoolReportPolicy ONCE = new PoolReportPolicy(1, 0.0);
        public static readonly PoolReportPolicy ENDED = new PoolReportPolicy(ENDED_ATTEMPTS, ENDED_WINDOW_SECONDS);
        public static readonly PoolReportPolicy PHASE = new PoolReportPolicy(PHASE_ATTEMPTS, PHASE_WINDOW_SECONDS);
        /// <summary>The conduct report: the same attempts and window as the match-ended report.</summary>
        public static readonly PoolReportPolicy CONDUCT = new PoolReportPolicy(ENDED_ATTEMPTS, ENDED_WINDOW_SECONDS);

        /// <summary>May another attempt follow (attempt number <paramref name="_sent"/> is the one that just failed)? Only a retry verdict,
        /// attempts left, and the next delay still inside the policy's window.</summary>
        public static bool TriesAgain(PoolCallOutcome _outcome, int _sent, PoolReportPolicy _policy, double _elapsed)
        {
            // For ENDED, with instant failures: after attempt 1 the check is 0 + 1 ≤ 11, after 2
            // it is 1 + 2 ≤ 11, and after 3 it is 3 + 4 ≤ 11. Attempt 4 is the last one allowed.
            return _outcome == PoolCallOutcome.Retry && _sent < _policy.attempts
                && _elapsed + PoolAgent.RetryDelay(_sent - 1) <= _policy.windowSeconds;
        }

        /// <summary>One report to the pool service: retryable failures and thrown calls retry on the capped doubling
        /// delay while the policy allows, fatal answers end it, and a superseded report stops waiting. Only the
        /// first failure (or a fatal one) is logged.
        /// </summary>
        public static async Task<PoolReportEnd> Send(string _route, Func<Task<ApiResult<JToken>>> _call,
            PoolReportPolicy _policy, Func<double> _now, Func<double, Task> _until, Func<bool> _superseded = null,
            Task _after = null)
        {
            // Wait for a preceding report first, whatever its outcome.
            if (_after != null)
            {
                // A failure or throw in the preceding report is ignored; only its completion
                // matters.
                try { await _after; }
                catch (Exception) { }
                if (_superseded != null && _superseded()) return PoolReportEnd.Superseded;
            }
            double start = _now();
            // Attempts are counted from 1, so RetryDelay(sent - 1) starts at 1 second.
            int sent = 1;
            PoolReportEnd result;
            while (true)
            {
                PoolCallOutcome outcome;
                try
                {
                    ApiResult<JToken> answer = await _call();
                    long status = answer != null ? answer.Status : 0L;
                    outcome = PoolAgent.Outcome(answer != null && answer.Ok, status);
                    if (outcome == PoolCallOutcome.Ok) { result = PoolReportEnd.Delivered; break; }
                    // Only the first failure and any fatal one are logged, so retries do not flood
                    // the log.
                    if (sent == 1 || outcome == PoolCallOutcome.Fatal)
                        UnityEngine.Debug.LogWarning(ServerReport.PoolCallFailed(_route, status));
                }
                catch (Exception e)
                {
                    // A call that threw rather than answered is retried like one that got no answer.
                    outcome = PoolCallOutcome.Retry;
                    if (sent == 1) UnityEngine.Debug.LogWarning(ServerReport.PoolCallThrew(_route, e));
                }
                if (outcome == PoolCallOutcome.Fatal) return PoolReportEnd.Refused;
                // Supersession is checked after each attempt and again after each wait, so an
                // outdated report stops without sending again.
                if (_superseded != null && _superseded()) return PoolReportEnd.Superseded;
                if (!TriesAgain(outcome, sent, _policy, _now() - start))
                {
                    // A single attempt that failed was already logged above, so "gave up" is
                    // written only after real retries.
                    if (sent > 1) UnityEngine.Debug.LogWarning(ServerReport.PoolReportGaveUp(_route, sent));
                    return PoolReportEnd.GaveUp;
                }
                try { await _until(_now() + PoolAgent.RetryDelay(sent - 1)); }
                catch (Exception e)
                {
                    // The wait itself threw: give up rather than send again.
                    UnityEngine.Debug.LogWarning(ServerReport.PoolCallThrew(_route, e));
                    result = PoolReportEnd.GaveUp;
                    break;
                }
                if (_superseded != null && _superseded()) return PoolReportEnd.Superseded;
                sent++;
            }
            return result;
        }
    }

    /// <summary>The register answer: the service's heartbeat cadence and its required build version.</summary>
    public sealed class PoolRegisterData
    {
        public int heartbeatSeconds;
        public string requiredVersion;
    }

    public sealed class PoolBeatData
    {
        public PoolAssignmentData assignment;
        public PoolReservationData[] reserved;
        public string[] declined;
        public bool drain;
        /// <summary>The respawn switch on a drain: omitted or true re-registers, false does not.
        /// </summary>
        public Nullable<bool> reregister;
        /// <summary>The build version the service requires.
        /// </summary>
        public string requiredVersion;
    }

    public sealed class PoolAssignmentData
    {
        public string sessionName;
        public string ruleset;
        public string seasonId;
        public string mode;
        public string map;
        public string queueKey;
        public PoolRulesData rules;
    }

    /// <summary>The rules block of an assignment.
    /// </summary>
    public sealed class PoolRulesData
    {
        public int minPlayers;
        public int capacity;
        public int fillSeconds;
        public int matchSeconds;
    }

    /// <summary>
    /// One live reservation: secondsLeft is its remaining time as the pool counts it, and userId the reserved player.
    /// </summary>
    public sealed class PoolReservationData
    {
        public string userId;
        public string requestId;
        public double secondsLeft;
    }
}
