/*
 * Shows a RejoinPromptModel as either a countdown offer or a notice dialog, redrawn from the
 * model's current stage. Show stores the model and schedules Render every 250 ms, and each Render
 * first calls Model.Update so an expired offer turns into Gone. Accept and Decline clicks pass to
 * the model and render again once its task finishes, but only if that model is still the one
 * shown. Hide stops the timers, closes the notice and raises onClosed with the stage that ended
 * the prompt. shownStage and noticeFor record what was last drawn, so focus and the notice fire
 * once per stage change rather than on every tick.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class RejoinPrompt : VisualElement
    {
        public const string ELEMENT = "RejoinPrompt";

        /// <summary>
        /// The repeating Render is what moves the countdown text, the track width and the expiry to
        /// Gone forward without any input.
        /// </summary>
        const long PUMP_MS = 250;
        /// <summary>
        /// Focus is retried every 16 ms for up to 10 tries, so a target that never takes focus is
        /// given up after about 160 ms.
        /// </summary>
        const long FOCUS_RETRY_MS = 16;
        const int FOCUS_TRIES = 10;

        readonly WindowTitle title;
        readonly Label meta;
        readonly Label text;
        readonly Label hint;
        readonly VisualElement heldRow;
        readonly UnityEngine.UIElements.Label count;
        readonly VisualElement track;
        readonly VisualElement trackFill;
        readonly Label after;
        readonly VisualElement glass;
        readonly VisualElement center;
        readonly ConfirmDialog notice;
        readonly Button accept;
        readonly Button decline;
        readonly Button ok;
        readonly Label leaver;

        IVisualElementScheduledItem pump;
        IVisualElementScheduledItem focusing;
        /// <summary>
        /// shownStage is cleared to null to force the next offer render to move focus. noticeFor
        /// holds the stage the notice was raised for and is null while the offer is showing.
        /// </summary>
        RejoinStage? shownStage;
        RejoinStage? noticeFor;

        public bool IsOpen { get; private set; }
        public RejoinPromptModel Model { get; private set; }

        public Button AcceptButton => accept;
        public Button DeclineButton => decline;
        public Button OkButton => ok;
        public VisualElement LeaverLine => leaver;
        public ConfirmDialog Notice => notice;

        /// <summary>What the prompt lands focus on once a dialog is not in the way.</summary>
        public VisualElement DefaultFocus => (Model is { NoticeShown: true } ? ok : accept).Q<Button>();

        /// <summary>
        /// Raised from Hide with Joined, Closed or Declined, and only if the prompt was open at
        /// that point.
        /// </summary>
        public event Action<RejoinStage> onClosed;

        public RejoinPrompt()
        {
            // The UXML is cloned into this element, so the named lookups below find their children
            // inside it.
            Resources.Load<VisualTreeAsset>(
                    "2D/UI/Components/Extended/Matchmaking/RejoinPrompt/RejoinPrompt")
                .CloneTree(this);

            AddToClassList("rejoinPrompt");

            title = this.Q<WindowTitle>("RejoinTitle");
            meta = this.Q<Label>("RejoinMeta");
            text = this.Q<Label>("RejoinText");
            hint = this.Q<Label>("RejoinHint");
            heldRow = this.Q<VisualElement>("RejoinHeldRow");
            count = this.Q<UnityEngine.UIElements.Label>("RejoinCount");
            track = this.Q<VisualElement>("RejoinTrack");
            trackFill = this.Q<VisualElement>("RejoinTrackFill");
            after = this.Q<Label>("RejoinAfter");
            glass = this.Q<VisualElement>("RejoinGlass");
            center = this.Q<VisualElement>("RejoinCenter");
            notice = this.Q<ConfirmDialog>("RejoinNotice");
            accept = this.Q<Button>("RejoinAccept");
            decline = this.Q<Button>("RejoinDecline");
            // The notice's own button serves as the prompt's OK.
            ok = notice.ConfirmButton;
            leaver = this.Q<Label>("RejoinLeaver");

            // The clicked event is synchronous, so each task is handed to TaskObserver rather than
            // awaited here.
            accept.clicked += () => TaskObserver.Observe(Accept(), "RejoinAccept");
            decline.clicked += () => TaskObserver.Observe(Decline(), "RejoinDecline");

            RegisterCallback<NavigationCancelEvent>(OnNavigationCancel);
            RegisterCallback<FocusOutEvent>(OnFocusOut);
            // Detaching cancels the pump and any focus retry, so neither keeps running for a
            // prompt that is no longer in a panel.
            RegisterCallback<DetachFromPanelEvent>(_ => StopPump());

            style.display = DisplayStyle.None;
        }

        public void Show(RejoinPromptModel _model)
        {
            Model = _model;
            // Clearing shownStage makes the first Render of a new model count as a stage change,
            // so focus lands even when the prompt was already open.
            shownStage = null;

            // Stopping the old pump first keeps at most one pump running when Show is called
            // again.
            StopPump();

            if (Model == null)
            {
                // A null stage hides the prompt without raising onClosed.
                Hide(null);
                return;
            }

            pump = schedule.Execute(Render).Every(PUMP_MS);

            Render();
        }

        public void Render()
        {
            if (Model == null)
                return;

            Model.Update();

            var stage = Model.Stage;

            // Declined stays on screen while Declining is true, so the prompt holds until the
            // decline request ends and the next pump tick hides it.
            if (stage == RejoinStage.Joined || stage == RejoinStage.Closed
                || stage == RejoinStage.Declined && !Model.Declining)
            {
                Hide(stage);

                return;
            }

            // Offer, Joining and Declined use the offer layout. Gone and JoinFailed fall through
            // to the notice.
            var offering = Model.OfferShown || stage == RejoinStage.Declined;
            var held = Model.Variant == RejoinVariant.SeatHeld;
            var samples = Model.Held;

            SetDisplay(glass, offering);
            SetDisplay(center, offering);

            // The notice is raised once per stage and not raised again while it is up.
            if (!offering)
            {
                // The notice is raised again on a new stage, or when it was closed some other way
                // while the stage stayed the same. Its callback is Ok.
                if (noticeFor != stage || !notice.IsOpen)
                {
                    noticeFor = stage;

                    notice.Notice(Model.TitleKey, Model.TextKey, Model.HintKey,
                        "general.dialog.ok", Ok);
                }
            }
            else
                noticeFor = null;

            title.LabelText = Model.TitleKey;

            // Without Held data the line stays null and the meta label is hidden.
            var queue = samples != null
                ? MatchmakingLobby.Text("general.matchmaking.queueLine", QueueValues(samples))
                : null;

            // A held seat adds the time left to the queue line.
            var line = queue != null && held
                ? MatchmakingLobby.Text("general.matchmaking.rejoin.timeLeft",
                    new Dictionary<string, string>
                    {
                        { "queue", queue },
                        { "time", Model.TimeText },
                    })
                : queue;

            SetDisplay(meta, offering && line != null);

            if (offering && line != null)
                meta.SetText(UiText.FromServer(line));

            SetText(text, offering ? Model.TextKey : null, null);
            SetText(hint, offering ? Model.HintKey : null, null);
            SetText(after, offering && held ? "general.matchmaking.rejoin.seatHeldAfter" : null, null);

            // The seconds row and the track appear only for variants other than SeatHeld.
            SetDisplay(heldRow, offering && !held);
            SetDisplay(track, offering && !held);

            count.text = Model.TimeText;
            // Fraction runs from 1 down to 0. For example, 30 seconds left of 60 gives a 50% fill.
            trackFill.style.width = Length.Percent((float)(Model.Fraction * 100));

            SetDisplay(accept, offering);
            SetDisplay(decline, offering);
            SetDisplay(leaver, offering && Model.ShowsLeaverWarning);

            // The time on the button counts down the same as the offer — localise
            // it once and it would sit there unchanged.
            accept.TranslateLabel = false;
            accept.Label = Model.AcceptText;

            // CanAccept turns false when time runs out, when the stage leaves Offer, or while a
            // join is pending.
            accept.SetEnabled(Model.CanAccept);
            // A decline sent while an answer is still coming would be the host's
            // own last word, whichever arrived first.
            decline.SetEnabled(stage == RejoinStage.Offer);

            // Read before IsOpen is set, so the first Render after a hide counts as opening.
            var opening = !IsOpen;

            IsOpen = true;

            style.display = DisplayStyle.Flex;

            CursorManager.SetMenuActive(true);

            // Focus moves only on opening or on a stage change, so the 250 ms re-renders do not
            // pull focus off a button the player moved to.
            if ((opening || shownStage != stage) && offering)
                FocusOn(DefaultFocus);

            shownStage = stage;
        }

        public void Escape()
        {
            // Only a notice can be cancelled this way. The offer ignores Escape and has to be
            // answered with a button.
            if (!IsOpen || Model == null)
                return;

            if (Model.NoticeShown)
                notice.Cancel();
        }

        /// <summary>
        /// Every screen sharing the panel has a root in the document.
        /// </summary>
        public static RejoinPrompt Find()
        {
            // Returns the first prompt found under any UIDocument, or null if there is none. The
            // search order is not sorted.
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var prompt = document.rootVisualElement?.Q<RejoinPrompt>(ELEMENT);

                if (prompt != null)
                    return prompt;
            }

            return null;
        }

        async Task Accept()
        {
            // The model is captured so that a Show with another model during the await leaves the
            // new one untouched.
            var settling = Model;

            if (settling == null)
                return;

            var answered = settling.Accept();

            // Rendering now shows the Joining stage, with accept disabled, before the request
            // comes back.
            Render();

            await answered;

            if (settling == Model)
                Render();
        }

        async Task Decline()
        {
            var settling = Model;

            if (settling == null)
                return;

            var answered = settling.Decline();

            // This Render keeps the prompt up as Declined while the decline request is still being
            // sent.
            Render();

            await answered;

            if (settling == Model)
                Render();
        }

        void Ok()
        {
            if (Model == null)
                return;

            // Dismiss moves a notice stage to Closed. The Render that follows hides the prompt and
            // raises onClosed with Closed.
            Model.Dismiss();

            Render();
        }

        void Hide(RejoinStage? _stage)
        {
            var wasOpen = IsOpen;

            IsOpen = false;
            shownStage = null;

            StopPump();

            noticeFor = null;

            if (notice.IsOpen)
            {
                // The notice is issued again with a null callback before it is cancelled, so Ok is
                // no longer attached to it when it closes.
                notice.Notice(null, null, null, "general.dialog.ok", null);

                notice.Cancel();
            }

            style.display = DisplayStyle.None;

            // A Show(null) or a prompt that was already hidden does not report a close.
            if (wasOpen && _stage != null)
                onClosed?.Invoke(_stage.Value);
        }

        void StopPump()
        {
            pump?.Pause();
            // Nulling the item lets a later Show start a fresh pump.
            pump = null;

            focusing?.Pause();
            focusing = null;
        }

        static Dictionary<string, string> QueueValues(MatchmakingActiveData.Held _held)
        {
            // A non-empty map name replaces the region. A null Held gives an empty map, so the
            // region text is built from a null region.
            var map = _held != null ? MatchmakingLobby.MapText(_held.map) : "";

            return new Dictionary<string, string>
            {
                { "ruleset", MatchmakingLobby.RulesetText(_held?.ruleset) },
                { "mode", MatchmakingLobby.ModeText(_held?.mode) },
                { "region", string.IsNullOrEmpty(map)
                        ? MatchmakingLobby.RegionText(_held?.region)
                        : map },
            };
        }

        static void SetText(
            Label _label,
            string _key,
            IReadOnlyDictionary<string, string> _values)
        {
            // A null key hides the label and leaves its old text in place.
            var shown = _key != null;

            _label.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;

            if (!shown)
                return;

            // The labels are sent translated already — localising them again would
            // repeat a part that is already finished.
            _label.TranslateLabel = false;
            _label.LabelText = MatchmakingLobby.Text(_key, _values);
        }

        static void SetDisplay(VisualElement _e, bool _show)
        {
            _e.style.display = _show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void OnNavigationCancel(NavigationCancelEvent _event)
        {
            if (!IsOpen)
                return;

            Escape();

            // Stopping propagation keeps the cancel from reaching screens behind the prompt while
            // it is open.
            _event.StopPropagation();
        }

        void OnFocusOut(FocusOutEvent _event)
        {
            if (!IsOpen)
                return;

            // Focus moving within the prompt is left alone. Focus that leaves it is pulled back to
            // DefaultFocus.
            if (_event.relatedTarget is VisualElement related
                && (ReferenceEquals(related, this) || Contains(related)))
            {
                return;
            }

            FocusOn(DefaultFocus);
        }

        /// <summary>
        /// The offer opens focused, but one focus call can land mid-transition — the
        /// screen it sits over may still be fading in at that moment. The focus is
        /// retried a few times until it takes, cancelling any still waiting on a prompt
        /// that has closed, so a late one cannot move focus the player has since used.
        /// </summary>
        void FocusOn(VisualElement _target)
        {
            // Any earlier retry is cancelled, so only one focus loop runs at a time.
            focusing?.Pause();
            focusing = null;

            // Without a panel the element is not attached and the retry has nothing to work
            // against.
            if (_target == null || panel == null)
                return;

            var target = _target;
            var tries = 0;

            focusing = schedule.Execute(() =>
                {
                    // Tries are counted even when the target cannot take focus, so a hidden target
                    // still stops after 10 attempts.
                    tries++;

                    if (target.canGrabFocus)
                        target.Focus();
                })
                .Every(FOCUS_RETRY_MS)
                .Until(() => tries >= FOCUS_TRIES || target.focusController?.focusedElement == target);
        }
    }
}
