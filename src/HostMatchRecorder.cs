using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// A match's record, sent by the Host: one Begin when the match starts,
    /// Joins, Identifies and Leaves as players come and go, Updates while it
    /// runs, and a Finish as the terminal mark. Each send logs its outcome.
    ///
    /// Quitting the game waits for one Finish and its outstanding answers
    /// (bounded by the grace timer) before the quit goes through.
    /// </summary>
    public static class HostMatchRecorder
    {
        public static IMatchRecordApi Api { get; set; } = new ApiMatchRecordApi();
        public static Func<float, Awaitable> Delay { get; set; } = RealtimeDelay;
        public static Action QuitAction { get; set; } = Application.Quit;
        public static Func<bool> KeyConfigured { get; set; } = HasKey;
        public static float GraceSeconds { get; set; } = SAVE_GRACE_SECONDS;
        public const float SAVE_GRACE_SECONDS = 3f;
        public const int PERIOD_SECONDS = 60;
        static int nextPeriodic = PERIOD_SECONDS;

        static MatchRecordBook book;
        static MatchRecordIdentity identity;
        static Func<MatchRecordState> state;
        static int seq;
        static int inFlight;
        static readonly List<AwaitableCompletionSource> waiters = new();
        static bool quitHeld;
        static bool quitReleased;
        static bool noKeyLogged;
        public static int InFlight => inFlight;
        public static bool Active { get; private set; }

        /// <summary>
        /// Opens the match's book. The state getter is read whenever a
        /// payload is built. If a previous book was still open it is
        /// finished first.
        /// </summary>
        public static bool Begin(MatchRecordIdentity _identity, Func<MatchRecordState> _state)
        {
            // Starting a new book while one is open finishes the old one first, so every Begin
            // that records is preceded by the previous match's terminal Finish.
            if (Active)
                Finish();
            // The key check comes first, and a throwing check counts as no key. The skip is logged
            // only once per run, however many matches begin.
            if (!KeyConfiguredSafe())
            {
                if (!noKeyLogged)
                {
                    noKeyLogged = true;
                    Debug.Log(EvraRex.Debug.Api + " Write MatchRecord - skipped (no match record key in ApiConfig)");
                }
                return false;
            }
            if (_identity == null || _state == null)
                return false;
            // An empty or unrecognised ruleset is judged as Season, so it is recorded whenever
            // Season would be.
            if (!RecordsRuleset(_identity.Ruleset))
            {
                Debug.Log(EvraRex.Debug.Api + " Write MatchRecord - skipped (ranked records come from game servers now)");
                return false;
            }
            book = new MatchRecordBook();
            identity = _identity;
            state = _state;
            seq = 0;
            // The periodic boundary restarts at the first period for each match; otherwise a match
            // would inherit the previous one's boundary.
            nextPeriodic = PERIOD_SECONDS;
            Active = true;
            return true;
        }

        public static void Join(int _playerId, string _name, int _second)
        {
            if (Active)
                book.Join(_playerId, _name, _second);
        }

        public static void Identify(int _playerId, string _userId, string _name)
        {
            if (Active)
                book.Identify(_playerId, _userId, _name);
        }

        /// <summary>A player is gone for good, with their final row.</summary>
        public static void Leave(int _playerId, int _second, PlayerMatchStats _row)
        {
            if (Active)
                book.Leave(_playerId, _second, _row);
        }

        /// <summary>Sends a snapshot of the match while it is recording.</summary>
        public static void Update()
        {
            if (Active)
                Start(false, false);
        }

        /// <summary>Whether the given match second has reached the next
        /// periodic boundary, advancing the boundary. False with no match
        /// recording.</summary>
        public static bool PeriodicDue(int _second)
        {
            if (!Active || _second < nextPeriodic)
                return false;
            // The boundary moves to the multiple of PERIOD_SECONDS after the given second, so a
            // late call catches up in one step instead of firing once per skipped period. For
            // example, second 135 gives (135 / 60 + 1) * 60 = 180.
            nextPeriodic = (_second / PERIOD_SECONDS + 1) * PERIOD_SECONDS;
            return true;
        }

        /// <summary>
        /// The terminal mark: sends the final (or aborted) snapshot, closes
        /// the book and returns a wait for every outstanding answer, bounded
        /// by the grace.
        /// </summary>
        public static Awaitable Finish(bool _aborted = false)
        {
            if (Active)
            {
                // The final snapshot is built before the book closes, so it still sees the open
                // book's participants.
                Start(true, _aborted);
                book.Close();
                Active = false;
            }
            // This runs even when nothing is recording, so callers can always await the
            // outstanding sends from an earlier Finish.
            return WhenIdle();
        }

        /// <summary>Application.wantsToQuit: true at once when nothing is
        /// recording or sending, otherwise one Finish held up first.</summary>
        public static bool OnWantsToQuit()
        {
            QuitNotice.Raise();
            if (quitReleased)
                return true;
            // quitHeld is checked as well, so a second quit request during the hold waits instead
            // of slipping through before the Finish is answered.
            if (!Active && inFlight == 0 && !quitHeld)
                return true;
            if (!quitHeld)
            {
                // The flag is set before HoldQuit runs, so a re-entrant quit request cannot start
                // a second hold.
                quitHeld = true;
                HoldQuit();
            }
            return false;
        }

        /// <summary>Test seam.</summary>
        public static void Reset()
        {
            Api = new ApiMatchRecordApi();
            Delay = RealtimeDelay;
            GraceSeconds = SAVE_GRACE_SECONDS;
            QuitAction = Application.Quit;
            KeyConfigured = HasKey;
            book = null;
            identity = null;
            state = null;
            seq = 0;
            nextPeriodic = PERIOD_SECONDS;
            inFlight = 0;
            waiters.Clear();
            quitHeld = false;
            quitReleased = false;
            noKeyLogged = false;
            Active = false;
        }

        static void Start(bool _final, bool _aborted)
        {
            MatchRecordPayload payload;
            try
            {
                payload = Build(_final, _aborted);
            }
            catch (Exception e)
            {
                // Reading the match failed: log it, never pass it to the caller.
                Debug.LogWarning(EvraRex.Debug.Api + " Write MatchRecord " + identity?.MatchId
                                 + " - failed (reading the match: " + e.GetBaseException().Message + ")");
                // When the payload cannot be built, nothing is sent and inFlight is not raised, so
                // a waiter is never left counting a send that will not be answered.
                return;
            }
            // Each send owns exactly one in-flight token, released by Answered in Send's finally
            // or handed on to its retry.
            inFlight++;
            Send(identity.MatchId, payload, true);
        }

        static MatchRecordPayload Build(bool _final, bool _aborted)
        {
            MatchRecordState read = state();
            IReadOnlyDictionary<int, PlayerMatchStats> live = read.live ?? new Dictionary<int, PlayerMatchStats>();
            var rows = MatchStatsTable.Build(read.kind,
                live.Select(kv => (kv.Key, kv.Value)), -1, read.red, read.blue);
            MatchOutcome outcome = MatchStatsTable.Outcome(read.kind, rows);
            var payload = new MatchRecordPayload
            {
                seq = ++seq,
                final = _final,
                aborted = _final && _aborted,
                identity = identity,
                elapsed = Math.Max(0, read.second),
                participants = book.Snapshot(StintRows(live, read.carried), read.kind, outcome)
            };
            if (read.kind == MatchStatsKind.Football)
            {
                payload.teams.Add((1, read.red));
                payload.teams.Add((2, read.blue));
            }
            return payload;
        }

        /// <summary>What a player's snapshot row counts: the live tally less
        /// what was carried for them, or the live rows as they are when
        /// nothing was carried.</summary>
        public static IReadOnlyDictionary<int, PlayerMatchStats> StintRows(
            IReadOnlyDictionary<int, PlayerMatchStats> _live,
            IReadOnlyDictionary<int, PlayerMatchStats> _carried)
        {
            if (_carried == null || _carried.Count == 0)
                return _live;
            var rows = new Dictionary<int, PlayerMatchStats>();
            foreach (KeyValuePair<int, PlayerMatchStats> kv in _live)
                rows[kv.Key] = _carried.TryGetValue(kv.Key, out PlayerMatchStats add)
                    ? MatchStatsCarry.Less(kv.Value, add)
                    : kv.Value;
            return rows;
        }

        static async void Send(string _matchId, MatchRecordPayload _payload, bool _retry)
        {
            string line = EvraRex.Debug.Api + " Write MatchRecord " + _matchId + " #" + _payload.seq;
            bool resent = false;
            try
            {
                ApiResult<MatchRecordData> result = Api == null
                    ? null
                    : await Api.Record(_matchId, _payload);
                if (result == null)
                {
                    Debug.LogWarning(line + " - failed (no answer)");
                    return;
                }
                if (result.Ok)
                {
                    Debug.Log(result.Data != null && !result.Data.applied
                        ? line + " - ok (already had it)"
                        : line + " - ok");
                    return;
                }
                if (result.IsNetworkError && _retry)
                {
                    Debug.LogWarning(line + " - failed (" + Failure(result) + ") - sent once more");
                    // The token passes to the retry, so this call's finally must not release it;
                    // otherwise a waiter could resolve while the retry is still out.
                    resent = true; // the retry owns the in-flight token
                    // The retry passes false, so a network error is resent at most once.
                    Send(_matchId, _payload, false);
                    return;
                }
                Debug.LogWarning(line + " - failed (" + Failure(result) + ")");
            }
            catch (Exception e)
            {
                Debug.LogWarning(line + " - failed (" + e.GetBaseException().Message + ")");
            }
            finally
            {
                if (!resent)
                    Answered();
            }
        }

        static string Failure<T>(ApiResult<T> _result)
        {
            if (_result.Status == 0)
                return "no answer: " + _result.Error;
            return string.IsNullOrEmpty(_result.Code)
                ? "HTTP " + _result.Status
                : "HTTP " + _result.Status + " " + _result.Code;
        }

        static void Answered()
        {
            // The count never drops below zero, even when an answer arrives after Reset has zeroed
            // it.
            if (inFlight > 0)
                inFlight--;
            if (inFlight > 0)
                return;
            // Waiters are copied and the list is cleared before any result is set, so a
            // continuation that calls WhenIdle again cannot change the list being walked.
            AwaitableCompletionSource[] all = waiters.ToArray();
            waiters.Clear();
            foreach (AwaitableCompletionSource source in all)
                source.SetResult();
        }

        /// <summary>When every note sent so far has been answered, or the
        /// grace has run out.</summary>
        static Awaitable WhenIdle()
        {
            var source = new AwaitableCompletionSource();
            if (inFlight == 0)
            {
                source.SetResult();
                return source.Awaitable;
            }
            waiters.Add(source);
            // Each wait gets its own grace timer. Whichever comes first, the last answer or the
            // timer, resolves it, and only once.
            Grace(source);
            return source.Awaitable;
        }

        /// <summary>Resolves a wait with whatever is still unanswered after
        /// the grace, if nothing resolved it sooner.</summary>
        static async void Grace(AwaitableCompletionSource _source)
        {
            try
            {
                // A null Delay, or a null Awaitable from it, resolves the wait at once. A throwing
                // Delay also resolves at once, after a warning.
                Awaitable delay = Delay?.Invoke(GraceSeconds);
                if (delay != null)
                    await delay;
            }
            catch (Exception e)
            {
                Debug.LogWarning(EvraRex.Debug.Api + " Write MatchRecord: the grace timer failed ("
                                 + e.GetBaseException().Message + ")");
            }
            // Remove succeeds only when Answered has not already resolved this source, so
            // SetResult is never called twice.
            if (waiters.Remove(_source))
                _source.SetResult();
        }

        /// <summary>Records the match before quitting, then quits again.
        /// Held once (quitHeld), so the retried quit never loops.</summary>
        static async void HoldQuit()
        {
            try
            {
                await Finish();
            }
            catch (Exception e)
            {
                Debug.LogWarning(EvraRex.Debug.Api + " Write MatchRecord: recording before the quit failed ("
                                 + e.GetBaseException().Message + ")");
            }
            // The release flag is set before quitting again, so OnWantsToQuit returns true for
            // that second request.
            quitReleased = true;
            QuitAction?.Invoke();
        }

        static bool KeyConfiguredSafe()
        {
            try
            {
                return KeyConfigured?.Invoke() ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Whether this ruleset is recorded from here; an empty or
        /// unknown ruleset counts as Season.</summary>
        static bool RecordsRuleset(string _ruleset)
        {
            bool asServer = ServerMode.IsActive;
            RankedSwitch ruleSwitch = RankedHostPolicy.Current.Switch;
            if (!string.IsNullOrEmpty(_ruleset)
                && Enum.TryParse(_ruleset, true, out MatchRulesetType known)
                && Enum.IsDefined(typeof(MatchRulesetType), known))
                return API.RecordsRuleset(known, asServer, ruleSwitch);
            return API.RecordsRuleset(MatchRulesetType.Season, asServer, ruleSwitch);
        }

        static bool HasKey() => API.CanRecordMatches;

        /// <summary>The grace timer, in real time.</summary>
        static async Awaitable RealtimeDelay(float _seconds)
        {
            float end = Time.realtimeSinceStartup + _seconds;
            // Real time is used rather than scaled time, so a paused or slowed game still ends the
            // grace.
            while (Time.realtimeSinceStartup < end)
                await Awaitable.NextFrameAsync();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Reset();
            // Removing before adding keeps exactly one handler registered across domain reloads.
            Application.wantsToQuit -= OnWantsToQuit;
            Application.wantsToQuit += OnWantsToQuit;
        }
    }
}
