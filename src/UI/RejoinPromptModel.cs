using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;

namespace chronicle.UI
{
    /// <summary>
    /// What the prompt is showing, decoupled from the document so it can be driven —
    /// UI Toolkit does not run headless. Every wording that can reach the player
    /// lives here, behind a stable key each language can hold its own text against.
    /// </summary>
    public sealed class RejoinPromptModel
    {
        public const string ROOT = "general.matchmaking.rejoin.";

        public const string TITLE = "general.matchmaking.rejoin.title";
        public const string TEXT = "general.matchmaking.rejoin.text";
        public const string UNTIL_GONE = "general.matchmaking.rejoin.untilGone";
        public const string ACCEPT = "general.matchmaking.rejoin.accept";
        public const string DECLINE = "general.matchmaking.rejoin.decline";
        public const string TIME_LEFT = "general.matchmaking.rejoin.timeLeft";
        public const string LEAVER_WARNING = "general.matchmaking.rejoin.leaverWarning";
        public const string SEAT_HELD_TEXT = "general.matchmaking.rejoin.seatHeldText";
        public const string SEAT_HELD_HINT = "general.matchmaking.rejoin.seatHeldHint";
        public const string SEAT_HELD_AFTER = "general.matchmaking.rejoin.seatHeldAfter";
        public const string GONE_TITLE = "general.matchmaking.rejoin.goneTitle";
        public const string GONE_TEXT = "general.matchmaking.rejoin.goneText";
        public const string GONE_HINT = "general.matchmaking.rejoin.goneHint";

        public const string OK = "general.dialog.ok";

        /// <summary>
        /// Start length and start time are fixed at construction, so time left depends only on the
        /// injected clock.
        /// </summary>
        readonly double startSeconds;
        readonly double startedAt;

        readonly Func<double> clock;

        readonly IRejoinApi api;
        readonly Func<Assigned, Task<bool>> join;
        readonly Func<bool> joinPending;
        readonly Action<string> declined;

        /// <summary>
        /// Run once the host has accepted and the join is about to begin.
        /// A false here aborts into Closed.
        /// </summary>
        readonly Func<Task<bool>> beforeJoin;

        public RejoinStage Stage { get; private set; }
        public RejoinVariant Variant { get; }
        public MatchmakingActiveData.Held Held { get; }

        /// <summary>
        /// Clamped to between zero and the start length, so a clock that goes backwards cannot add
        /// time.
        /// </summary>
        public double SecondsLeft => Math.Max(0, Math.Min(startSeconds, startSeconds - (clock() - startedAt)));
        /// <summary>
        /// Rounded up so the display reads 0 only once no time at all is left; 2.1 seconds shows as
        /// 3.
        /// </summary>
        public string TimeText => SearchScreen.FormatClock(Math.Ceiling(SecondsLeft));

        public double Fraction => startSeconds > 0 ? SecondsLeft / startSeconds : 0;

        public bool OfferShown => Stage == RejoinStage.Offer || Stage == RejoinStage.Joining;
        public bool NoticeShown => Stage == RejoinStage.Gone || Stage == RejoinStage.JoinFailed;

        /// <summary>
        /// Held back until the answer is gone, so that closing the surface cannot
        /// outrun it and leave the host expecting a reply that never comes.
        /// </summary>
        public bool Declining { get; private set; }

        /// <summary>
        /// Another join in progress blocks accepting, as does an offer out of time.
        /// </summary>
        public bool CanAccept =>
            Stage == RejoinStage.Offer && SecondsLeft > 0 && !(joinPending?.Invoke() ?? false);

        /// <summary>
        /// Only a progression seat carries the leaver warning.
        /// </summary>
        public bool ShowsLeaverWarning =>
            MatchmakingLobby.RulesetOf(Held?.ruleset) == MatchRulesetType.Progression;

        /// <summary>
        /// The accept label takes its time when it is rendered — localising it once
        /// would leave the count frozen.
        /// </summary>
        public UiLine AcceptLine => new UiLine(ACCEPT,
            new Dictionary<string, string> { { "time", TimeText } });

        public string AcceptText => LabelManager.Translate(ACCEPT,
            new Dictionary<string, string> { { "time", TimeText } }, "Rejoin");

        public string TitleKey => !NoticeShown
            ? TITLE
            : Stage == RejoinStage.JoinFailed
                ? "general.matchmaking.joinFailedTitle"
                : GONE_TITLE;

        public string TextKey => Stage switch
        {
            RejoinStage.Gone => GONE_TEXT,
            RejoinStage.JoinFailed => "general.matchmaking.joinFailed",
            _ => Variant == RejoinVariant.SeatHeld ? SEAT_HELD_TEXT : TEXT,
        };

        public string HintKey => Stage switch
        {
            RejoinStage.Gone => GONE_HINT,
            RejoinStage.JoinFailed => "general.matchmaking.joinFailedHint",
            _ => Variant == RejoinVariant.SeatHeld ? SEAT_HELD_HINT : null,
        };

        /// <summary>The keys the surface resolves.</summary>
        public static IReadOnlyList<string> LabelKeys => new[]
        {
            TITLE, TEXT, UNTIL_GONE, ACCEPT, TIME_LEFT, DECLINE, LEAVER_WARNING,
            SEAT_HELD_TEXT, SEAT_HELD_HINT, SEAT_HELD_AFTER,
            GONE_TITLE, GONE_TEXT, GONE_HINT, OK,
            "general.matchmaking.joinFailed", "general.matchmaking.joinFailedTitle",
            "general.matchmaking.joinFailedHint",
        };

        public RejoinPromptModel(
            double _secondsLeft,
            Func<double> _clock,
            MatchmakingActiveData.Held _held = null,
            IRejoinApi _api = null,
            Func<Assigned, Task<bool>> _join = null,
            Func<bool> _joinPending = null,
            Action<string> _declined = null,
            RejoinVariant _variant = RejoinVariant.Entering,
            Func<Task<bool>> _beforeJoin = null)
        {
            clock = _clock ?? throw new ArgumentNullException(nameof(_clock));

            // NaN, infinite or negative lengths become 0, which opens straight at Gone with no
            // offer.
            startSeconds = double.IsNaN(_secondsLeft) || double.IsInfinity(_secondsLeft)
                ? 0
                : Math.Max(0, _secondsLeft);
            startedAt = clock();

            Held = _held;
            api = _api;
            join = _join;
            joinPending = _joinPending;
            declined = _declined;
            Variant = _variant;
            beforeJoin = _beforeJoin;

            Stage = startSeconds > 0 ? RejoinStage.Offer : RejoinStage.Gone;
        }

        public void Update()
        {
            if (Stage == RejoinStage.Offer && SecondsLeft <= 0)
                Stage = RejoinStage.Gone;
        }

        public async Task Accept()
        {
            Update();

            if (!CanAccept || api == null)
                return;

            // Joining is set before the await so a second accept, or a decline, is refused while
            // this one is in flight.
            Stage = RejoinStage.Joining;

            // A refused request comes back as a result, but transport and serialization
            // failures can still throw — either must leave the offer usable.
            ApiResult<Assigned> answer;

            try
            {
                answer = await api.Rejoin(true);
            }
            catch (Exception)
            {
                // A thrown call becomes a failed result with code 0, so it is handled like any
                // other failure.
                answer = ApiResult<Assigned>.Fail(0, "Rejoin threw");
            }

            // Superseded — hiding the offer and showing it again starts a new one,
            // and what this call finishes with belongs to neither.
            if (Stage != RejoinStage.Joining)
                return;

            if (!answer.Ok)
            {
                if (answer.Code == "MATCHMAKING_NO_SEAT")
                {
                    // No seat is left: the player is told it is gone rather than that the join
                    // failed.
                    Stage = RejoinStage.Gone;

                    return;
                }

                if (MatchmakingClient.IsTransient(answer))
                {
                    // A transient failure returns to the offer; Update at once makes it Gone if
                    // the time ran out meanwhile.
                    Stage = RejoinStage.Offer;

                    Update();

                    return;
                }

                Stage = RejoinStage.JoinFailed;

                return;
            }

            var seat = answer.Data;

            // A seat without a ticket or a known ruleset cannot be joined, nor can one with
            // nothing to join it.
            if (seat == null || string.IsNullOrEmpty(seat.ticket)
                || MatchmakingLobby.RulesetOf(seat.ruleset) == null || join == null)
            {
                Stage = RejoinStage.JoinFailed;

                return;
            }

            // The search surface has to give way exactly when a seat comes back,
            // whether or not the join behind it then carries on.
            if (beforeJoin != null)
            {
                bool proceed;

                try
                {
                    proceed = await beforeJoin();
                }
                catch (Exception)
                {
                    // A failed teardown does not stop the join.
                    proceed = true;
                }

                if (!proceed)
                {
                    // The lobby refused to give way — nothing has been joined, so the
                    // seat is still the host's to take back.
                    Stage = RejoinStage.Closed;

                    return;
                }
            }

            bool joined;

            try
            {
                joined = await join(seat);
            }
            catch (Exception)
            {
                joined = false;
            }

            // A join that threw counts as a failed join and shows the join-failed notice.
            Stage = joined ? RejoinStage.Joined : RejoinStage.JoinFailed;
        }

        /// <summary>
        /// Declining is the player's answer the moment it is given — it has to hold
        /// up even when the request cannot be delivered, so the seat is remembered
        /// through <see cref="declined" /> before the request goes out.
        /// </summary>
        public async Task Decline()
        {
            Update();

            if (Stage != RejoinStage.Offer)
                return;

            // Set before any await, so the stage is already Declined when the view renders and the
            // decline cannot be sent twice.
            Stage = RejoinStage.Declined;

            if (!string.IsNullOrEmpty(Held?.sessionName))
                declined?.Invoke(Held.sessionName);

            if (api == null)
                return;

            // Set only when a request actually goes out; with no api the prompt closes at the next
            // render.
            Declining = true;

            try
            {
                // Any error is swallowed — the decline has no answer of its own
                // to hold up.
                await api.Rejoin(false);
            }
            catch (Exception)
            {
            }
            finally
            {
                Declining = false;
            }
        }

        public void Dismiss()
        {
            // Only a notice can be dismissed; during an offer this does nothing.
            if (NoticeShown)
                Stage = RejoinStage.Closed;
        }
    }
}
