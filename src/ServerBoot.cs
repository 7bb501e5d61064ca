using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The boot of a server process, the one component of the ServerBoot scene: it reads the server
    /// settings, takes its match from the settings (assignment mode) or from the pool, starts the
    /// dedicated session and hosts its match, keeps the alive, state and drain files, and quits with the
    /// lifecycle's exit code.
    /// </summary>
    public sealed class ServerBoot : MonoBehaviour, IDedicatedMatchHost
    {
        private readonly ServerLifecycle lifecycle = new ServerLifecycle();
        private ServerSettings settings;
        private IServerControlPlane plane;
        private ServerAssignment assignment;
        private string stateWritten;
        private string stateFailed;
        private double stateTriedAt = double.NegativeInfinity;
        private double drainPolledAt = double.NegativeInfinity;
        private double aliveAt = double.NegativeInfinity;
        private double readyAt;
        private bool fillingSeen;

        public PopulationRules Rules => ServerLifecycle.RulesFor(assignment);
        public int MatchSeconds => assignment != null ? assignment.matchSeconds : 0;

        private void Awake()
        {
            // Only a server process loads this scene, so it switches server mode on as a server
            // build would, and stays across the match's scene loads.
            ServerMode.SetOverride(true);
            DontDestroyOnLoad(gameObject);
        }

        private async void Start()
        {
            settings = ServerSettings.FromProcess(out string error);
            if (settings == null)
            {
                Debug.LogError(ServerReport.PREFIX + error);
                lifecycle.Booted(false);
                Quit();
                return;
            }

            Debug.Log(ServerLifecycle.BootLine(BuildVersion.Current(), SceneListHash.OfRunningBuild(), settings));
            // The engine turns SIGTERM into a quit request, which OnWantsToQuit takes.
            Debug.Log(ServerLifecycle.SignalsLine(false));
            string credential = ServerLifecycle.CredentialIgnoredLine(settings.UsesPool, !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SERVER_SECRET")));
            if (credential != null) Debug.Log(credential);
            string publicIp = PublicAddress.OverrideLine(settings);
            if (publicIp != null) Debug.Log(publicIp);

            Application.wantsToQuit += OnWantsToQuit;
            ServerLifecycle.ApplyHoldGrace(false);
            // A drain flag already set at boot sends the server straight to Drained.
            PollDrain();
            lifecycle.Booted(true);
            if (lifecycle.State == ServerState.Drained)
            {
                Drained(ServerDrain.DRAINED_LINE);
                return;
            }

            if (settings.UsesPool)
            {
                PoolControlPlane pool = new PoolControlPlane(settings, () => lifecycle.State, () => lifecycle.DrainRequested);
                pool.Stop += OnPoolStop;
                plane = pool;
                assignment = await plane.NextAssignment();
            }
            else
            {
                assignment = settings.assignment;
            }

            lifecycle.Assigned();
            if (lifecycle.State != ServerState.Starting)
                return;

            // The start is built from the settings with the match they now hold.
            settings.assignment = assignment;
            DedicatedMatch.Host = this;
            bool started = await NetworkManager.Instance.GetComponent<FusionBootstrap>().StartDedicated(DedicatedStart.For(settings), assignment);
            lifecycle.Started(started);
            if (!started)
            {
                Quit();
                return;
            }

            readyAt = DedicatedMatch.Clock;
            Debug.Log(ServerReport.Ready(assignment.sessionName));
            plane?.Ready(assignment.sessionName);
        }

        private void OnDestroy()
        {
            Application.wantsToQuit -= OnWantsToQuit;
        }

        private void Update()
        {
            if (settings == null || lifecycle.State == ServerState.Exiting)
                return;

            double now = DedicatedMatch.Clock;
            if (ServerLifecycle.LivenessDue(aliveAt, now))
            {
                aliveAt = now;
                try { File.WriteAllText(settings.aliveFile, now.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                catch (Exception e) { Debug.LogWarning(ServerReport.PREFIX + "alive file: " + e.Message); }
            }

            if (ServerDrain.PollDue(drainPolledAt, now))
            {
                drainPolledAt = now;
                PollDrain();
            }

            string word = ServerDrain.StateValue(lifecycle.State);
            if (ServerDrain.StateWriteDue(word, stateWritten, stateFailed, stateTriedAt, now))
            {
                stateTriedAt = now;
                if (ServerDrain.TryWriteState(ServerDrain.STATE_FILE, word, out string error))
                {
                    stateWritten = word;
                    stateFailed = null;
                }
                else
                {
                    stateFailed = word;
                    Debug.LogWarning(ServerReport.PREFIX + "state file: " + error);
                }
            }

            if (lifecycle.State == ServerState.Running && ServerLifecycle.FillingOverdue(readyAt, now, fillingSeen))
            {
                Debug.LogError(ServerReport.PREFIX + "no filling phase seen after ready");
                lifecycle.Failed();
                Quit();
            }
        }

        private void PollDrain()
        {
            if (lifecycle.DrainRequested || !File.Exists(ServerDrain.FLAG_FILE))
                return;

            Debug.Log(ServerDrain.FLAG_LINE);
            ServerState before = lifecycle.State;
            lifecycle.DrainFlag();
            ServerLifecycle.ApplyHoldGrace(true);
            // An idle server drains now; a busy one after its match, in EndMatch.
            if (before == ServerState.Idle)
                Drained(ServerDrain.DRAINED_LINE);
        }

        private void Drained(string _line)
        {
            Debug.Log(_line);
            Debug.Log(ServerReport.Draining());
            plane?.Draining();
        }

        private void OnPoolStop(PoolStop _why)
        {
            if (_why == PoolStop.Fatal)
            {
                lifecycle.Failed();
                Quit();
                return;
            }

            if (ServerLifecycle.PlaneDrainIgnored(lifecycle.State, lifecycle.DrainRequested))
                return;

            if (lifecycle.PoolDrain(_why))
            {
                ServerLifecycle.ApplyHoldGrace(true);
                Drained(ServerDrain.POOL_DRAIN_LINE);
            }
        }

        public void OnPhase(MatchPhase _phase)
        {
            fillingSeen |= _phase == MatchPhase.Filling;
            Debug.Log(ServerReport.Phase(_phase));
            plane?.Phase(_phase);
        }

        public void OnConduct(string _userId, LeaveKind _kind)
        {
            Debug.Log(ServerReport.Conduct(assignment.sessionName, _userId, _kind));
            plane?.Conduct(assignment.sessionName, _userId, _kind);
        }

        public void OnMatchOver(DedicatedMatchEnd _end)
        {
            TaskObserver.Observe(EndMatch(_end), "ServerBoot.EndMatch");
        }

        /// <summary>
        /// The match is over: it is reported, the session closes, and once the reports are sent the
        /// process exits, or stays up drained when asked to drain.
        /// </summary>
        private async Task EndMatch(DedicatedMatchEnd _end)
        {
            if (lifecycle.State != ServerState.Running)
                return;

            lifecycle.MatchOver(_end);
            await CloseMatch(_end);
            DedicatedMatch.Host = null;
            await SettleReports();
            lifecycle.Saved();
            if (lifecycle.State == ServerState.Drained)
                Drained(ServerDrain.DRAINED_LINE);
            else
                Quit();
        }

        /// <summary>The match's end is logged and reported, and its session shut down.</summary>
        private async Task CloseMatch(DedicatedMatchEnd _end)
        {
            Debug.Log(ServerReport.Ended(assignment.sessionName, _end));
            plane?.Ended(assignment.sessionName, _end);
            await NetworkManager.Instance.GetComponent<FusionBootstrap>().Shutdown();
        }

        private Task SettleReports()
        {
            return ServerLifecycle.Bounded(plane?.ReportsSent(), Task.Delay(TimeSpan.FromSeconds(ServerLifecycle.REPORT_GRACE_SECONDS)));
        }

        /// <summary>
        /// A quit request (SIGTERM): a drained server exits at once; otherwise a running match ends as
        /// a shutdown and the process exits once its reports are sent.
        /// </summary>
        private bool OnWantsToQuit()
        {
            if (lifecycle.ExitCode != null)
                return true;

            ServerState? before = lifecycle.Quit();
            if (lifecycle.ExitCode != null)
                return true;

            TaskObserver.Observe(Terminate(before), "ServerBoot.Terminate");
            return false;
        }

        private async Task Terminate(ServerState? _before)
        {
            if (_before.HasValue && ServerLifecycle.AbortsRecord(_before.Value))
                await CloseMatch(DedicatedMatchEnd.Shutdown);

            await SettleReports();
            lifecycle.FinishDrain();
            Quit();
        }

        private void Quit()
        {
            Application.Quit(lifecycle.ExitCode ?? ServerLifecycle.EXIT_FAILED);
        }
    }
}
