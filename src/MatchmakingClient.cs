using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// The client half of matchmaking: one poll loop against the matchmaking REST surface, idle until a
    /// caller starts it. Everything here is plain C# on purpose. Nothing needs a scene, a prefab, or a
    /// frame, so the checkable surface can be tested headless.
    /// </summary>
    public sealed class MatchmakingClient
    {
        // ===============================================================================================
        // Constants. A screen has to be able to branch on the machine, not just display it.
        // ===============================================================================================

        /// <summary>An assigned seat arrived without a ticket, or the request was already joined.</summary>
        public const string TICKET_LOST = "MATCHMAKING_TICKET_LOST";

        /// <summary>The seat came back and the join did not succeed, or did not finish in time.</summary>
        public const string JOIN_FAILED = "MATCHMAKING_JOIN_FAILED";

        /// <summary>
        /// A poll reporting "expired"; a poll reporting "failed", and the fallback when a refusal
        /// names no code.
        /// </summary>
        public const string EXPIRED = "MATCHMAKING_EXPIRED";
        public const string FAILED = "MATCHMAKING_FAILED";

        /// <summary>Nominal cadence; the failure backoff starts from it.</summary>
        public const double POLL_SECONDS = 1.5;

        /// <summary>Ceiling the failure backoff cannot exceed: repeated errors slow us down.</summary>
        public const double MAX_BACKOFF_SECONDS = 4.5;

        /// <summary>
        /// Time we wait for a join to resolve after handing it a seat, so the screen can never sit
        /// Joining forever.
        /// </summary>
        public const double JOIN_TIMEOUT_SECONDS = 30f;

        /// <summary>
        /// The queue service's REST surface; every call's result is read as an envelope rather than
        /// thrown.
        /// </summary>
        readonly IMatchmakingApi api;
        /// <summary>
        /// Performs the game's join for a seat and reports success; an exception counts as false.
        /// </summary>
        readonly Func<Assigned, Task<bool>> join;
        /// <summary>
        /// Seconds on any monotonic scale; every deadline and elapsed time here is measured against
        /// it.
        /// </summary>
        readonly Func<double> clock;

        /// <summary>
        /// NaN means never started, which SearchSeconds reads as zero.
        /// </summary>
        double startedAt = double.NaN;
        /// <summary>
        /// Set once the machine settles, so SearchSeconds freezes rather than keeps counting on a
        /// finished screen.
        /// </summary>
        double? endedAt;
        /// <summary>
        /// Clock time before which Tick will not poll; zero means due at once.
        /// </summary>
        double nextPollAt;
        /// <summary>
        /// Consecutive failed turns, the exponent of the backoff; reset by any usable answer.
        /// </summary>
        int errors;
        /// <summary>
        /// The create or poll currently awaited, so Tick starts no second one and Cancel can wait
        /// for it.
        /// </summary>
        Task inflight;

        /// <summary>Set once Cancel has started, so the wait for the in-flight poll can never hit cancel twice.</summary>
        bool cancelling;

        /// <summary>When Joining began, for the join timeout above.</summary>
        double joinStartedAt;

        /// <summary>
        /// Join attempts with a call outstanding, whether ours or one handed over through
        /// <see cref="HoldJoin"/>. <see cref="JoinPending"/> counts them all.
        /// </summary>
        int joinsPending;

        /// <summary>
        /// An assigned seat that arrived while a cancel was under way; joined if the cancel is refused.
        /// </summary>
        Assigned held;

        /// <summary>
        /// The next poll result is taken up as the resumed request's own account (elapsed time, queue).
        /// Cleared as soon as it lands.
        /// </summary>
        bool resumed;

        // ===============================================================================================
        // Observable state. The screen binds to these, so the meaning lives here and nowhere else.
        // ===============================================================================================

        public MatchmakingState State { get; private set; }

        /// <summary>People who have joined this request; what the counter shows.</summary>
        public int Found { get; private set; }

        /// <summary>People the match wants; for "Searching 3 / 10".</summary>
        public int Needed { get; private set; }

        /// <summary>Estimated wait in seconds, null when the server has no basis to guess.</summary>
        public double? WaitSeconds { get; private set; }

        /// <summary>Seconds spent queued. Zero before the search has started.</summary>
        public double SearchSeconds => double.IsNaN(startedAt) ? 0 : (endedAt ?? clock()) - startedAt;

        /// <summary>The machine's failure code; null otherwise.</summary>
        public string FailureCode { get; private set; }

        /// <summary>
        /// The API's refusal said the session is gone, read through <see cref="ApiEnvelope.EndsSession"/>
        /// rather than guessed from the HTTP status.
        /// </summary>
        public bool SessionLost { get; private set; }

        /// <summary>The last queue asked for, kept so a retry can put it back.</summary>
        public QueueChoice Last { get; private set; }

        /// <summary>The request id, once the API has answered one; null while still creating it.</summary>
        public string RequestId { get; private set; }

        /// <summary>The seat handed over, once assigned.</summary>
        public Assigned Assignment { get; private set; }

        /// <summary>True while the search is still under way.</summary>
        public bool IsSearching => State is MatchmakingState.Queued or MatchmakingState.Assigned or MatchmakingState.Joining;

        /// <summary>True while a join is outstanding.</summary>
        public bool JoinPending => joinsPending > 0;

        /// <summary>
        /// All three are required; a null throws here rather than on the first tick.
        /// </summary>
        public MatchmakingClient(IMatchmakingApi _api, Func<Assigned, Task<bool>> _join, Func<double> _clock)
        {
            api = _api ?? throw new ArgumentNullException(nameof(_api));
            join = _join ?? throw new ArgumentNullException(nameof(_join));
            clock = _clock ?? throw new ArgumentNullException(nameof(_clock));
        }

        /// <summary>
        /// Begin queueing. Ignored while a request is in flight, so a double click cannot create two
        /// tickets. Returns once the request is open, not once matched.
        /// </summary>
        public async Task Start(QueueChoice _choice)
        {
            // Also refused during a cancel, whose state is still Queued until the API answers.
            if (IsSearching || cancelling) return;

            // Begin wipes the previous run's id, seat and failure before anything is sent.
            Begin(_choice);
            await Run(CreateOnce());
        }

        /// <summary>
        /// Resume an open request instead of opening a new one.
        /// </summary>
        public void Resume(string _requestId, QueueChoice _last)
        {
            // An empty id would leave the machine queued with nothing to poll, so it is ignored.
            if (IsSearching || cancelling || string.IsNullOrEmpty(_requestId)) return;

            // Begin clears resumed, so the flag must be set after it.
            Begin(_last);
            resumed = true;

            // Put the request behind polling at once: whatever arrives is the queue's answer about this id.
            Adopt(_requestId);
        }

        /// <summary>One poll loop turn. Call every frame; it acts only when a poll is due.</summary>
        public async Task Tick()
        {
            // Backstop for a join that never resolves.
            if (State == MatchmakingState.Joining && clock() - joinStartedAt >= JOIN_TIMEOUT_SECONDS)
            {
                // The join may still complete later; JoinWith then finds the state no longer
                // Joining and changes nothing.
                End(MatchmakingState.Failed, JOIN_FAILED);
                return;
            }

            // Only Queued polls; Assigned and Joining are driven by JoinWith, and a cancel owns
            // the request until it settles.
            if (State != MatchmakingState.Queued || cancelling || inflight is not null) return;
            if (clock() < nextPollAt) return;

            // A null id means the create failed transiently and is retried; otherwise the open
            // request is polled.
            await Run(RequestId is null ? CreateOnce() : PollOnce());
        }

        /// <summary>
        /// Cancel, and clean up the server-side request. Only acts while queued.
        ///
        /// Waits for a poll already in flight first, so an assignment it is about to report is seen
        /// before the cancel is sent. A refused cancel joins the seat that arrived in the meantime.
        /// </summary>
        public async Task Cancel()
        {
            // A second call while the first is still waiting returns at once.
            if (State != MatchmakingState.Queued || cancelling) return;

            // Set before awaiting so a poll landing an assignment holds the seat instead of
            // joining it.
            cancelling = true;

            try
            {
                // A failure of the in-flight turn is already backed off by Run; only its outcome
                // on State matters here.
                if (inflight is not null)
                {
                    try { await inflight; }
                    catch (Exception) { }
                }

                // The poll may have ended the search or started a join; sending a cancel now would
                // contradict it.
                if (State != MatchmakingState.Queued) return;   // The poll landed on an assignment or a verdict.

                // No request was opened yet, so there is nothing server-side to cancel.
                if (RequestId is null)
                {
                    End(MatchmakingState.Cancelled);
                    return;
                }

                ApiResult<JToken> result;

                try { result = await api.Cancel(RequestId); }
                catch (Exception)
                {
                    // Folded into the same outcomes as a transport error.
                    result = ApiResult<JToken>.Fail(0, "Cancel threw");
                }

                // An unreachable API ends the search locally too, so the player is never stuck in
                // a cancel they asked for.
                if (result.Ok || result.Code == "MATCHMAKING_NOT_FOUND" || IsTransient(result))
                {
                    // Cancelled, already gone, or unreachable: the search ends here.
                    held = null;
                    End(MatchmakingState.Cancelled);
                    return;
                }

                // The API refused the cancel: the request is no longer cancellable, so carry on with it.
                Assigned seat = held;
                // Cleared before joining so a later cancel cannot find a stale seat.
                held = null;
                // The refused request is still queued; poll it again at once.
                nextPollAt = 0;

                // With no held seat, the machine stays Queued and polling resumes on the next
                // Tick.
                if (seat is not null)
                {
                    // A seat arrived while the cancel was out; join it.
                    cancelling = false;
                    // Cleared first so JoinWith runs as an ordinary join, not as one under a
                    // cancel.
                    await JoinWith(seat);
                }
            }
            finally
            {
                // Always released, even after a throwing join, so Start, Tick and Cancel are never
                // blocked for good.
                cancelling = false;
            }
        }

        /// <summary>
        /// Any exception from a turn is treated as a transient failure and slows the next poll.
        /// </summary>
        async Task Run(Task _op)
        {
            // Only cleared if still the same task, so a newer turn's marker is never wiped by an
            // older one finishing.
            inflight = _op;

            try { await _op; }
            catch (Exception) { Backoff(); }
            finally { if (inflight == _op) inflight = null; }
        }

        // ===============================================================================================
        // One turn each.
        // ===============================================================================================

        async Task CreateOnce()
        {
            // Last is sent as-is; after a resume it may hold the queue learned from the server.
            ApiResult<MatchmakingCreatedData> result = await api.Create(Last);
            // A cancel or a new Begin may have ended this run while the call was out; its answer
            // no longer applies.
            if (State != MatchmakingState.Queued) return;                 // Aborted while the request was out.

            // A success without an id is not adopted and falls through to the failure handling.
            if (result.Ok && !string.IsNullOrEmpty(result.Data?.requestId))
            {
                Adopt(result.Data!.requestId);
                return;
            }

            // No request id is set, so the next Tick sends Create again after the backoff.
            if (IsTransient(result))
            {
                Backoff();
                return;
            }

            // Any other code, or a REQUEST_OPEN whose active read gave no id and was not
            // transient, ends as Failed below.
            if (result.Code == "MATCHMAKING_REQUEST_OPEN")
            {
                // A request already exists for this player: adopt it rather than fail, so a retry after a
                // lost response resumes instead of erroring.
                ApiResult<MatchmakingActiveData> active = await api.Active();
                // Rechecked after the second await for the same reason as after Create.
                if (State != MatchmakingState.Queued) return;

                string id = active.Ok ? active.Data?.request?.requestId : null;
                if (!string.IsNullOrEmpty(id))
                {
                    Adopt(id);
                    return;
                }

                if (IsTransient(active))
                {
                    Backoff();
                    return;
                }
            }

            // The API's own code is kept so MatchmakingLabels can word it; SessionLost is read
            // from the envelope.
            End(MatchmakingState.Failed, result.Code ?? FAILED, ApiEnvelope.EndsSession(result));
        }

        async Task PollOnce()
        {
            // Only reached from Tick with RequestId set.
            ApiResult<MatchmakingStatusData> result = await api.Get(RequestId!);
            // A cancel that ended the search while this poll was out wins; its result is dropped.
            if (State != MatchmakingState.Queued) return;

            // Not-found and other definite refusals end the search; only transient ones keep
            // polling.
            if (!result.Ok)
            {
                if (IsTransient(result))
                {
                    Backoff();
                }
                else
                {
                    // The request is gone or no longer ours.
                    End(MatchmakingState.Failed, result.Code ?? FAILED, ApiEnvelope.EndsSession(result));
                }

                return;
            }

            // From here the answer is usable, so errors and the cadence reset below.
            MatchmakingStatusData data = result.Data;

            // A success envelope whose body has no status, or one this build was not written against:
            // show nothing rather than a wrong count.
            if (data is null || !IsKnown(data.status))
            {
                // Treated like a failure for pacing, but nothing shown changes and the search
                // continues.
                Backoff();
                return;
            }

            // Zero makes the next poll due at once, so polling runs at frame rate while queued
            // answers come back.
            errors = 0;
            nextPollAt = 0;

            // The first poll after Resume settles what the request is, before it's displayed.
            if (resumed) TakeUpResumed(data);

            // Counts arrive as doubles; Count clamps non-finite or negative ones to zero.
            Found = Count(data.found);
            Needed = Count(data.needed);
            // Infinity or NaN become null, the same as the server having no estimate.
            WaitSeconds = data.waitSeconds is { } wait && IsFinite(wait) ? wait : null;

            switch (data.status)
            {
                case "queued":
                    // Still waiting: keep polling.
                    return;

                // A seat is only usable with a ticket; without one the search ends.
                case "assigned":
                    if (data.assignment is null || string.IsNullOrEmpty(data.assignment.ticket))
                    {
                        End(MatchmakingState.Failed, TICKET_LOST, false);
                        return;
                    }

                    // A cancel is under way: keep the seat for it to decide on.
                    if (cancelling)
                    {
                        // State stays Queued; Cancel joins this seat if the API refuses the
                        // cancel, and drops it otherwise.
                        held = data.assignment;
                        return;
                    }

                    // The poll turn, and so inflight, stays open until the join settles.
                    await JoinWith(data.assignment);
                    break;

                case "cancelled":
                    End(MatchmakingState.Cancelled);
                    break;

                case "expired":
                    End(MatchmakingState.Failed, EXPIRED);
                    break;

                case "failed":
                    End(MatchmakingState.Failed, FAILED);
                    break;

                // The request was joined elsewhere, so this client has no seat left to use.
                case "joined":
                    // Joined by something other than this client: the seat is gone.
                    End(MatchmakingState.Failed, TICKET_LOST, false);
                    break;
            }
        }

        /// <summary>
        /// Seat received: hand it to the join and settle the machine on its outcome.
        /// </summary>
        async Task JoinWith(Assigned _seat)
        {
            // Assignment identifies which join may settle the machine; a newer seat replaces it.
            Assignment = _seat;
            State = MatchmakingState.Joining;
            // Starts the JOIN_TIMEOUT_SECONDS window checked in Tick.
            joinStartedAt = clock();
            // Counted down in finally, so an exception from the join still releases the count.
            joinsPending++;

            bool joined;

            try { joined = await join(_seat); }
            catch (Exception) { joined = false; }
            finally { joinsPending--; }

            // Only the join the machine is still waiting on may resolve it; a late outcome for an older
            // seat, or one after the timeout, changes nothing.
            if (State != MatchmakingState.Joining || !ReferenceEquals(Assignment, _seat)) return;

            // A thrown join was folded into false above and fails the same way.
            if (joined) End(MatchmakingState.Joined);
            else End(MatchmakingState.Failed, JOIN_FAILED);
        }

        /// <summary>
        /// Count an outside join attempt as pending until the given task completes.
        /// </summary>
        public void HoldJoin(Task _until)
        {
            // A finished or null task would never decrement, so it is not counted.
            if (_until is null || _until.IsCompleted) return;

            joinsPending++;
            // Not awaited: the count is released on its own when the task ends, however it ends.
            ReleaseAfter(_until);
        }

        /// <summary>
        /// Any exception is swallowed; only the completion matters.
        /// </summary>
        async Task ReleaseAfter(Task _until)
        {
            try { await _until; }
            catch (Exception) { }
            finally { joinsPending--; }
        }

        // ===============================================================================================
        // Transitions.
        // ===============================================================================================

        void Begin(QueueChoice _choice)
        {
            // Last is kept across runs so a retry can repeat the same queue.
            Last = _choice;
            State = MatchmakingState.Queued;
            FailureCode = null;
            SessionLost = false;
            RequestId = null;
            Assignment = null;
            held = null;
            Found = 0;
            Needed = 0;
            WaitSeconds = null;
            errors = 0;
            nextPollAt = 0;
            // A resumed request may move this back to the server's queued time on its first poll.
            startedAt = clock();
            endedAt = null;
            // Resume sets it again after this call.
            resumed = false;
        }

        /// <summary>
        /// Take up the server's account of a resumed request: how long it has been queued and, when
        /// nothing was kept, which queue it is in.
        /// </summary>
        void TakeUpResumed(MatchmakingStatusData _data)
        {
            // Cleared first so a later poll cannot reapply the server's elapsed time.
            resumed = false;

            // E.g. 42 s queued on the server at clock 100 gives startedAt 58, so the counter
            // continues from 42.
            if (IsFinite(_data.queuedSeconds) && _data.queuedSeconds > 0) startedAt = clock() - _data.queuedSeconds;

            // Only while nothing was kept, so a retry has a ruleset to send.
            if (string.IsNullOrEmpty(Last.ruleset) && !string.IsNullOrEmpty(_data.ruleset) && !string.IsNullOrEmpty(_data.mode))
            {
                // Region may be null, which sends no region on a retry.
                Last = new QueueChoice(_data.ruleset, _data.mode, _data.region);
            }
        }

        /// <summary>
        /// The id is now the request polled, and any earlier failure count no longer applies.
        /// </summary>
        void Adopt(string _requestId)
        {
            RequestId = _requestId;
            errors = 0;
            nextPollAt = 0;       // Poll again at once rather than waiting out the cadence.
        }

        /// <summary>
        /// Any code not passed leaves FailureCode null, and SessionLost defaults to false.
        /// </summary>
        void End(MatchmakingState _state, string _code = null, bool _sessionLost = false)
        {
            // Leaves RequestId and Assignment as they were, so a screen can still show them.
            State = _state;
            FailureCode = _code;
            SessionLost = _sessionLost;
            endedAt = clock();
        }

        /// <summary>
        /// Errors 1, 2, 3 give 3 s, then 4.5 s capped, and 4.5 s from then on; the first retry is
        /// already twice POLL_SECONDS.
        /// </summary>
        void Backoff()
        {
            errors++;
            nextPollAt = clock() + Math.Min(MAX_BACKOFF_SECONDS, POLL_SECONDS * Math.Pow(2, errors));
        }

        // ===============================================================================================
        // Classification. Transport with no HTTP status is offline, name lookup, timeout, or shutdown.
        // ===============================================================================================

        /// <summary>
        /// A failure that should reach the API again rather than stop the loop: offline or timed out, an
        /// error with no decoded envelope, throttling, or an internal error.
        /// </summary>
        public static bool IsTransient<T>(ApiResult<T> _result) =>
            !IsAnswer(_result) || _result.Code == "RATE_LIMITED" || _result.Code == "INTERNAL";

        /// <summary>
        /// Status 0 is a transport failure with no HTTP response, so it is never an answer.
        /// </summary>
        static bool IsAnswer<T>(ApiResult<T> _result) =>
            // A status below 500 is the API speaking; a 5xx counts only when it named a code.
            _result.Status != 0 && (_result.Code is not null || _result.Status < 500);

        /// <summary>A status this build was written against, rather than one it cannot safely show.</summary>
        static bool IsKnown(string _status) =>
            _status is "queued" or "assigned" or "joined"
                or "cancelled" or "expired" or "failed";

        /// <summary>
        /// Rounds to nearest; e.g. 2.6 shows as 3, and anything at or above int.MaxValue is capped
        /// so the cast cannot overflow.
        /// </summary>
        static int Count(double _value)
        {
            if (!IsFinite(_value) || _value <= 0) return 0;
            return _value >= int.MaxValue ? int.MaxValue : (int)Math.Round(_value);
        }

        static bool IsFinite(double _value) => !double.IsNaN(_value) && !double.IsInfinity(_value);
    }
}
