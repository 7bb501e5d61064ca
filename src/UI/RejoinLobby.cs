using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle.UI {
    /// <summary>
    /// What the lobby should do once the player's active matchmaking data has
    /// been read: nothing, put the rejoin window up, or resume the queued
    /// search. A hold outranks a queued request.
    /// </summary>
    public readonly struct RejoinDecision {
        public readonly Kind kind;

        /// <summary>Set for Prompt.</summary>
        public readonly MatchmakingActiveData.Held held;

        /// <summary>
        /// The queued request, set for Resume and also for Prompt when one
        /// exists, null otherwise.
        /// </summary>
        public readonly string requestId;

        /// <summary>The queue's identity for a queued request.</summary>
        public readonly QueueChoice? choice;

        /// <summary>
        /// An assigned request this client is not holding, to be withdrawn, or
        /// null.
        /// </summary>
        public readonly string strayRequestId;

        public RejoinDecision(Kind _kind, MatchmakingActiveData.Held _held = null, string _requestId = null, QueueChoice? _choice = null, string _strayRequestId = null) {
            kind = _kind;
            held = _held;
            requestId = _requestId;
            choice = _choice;
            strayRequestId = _strayRequestId;
        }

        public enum Kind {
            None,
            /// <summary>A hold with seconds left: put the rejoin window up.</summary>
            Prompt,
            /// <summary>A queued request this client is not searching on: continue it.</summary>
            Resume,
        }
    }

    /// <summary>
    /// The rejoin decision and its network half. Decide is the whole of what
    /// the lobby acts on; TakeRecheck is the bounded catch-up after a drop.
    /// </summary>
    public static class RejoinLobby {
        /// <summary>
        /// How long after a noted drop a re-check is still owed.
        /// </summary>
        public const double DROP_WINDOW_SECONDS = 60d;

        /// <summary>How long the connection gets before the data is read once more.</summary>
        public const double RECHECK_SECONDS = 10d;

        /// <summary>
        /// The moment play was last noted as dropped. Cleared by TakeRecheck and
        /// ResetStatics.
        /// </summary>
        private static double? droppedAt;

        /// <summary>What to do given a read, possibly nothing. Pure.</summary>
        public static RejoinDecision Decide(MatchmakingActiveData _active, MatchmakingClient _client) {
            if (_active == null) return default;
            MatchmakingActiveData.Request _req = _active.request;
            bool _queued = _req != null && !string.IsNullOrEmpty(_req.requestId);
            // Only a request with status "queued" is offered for resuming; other statuses leave
            // _request null.
            string _request = _queued && _req.status == "queued" ? _req.requestId : null;
            QueueChoice? _choice = _request == null ? (QueueChoice?)null : ChoiceOf(_req);

            MatchmakingActiveData.Held _held = _active.held;
            // A hold wins only while it has finite time left, names a session, and the player has
            // not declined that session during this load.
            if (_held != null && IsLive(_held.secondsLeft) && !string.IsNullOrEmpty(_held.sessionName) && !declined.Contains(_held.sessionName)) {
                // An assigned request this client is not holding is a stray.
                string _stray = _queued && _req.status == "assigned" && !Holds(_client, _req.requestId)
                    ? _req.requestId
                    : null;
                return new RejoinDecision(RejoinDecision.Kind.Prompt, _held, _request, _choice, _stray);
            }
            if (_request != null) {
                // A queued request nobody here is searching on: the lobby must
                // start it again.
                if (_client == null || !_client.IsSearching) return new RejoinDecision(RejoinDecision.Kind.Resume, null, _request, _choice);
            }
            return default;
        }

        /// <summary>Read the player's active data, then decide. A failed or absent API read decides nothing.</summary>
        public static async Task<RejoinDecision> Check(IMatchmakingApi _api, MatchmakingClient _client) {
            if (_api == null) return default;
            ApiResult<MatchmakingActiveData> _read;
            try {
                // A thrown read is logged and yields the None decision, the same as a failed or
                // empty result.
                _read = await _api.Active();
            } catch (Exception _e) {
                Debug.LogWarning("RejoinLobby: GET /matchmaking/active threw - " + _e.GetBaseException().Message);
                return default;
            }
            return Decide(_read != null && _read.Ok ? _read.Data : null, _client);
        }

        /// <summary>
        /// True when a failed join was refused because a seat is held.
        /// </summary>
        public static bool RefusedForHeldSeat(MatchmakingState _state, string _code) {
            return _state == MatchmakingState.Failed && _code == "MATCHMAKING_SEAT_HELD";
        }

        /// <summary>The queue a request was opened for, or null if the row does not name one.</summary>
        public static QueueChoice? ChoiceOf(MatchmakingActiveData.Request _request) {
            if (_request == null || MatchmakingLobby.RulesetOf(_request.ruleset) == null || string.IsNullOrEmpty(_request.mode)) return null;
            return new QueueChoice(_request.ruleset, _request.mode, string.IsNullOrEmpty(_request.region) ? null : _request.region);
        }

        /// <summary>
        /// Withdraw a request this device no longer wants: cancel the live search
        /// when it is the one running, otherwise DELETE the named request. True
        /// when nothing of it remains.
        /// </summary>
        public static async Task<bool> Withdraw(MatchmakingClient _client, string _requestId, Func<string, Task> _delete) {
            if (string.IsNullOrEmpty(_requestId)) return true;
            if (Holds(_client, _requestId)) {
                // Only a Queued search is cancelled; the result is true only when the client is
                // neither searching nor has a join pending afterwards.
                if (_client.State == MatchmakingState.Queued) await _client.Cancel();
                return !_client.IsSearching && !_client.JoinPending;
            }
            // With no delete function supplied, the request is cancelled through the API; a failed
            // answer is only logged, so this still returns true.
            await (_delete ?? DeleteRequest)(_requestId);
            return true;
        }

        /// <summary>The wire call behind the withdrawal: a cancel of the named request.</summary>
        public static async Task DeleteRequest(string _requestId) {
            ApiResult<JToken> _result = await API.CancelMatchmaking(_requestId);
            if (!_result.Ok) Debug.LogWarning($"RejoinLobby: withdrawing request {_requestId} answered {_result.Status} {_result.Code}");
        }

        /// <summary>Record that play dropped at this moment.</summary>
        public static void NoteDropped(double _now) {
            droppedAt = _now;
        }

        /// <summary>True once when Decide said none and the drop was noted inside the window - the one re-check owed.</summary>
        public static bool TakeRecheck(RejoinDecision _first, double _now) {
            // A re-check is owed only after a None decision; any other decision leaves the noted
            // drop in place for a later call.
            if (_first.kind != RejoinDecision.Kind.None || droppedAt == null) return false;
            bool _inWindow = _now - droppedAt.Value <= DROP_WINDOW_SECONDS;
            // The drop is cleared whether or not it was inside the window, so at most one re-check
            // follows each noted drop.
            droppedAt = null;
            return _inWindow;
        }

        public static void MarkDeclined(string _session) {
            if (!string.IsNullOrEmpty(_session)) declined.Add(_session);
        }

        /// <summary>The view model for a decision.</summary>
        public static RejoinPromptModel ModelFor(RejoinDecision _decision, RejoinVariant _variant, Func<Task<bool>> _beforeJoin = null) {
            return new RejoinPromptModel(
                _decision.held?.secondsLeft ?? 0d,
                () => Time.realtimeSinceStartupAsDouble,
                _decision.held,
                new ApiRejoinApi(),
                MatchmakingLobby.JoinFor(NetworkManager.JoinAssigned, null, null, JoinRecovery.ForRejoin()),
                () => MatchmakingLobby.ClientIfAny?.JoinPending ?? false,
                MarkDeclined,
                _variant,
                _beforeJoin);
        }

        /// <summary>Discard the per-load state.</summary>
        public static void ResetForTests() => ResetStatics();

        /// <summary>Whether this client owns the named request and is searching or joining on it.</summary>
        private static bool Holds(MatchmakingClient _client, string _requestId) =>
            _client != null && _client.RequestId == _requestId && (_client.IsSearching || _client.JoinPending);

        /// <summary>Strictly positive and finite.</summary>
        private static bool IsLive(double _seconds) => !double.IsNaN(_seconds) && !double.IsInfinity(_seconds) && _seconds > 0d;

        /// <summary>
        /// Statics are cleared at subsystem registration so declined sessions and a noted drop do
        /// not carry over between play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            declined.Clear();
            droppedAt = null;
        }

        /// <summary>
        /// Sessions the player declined, this load.
        /// </summary>
        private static readonly HashSet<string> declined = new();
    }
}
