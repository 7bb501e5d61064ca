using System;
using System.Globalization;
using System.Threading.Tasks;

namespace chronicle
{
    // The headless server's process lifecycle: boot, assignment, match start,
    // match end, save and exit, plus drain requests, and the exit code the
    // process quits with.
    public sealed class ServerLifecycle
    {
        public ServerState State { get; private set; }

        // null until Exit: the OS exit status the process quits with.
        public int? ExitCode { get; private set; }

        public bool Terminated { get; private set; }

        public bool DrainRequested { get; private set; }

        public void Booted(bool _settingsOk)
        {
            if (State != ServerState.Booting) { return; }
            // A drain flag seen during boot sends the server straight to Drained instead of Idle.
            if (_settingsOk) { State = DrainRequested ? ServerState.Drained : ServerState.Idle; }
            else { Exit(EXIT_FAILED); }
        }

        // The drain flag was seen: an idle server drains at once, a busy one
        // after its match is saved.
        public void DrainFlag()
        {
            DrainRequested = true;
            // In any other state only the request is recorded. Saved acts on it after the match.
            if (State == ServerState.Idle) { State = ServerState.Drained; }
        }

        // A pool-requested drain; only an idle server takes it.
        public bool PoolDrain(PoolStop _why)
        {
            // Unlike DrainFlag, a refused pool drain does not record DrainRequested.
            if (_why != PoolStop.Drain || State != ServerState.Idle) { return false; }
            DrainFlag();
            return true;
        }

        public void Assigned()
        {
            // An assignment is taken only while Idle, so a drained, starting or running server
            // ignores it.
            if (State == ServerState.Idle) { State = ServerState.Starting; }
        }

        public void Started(bool _ok)
        {
            if (State != ServerState.Starting) { return; }
            if (_ok) { State = ServerState.Running; }
            else { Exit(EXIT_FAILED); }
        }

        public void MatchOver(DedicatedMatchEnd _end)
        {
            if (State == ServerState.Running) { State = ServerState.Ending; }
        }

        // The match record is saved: a server asked to drain (and not
        // terminated) stays up drained, anything else exits.
        public void Saved()
        {
            if (State != ServerState.Ending) { return; }
            // Terminate overrides a drain request: a terminated server exits after its save even
            // when asked to drain.
            if (DrainRequested && !Terminated)
            {
                State = ServerState.Drained;
                return;
            }
            Exit(EXIT_OK);
        }

        // Settles a pending save and returns what the process quits with,
        // failure when no exit code is set.
        public int FinishDrain()
        {
            Saved();
            // When the state is not Ending and no exit code has been set, Saved changes nothing
            // and this returns EXIT_FAILED (1).
            return ExitCode ?? EXIT_FAILED;
        }

        // A service step gave up: nothing further happens on this process.
        public void Failed()
        {
            // An exit code that is already set is kept.
            if (State != ServerState.Exiting) { Exit(EXIT_FAILED); }
        }

        // The host's Quit/SIGTERM path. A Drained process exits now; any other
        // moves to Ending and exits on Saved. Idempotent once exiting.
        public void Terminate()
        {
            if (State == ServerState.Exiting) { return; }
            Terminated = true;
            if (State == ServerState.Drained)
            {
                Exit(EXIT_OK);
                return;
            }
            // From every state but Drained this lands in Ending, so the process exits only once
            // Saved is called.
            State = ServerState.Ending;
        }

        // Terminates and returns the state before it, null when already exiting.
        public ServerState? Quit()
        {
            if (State == ServerState.Exiting) { return null; }
            ServerState before = State;
            Terminate();
            return before;
        }

        public const double STOP_GRACE_SECONDS = 30.0;

        public const double STOP_MARGIN_SECONDS = 5.0;

        public const int EXIT_OK = 0;
        public const int EXIT_FAILED = 1;

        public const double REPORT_GRACE_SECONDS = 3.0;

        // Heartbeat cadence: one message every LIVENESS_INTERVAL seconds.
        public const double LIVENESS_INTERVAL = 5.0;

        // A server with no assignment for this long gives up waiting.
        public const double BOOT_WAIT_SECONDS = 30.0;

        // How long the filling phase may go unseen after readiness.
        public const double FILLING_WATCHDOG_SECONDS = 30.0;

        public const string CREDENTIAL_IGNORED_LINE = "[Server] env mode: the SERVER_SECRET in the environment is not sent; ranked writes use the client key";

        public const double DRAIN_SECONDS = 21.0;

        // True for every state before Ending.
        public static bool OwnsDrainSave(ServerState _before)
        {
            // This depends on the declared order of ServerState. Running gives true and Ending
            // gives false.
            return _before < ServerState.Ending;
        }

        // Drained, or asked to drain.
        public static bool PlaneDrainIgnored(ServerState _s, bool _drainRequested)
        {
            return _s == ServerState.Drained || _drainRequested;
        }

        // The server sends its credential only when pooled.
        public static bool SendsCredential(bool _pooled)
        {
            return _pooled;
        }

        // The boot line when a secret is set but not sent.
        public static string CredentialIgnoredLine(bool _pooled, bool _secretSet)
        {
            return !_pooled && _secretSet ? CREDENTIAL_IGNORED_LINE : null;
        }

        // A wait bounded by the caller's deadline: null work completes at once,
        // otherwise reports whether the work finished before the deadline.
        public static async Task<bool> Bounded(Task _work, Task _deadline)
        {
            if (_work == null) { return true; }
            // ConfigureAwait(false) lets the result come back without waiting for the caller's
            // synchronization context.
            return await Task.WhenAny(_work, _deadline).ConfigureAwait(false) == _work;
        }

        // True when the bound leaves room for the request and one resend.
        public static bool CoversOneResend(double _bound, double _requestTimeout)
        {
            // For example, a bound of 10 with a 5 s request gives true, while 9 gives false.
            return _bound >= 2.0 * _requestTimeout;
        }

        // True when the drain and the hold after it end STOP_MARGIN_SECONDS
        // before the stop grace runs out.
        public static bool EndsBeforeTheKill(double _drain, double _holdAfter, double _stopGrace)
        {
            // With DRAIN_SECONDS 21, a 3 s hold and a 30 s grace: 21 + 3 = 24, which is at most 30
            // - 5 = 25, so true.
            return _drain + _holdAfter <= _stopGrace - STOP_MARGIN_SECONDS;
        }

        public static float HoldGraceSeconds(bool _drained)
        {
            // The non-drained value equals DRAIN_SECONDS.
            return _drained ? 3f : 21f;
        }

        public static void ApplyHoldGrace(bool _drained)
        {
            float seconds = HoldGraceSeconds(_drained);
            // Both are static, so the grace applies to every later save in the process.
            HostXpSaver.GraceSeconds = seconds;
            HostMatchRecorder.GraceSeconds = seconds;
        }

        // True exactly when the shutdown landed while the match was running.
        public static bool AbortsRecord(ServerState _before)
        {
            return _before == ServerState.Running;
        }

        public static bool LivenessDue(double _lastBeat, double _now, double _interval = LIVENESS_INTERVAL)
        {
            // For example, a last beat at 10 and now 15 is due at the 5 s default.
            return _now - _lastBeat >= _interval;
        }

        // True once the server has waited its full window for an assignment.
        public static bool BootWaitExpired(double _since, double _now, double _limit = BOOT_WAIT_SECONDS)
        {
            return _now - _since >= _limit;
        }

        public static bool FillingOverdue(double _readyAt, double _now, bool _fillingSeen,
            double _limit = FILLING_WATCHDOG_SECONDS)
        {
            // Once filling has been seen this never reports overdue, however long ago readiness
            // was.
            return !_fillingSeen && _now - _readyAt >= _limit;
        }

        // The population rules for an assignment; default without one.
        public static PopulationRules RulesFor(ServerAssignment _a)
        {
            if (_a == null) { return default(PopulationRules); }
            // The flag is true only for the Progression ruleset. The fixed trailing arguments are
            // the same for every assignment.
            return new PopulationRules(_a.minPlayers, _a.capacity, _a.fillSeconds,
                _a.ruleset == MatchRulesetType.Progression, 60, 60, 3, 0.5f);
        }

        // The boot line: build identity, region and port.
        public static string BootLine(string _buildVersion, string _sceneHash, ServerSettings _s)
        {
            // With null settings, the region and the port are both written empty.
            string port = _s != null
                ? _s.port.ToString(CultureInfo.InvariantCulture)
                : "";
            return "[Server] buildVersion=" + _buildVersion + " sceneHash=" + _sceneHash +
                " region=" + (_s != null ? _s.region : null) + " port=" + port;
        }

        // Which signal handling is in use: "posix" or "unity".
        public static string SignalsLine(bool _posix)
        {
            return "[Server] signals: " + (_posix ? "posix" : "unity");
        }

        void Exit(int _code)
        {
            // Every caller checks the state before calling, so the first exit code set is the one
            // kept.
            State = ServerState.Exiting;
            ExitCode = _code;
        }
    }
}
