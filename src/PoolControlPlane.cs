/*
 * Registers this server with the pool, then beats in a loop whose answers can complete the single
 * assignment task, refuse an assignment, or raise Stop for a drain, a re-registration or a fatal
 * failure. NextAssignment starts that loop, so no register call or heartbeat is made before it is
 * called. The phase field is shared: Phase and Ended write it, and each heartbeat reads it. Match
 * reports go through one chained task, so each waits for the one before it, and ReportsSent hands
 * back the end of that chain.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The server pool over HTTP (API_URL): registers this server, beats at the cadence the register
    /// answer gives, hands on the assignment, reservations and drains a beat carries, and sends the
    /// match's reports with the pool's retry policy.
    /// </summary>
    public sealed class PoolControlPlane : IServerControlPlane
    {
        /// <summary>
        /// Raised with Fatal when a call fails fatally, or with the stop that PoolAgent.DrainStop
        /// picks when a beat asks for a drain.
        /// </summary>
        public event Action<PoolStop> Stop;

        private readonly ServerSettings settings;
        private readonly Func<ServerState> state;
        private readonly Func<bool> draining;
        private readonly string credential;
        private readonly VersionWatch version = new VersionWatch();
        /// <summary>
        /// Completed at most once, through TrySetResult; any assignment a later beat carries leaves
        /// it as it is.
        /// </summary>
        private readonly TaskCompletionSource<ServerAssignment> next = new TaskCompletionSource<ServerAssignment>();
        /// <summary>
        /// The end of the report chain; each Report passes it on as the predecessor and then
        /// replaces it.
        /// </summary>
        private Task reports = Task.CompletedTask;
        private MatchPhase? phase;
        /// <summary>
        /// Counts the phase reports made. Each one keeps its own number, and it counts as
        /// superseded once a later Phase has raised the count: Phase(Filling) keeps 1,
        /// Phase(Running) keeps 2, and 1 != 2 marks the first as superseded.
        /// </summary>
        private int phaseReports;

        public PoolControlPlane(ServerSettings _settings, Func<ServerState> _state, Func<bool> _draining)
        {
            settings = _settings;
            state = _state;
            draining = _draining;
            // Stays null when the credential is not to be sent, and Call then leaves out the
            // header.
            credential = ServerLifecycle.SendsCredential(_settings.UsesPool) ? Environment.GetEnvironmentVariable("SERVER_SECRET") : null;
        }

        private static double Now => DedicatedMatch.Clock;

        private static Task Until(double _at)
        {
            // A time already passed gives a zero delay, never a negative one.
            return Task.Delay(TimeSpan.FromSeconds(Math.Max(0.0, _at - Now)));
        }

        public Task<ServerAssignment> NextAssignment()
        {
            // Beat is not awaited here; the task returned only completes when a beat carries a
            // wanted assignment.
            TaskObserver.Observe(Beat(), "PoolControlPlane.Beat");
            return next.Task;
        }

        /// <summary>Registers, then beats until the process exits.</summary>
        private async Task Beat()
        {
            // Without a public address the server neither registers nor beats.
            if (!await PublicAddress.Ensure(settings, PublicAddress.SystemDns, PublicAddress.Timeout, Until, Debug.LogWarning, Debug.Log))
                return;

            // A refused register returns 0, which keeps the loop from running.
            double interval = await Register();
            // The first heartbeat goes out at once.
            double due = Now;
            while (interval > 0.0 && state() != ServerState.Exiting)
            {
                await Until(due);
                // The next due time is worked out before the call is made.
                due = PoolAgent.NextBeatDue(due, interval, Now);
                // The body carries the lifecycle state, the current phase, whether a drain is
                // requested and whether the pool's required version differs from ours.
                JObject body = PoolWire.HeartbeatBody(PoolWire.StateOf(state(), phase, draining(), !version.Ok),
                    PoolAgent.Players(DedicatedMatch.View), phase, PoolAgent.HeldSecondsLeft(DedicatedMatch.View));
                ApiResult<PoolBeatData> beat = await Call<PoolBeatData>("heartbeat", body);
                PoolCallOutcome outcome = PoolAgent.Outcome(beat.Ok, beat.Status);
                if (outcome != PoolCallOutcome.Ok)
                {
                    Debug.LogWarning(ServerReport.PoolCallFailed("heartbeat", beat.Status));
                    if (outcome == PoolCallOutcome.Fatal)
                    {
                        Stop?.Invoke(PoolStop.Fatal);
                        return;
                    }
                    // A non-fatal failure waits for the next due time; there is no quicker retry.
                    continue;
                }

                Observe(beat.Data.requiredVersion);
                // An assignment is wanted only while idle and before one has been taken.
                bool wanted = state() == ServerState.Idle && !next.Task.IsCompleted;
                BeatDecision decision = PoolAgent.OnBeat(beat.Data, settings.allowedRulesets, DedicatedMatch.Inbox, Now, wanted, version.Ok);
                if (decision.error != null)
                    Debug.LogWarning(ServerReport.PoolAssignmentRefused(decision.error));
                if (decision.assignment != null)
                    next.TrySetResult(decision.assignment);
                if (decision.drain)
                {
                    PoolStop stop = PoolAgent.DrainStop(decision);
                    Stop?.Invoke(stop);
                    if (stop == PoolStop.Reregister)
                        interval = await Register();
                }
            }
        }

        /// <summary>The register call, retried on the capped doubling delay; the beat interval, or 0 when refused.</summary>
        private async Task<double> Register()
        {
            JObject body = PoolWire.RegisterBody(settings, BuildVersion.Current(), SceneListHash.OfRunningBuild(), PoolWire.MapsOf(GameModeDescription.modes));
            // The loop only ends on success or on a fatal outcome.
            for (int attempt = 0; ; attempt++)
            {
                ApiResult<PoolRegisterData> answer = await Call<PoolRegisterData>("", body);
                PoolCallOutcome outcome = PoolAgent.Outcome(answer.Ok, answer.Status);
                if (outcome == PoolCallOutcome.Ok)
                {
                    Debug.Log(ServerReport.PREFIX + "pool registered " + settings.serverId);
                    Observe(answer.Data.requiredVersion);
                    return PoolAgent.HeartbeatSeconds(answer.Data);
                }

                // Only the first failure and a fatal one are logged, so repeated retries do not
                // fill the log.
                if (attempt == 0 || outcome == PoolCallOutcome.Fatal)
                    Debug.LogWarning(ServerReport.PoolCallFailed("register", answer.Status));
                if (outcome == PoolCallOutcome.Fatal)
                {
                    Stop?.Invoke(PoolStop.Fatal);
                    return 0.0;
                }
                await Until(Now + PoolAgent.RetryDelay(attempt));
            }
        }

        private void Observe(string _required)
        {
            // Logs only when the match against the required version changes, not on every answer.
            VersionChange change = version.Observe(_required, GameVersion.Own);
            if (change == VersionChange.BecameWrong)
                Debug.LogWarning(ServerReport.PoolWrongVersion(_required, GameVersion.Own));
            else if (change == VersionChange.Recovered)
                Debug.Log(ServerReport.PoolVersionRecovered(_required, GameVersion.Own));
        }

        public void Ready(string _session)
        {
            Report("ready", new JObject { ["session"] = _session }, PoolReports.ONCE);
        }

        public void Phase(MatchPhase _phase)
        {
            phase = _phase;
            // A later phase supersedes one still waiting to be sent.
            int sent = ++phaseReports;
            Report("phase", new JObject { ["phase"] = PoolWire.PhaseName(_phase) }, PoolReports.PHASE, () => sent != phaseReports);
        }

        public void Conduct(string _session, string _userId, LeaveKind _kind)
        {
            Report("conduct", new JObject { ["session"] = _session, ["userId"] = _userId, ["kind"] = ServerReport.Name(_kind) }, PoolReports.CONDUCT);
        }

        public void Ended(string _session, DedicatedMatchEnd _end)
        {
            // With no phase set, later heartbeats report no phase.
            phase = null;
            Report("ended", new JObject { ["session"] = _session, ["end"] = ServerReport.Name(_end) }, PoolReports.ENDED);
        }

        public void Draining()
        {
            Report("draining", new JObject(), PoolReports.ONCE);
        }

        public Task ReportsSent()
        {
            return reports;
        }

        /// <summary>Reports go out one after another, in the order they were made.</summary>
        private void Report(string _route, JObject _body, PoolReportPolicy _policy, Func<bool> _superseded = null)
        {
            // The previous chain end is handed in, so this report is sent after it.
            reports = PoolReports.Send(_route, async () => await Call<JToken>(_route, _body), _policy, () => Now, Until, _superseded, reports);
        }

        /// <summary>One call on this server's pool entry; the server sends its credential only when pooled.</summary>
        private async Task<ApiResult<T>> Call<T>(string _route, JObject _body)
        {
            // An empty route names the server's entry itself, which is the register call. For
            // server id "a b" and route "heartbeat" the URL ends in /pool/servers/a%20b/heartbeat.
            ApiRequest request = new ApiRequest
            {
                Method = "POST",
                Url = settings.apiUrl + "/api/v1/pool/servers/" + Uri.EscapeDataString(settings.serverId) + (_route.Length > 0 ? "/" + _route : ""),
                Body = _body.ToString(Formatting.None),
            };
            request.Headers["Content-Type"] = "application/json";
            request.Headers["Accept"] = "application/json";
            if (!string.IsNullOrEmpty(credential))
                request.Headers["X-Server-Secret"] = credential;
            // A transport set on API is used; otherwise the Unity web request one is.
            ApiResponse response = await (API.Transport ?? UnityWebRequestTransport.Instance).Send(request);
            return ApiEnvelope.Parse<T>(response.Status, response.Body, response.TransportError);
        }
    }
}
