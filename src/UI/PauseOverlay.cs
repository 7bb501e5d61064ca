/*
 * Draws the match pause overlay from a PauseOverlayModel: a hidden, full (timeout clock, shrinking
 * track, players line, roster diamonds and a back-to-lobby button) or resuming (countdown digit
 * and a line that may name a returning player) view. Render is called repeatedly; it picks the
 * state through Show, then redraws text only when the shown seconds or the players key changed.
 * Show resets both caches on every state change, so the first Render after a switch always
 * redraws. Entering the full state schedules a few focus attempts on the back button, and any
 * other state cancels them.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
    [UxmlElement]
    public partial class PauseOverlay : VisualElement {
        public const string CLASS_ROOT = "pauseOverlay";
        public const string LBL_PLAYERS = "general.matchmaking.pause.players";
        public const string LBL_IS_BACK = "general.matchmaking.pause.isBack";
        /// <summary>
        /// Full length of the pause; Render divides secondsLeft by it, so 45 seconds left draws the
        /// track at 75%.
        /// </summary>
        public const float PAUSE_SECONDS = 60f;

        private const string CLASS_DIAMOND = "pauseOverlay_diamond";
        private const string CLASS_DIAMOND_ON = "pauseOverlay_diamond--on";
        private const long FOCUS_RETRY_MS = 16;
        private const int FOCUS_TRIES = 10;

        private readonly VisualElement scrim;
        private readonly VisualElement full;
        /// <summary>
        /// Written through .text, unlike the Label fields read through LabelText, so the two label
        /// types are named apart.
        /// </summary>
        private readonly UnityEngine.UIElements.Label count;
        private readonly VisualElement trackFill;
        private readonly VisualElement diamonds;
        private readonly Label players;
        private readonly Button backButton;
        private readonly VisualElement resume;
        private readonly UnityEngine.UIElements.Label resumeDigit;
        private readonly Label resumeLine;
        /// <summary>
        /// Holds "count/needed/returning" as built in SetPlayers, or null after a state change to
        /// force a redraw.
        /// </summary>
        private string playersKey;                     // (count, needed, returning) last rendered
        private IVisualElementScheduledItem focusing;

        public event Action onBackToLobby;
        public PauseOverlayState State { get; private set; }
        /// <summary>The seconds readout last drawn, -1 before the first render.</summary>
        public int ShownSeconds { get; private set; } = -1;
        /// <summary>The Button behind the back action (exposed for tests).</summary>
        public Button BackButton => backButton;

        /// <summary>The control that should hold keyboard focus when the overlay is full.</summary>
        public VisualElement DefaultFocus => backButton.Q<UnityEngine.UIElements.Button>();

        /// <summary>The timeout clock readout.</summary>
        public string CountText => count.text;
        /// <summary>The resume count's digit.</summary>
        public string ResumeDigitText => resumeDigit.text;
        /// <summary>The resume line's text as rendered.</summary>
        public string ResumeLineText => resumeLine.LabelText;

        public PauseOverlay() {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Matchmaking/PauseOverlay/PauseOverlay").CloneTree(this);
            AddToClassList(CLASS_ROOT);
            pickingMode = PickingMode.Ignore;

            scrim       = this.Q<VisualElement>("Scrim");
            full        = this.Q<VisualElement>("Full");
            count       = this.Q<UnityEngine.UIElements.Label>("Count");
            trackFill   = this.Q<VisualElement>("TrackFill");
            diamonds    = this.Q<VisualElement>("Diamonds");
            players     = this.Q<Label>("Players");
            backButton  = this.Q<Button>("BackToLobby");
            resume      = this.Q<VisualElement>("Resume");
            resumeDigit = this.Q<UnityEngine.UIElements.Label>("ResumeDigit");
            resumeLine  = this.Q<Label>("ResumeLine");

            backButton.clicked += BackToLobby;
            // Hidden is never skipped by Show's early return, so this applies the hidden display
            // even if State already reads Hidden.
            Show(PauseOverlayState.Hidden);
        }

        /// <summary>Draw the overlay from the pure model; _count/_needed feed the box.</summary>
        public void Render(PauseOverlayModel _model, int _count, int _needed, string _returning = null) {
            if (!_model.visible) {
                Show(PauseOverlayState.Hidden);
                // Reset so the next visible Render redraws its readout even if the seconds match
                // the last ones shown.
                ShownSeconds = -1;
                return;
            }
            PauseOverlayState to = _model.resuming ? PauseOverlayState.Resuming : PauseOverlayState.Full;
            Show(to);
            // Runs after Show, whose state change may have cleared playersKey, so a switch between
            // full and resuming rewrites both lines.
            SetPlayers(_count, _needed, _returning);

            if (to == PauseOverlayState.Resuming) {
                // ShownSeconds is shared by both readouts; Show resets it on each state change, so
                // a value left from the full clock cannot suppress the first resume digit.
                if (ShownSeconds == _model.resumeSecondsLeft) return;
                ShownSeconds = _model.resumeSecondsLeft;
                resumeDigit.text = Num(ShownSeconds);
                return;
            }

            // The width is set on every full Render, while the clock text below changes only once
            // per whole second.
            float _f = Mathf.Clamp01(_model.secondsLeft / PAUSE_SECONDS);
            trackFill.style.width = Length.Percent(_f * 100f);
            if (ShownSeconds == _model.secondsLeft) return;
            ShownSeconds = _model.secondsLeft;
            count.text = Clock(ShownSeconds);
        }

        public void BackToLobby() {
            // Clicks while hidden or resuming do nothing, so the event fires only when the button
            // is meant to be visible.
            if (State != PauseOverlayState.Full) return;
            onBackToLobby?.Invoke();
        }

        public static string Clock(int _seconds) {
            // Negative input reads as 0:00; 75 seconds reads 1:15, with the seconds always two
            // digits.
            int _s = Math.Max(0, _seconds);
            return (_s / 60).ToString(CultureInfo.InvariantCulture) + ":" + (_s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private void Show(PauseOverlayState _state) {
            // Repeating the same visible state does nothing, which keeps a focus retry already
            // running from being restarted on every Render.
            if (_state == State && _state != PauseOverlayState.Hidden) return;
            PauseOverlayState prev = State;
            State = _state;

            Display(this,   _state != PauseOverlayState.Hidden);
            Display(full,   _state == PauseOverlayState.Full);
            Display(resume, _state == PauseOverlayState.Resuming);
            Display(scrim,  _state != PauseOverlayState.Hidden);

            if (prev != _state) {
                ShownSeconds = -1;
                playersKey = null;
            }

            // Focus is scheduled only on the transition into Full, not on each repeated Render in
            // Full.
            if (_state == PauseOverlayState.Full && prev != PauseOverlayState.Full) FocusSoon(DefaultFocus);
            else if (_state != PauseOverlayState.Full) StopFocus();
        }

        /// <summary>Players line + roster diamonds; rewritten only when they change.</summary>
        private void SetPlayers(int _count, int _needed, string _returning) {
            int _c = Math.Max(0, _count);
            int _n = Math.Max(0, _needed);
            // Counts are clamped first, so -1 and 0 give the same key; a null and an empty
            // returning name also give the same key and the same output.
            string _key = _c + "/" + _n + "/" + _returning;
            if (_key == playersKey) return;
            playersKey = _key;

            string _line = T(LBL_PLAYERS, ("count", Num(_c)), ("needed", Num(_n)));
            players.LabelText = _line;
            resumeLine.LabelText = string.IsNullOrEmpty(_returning)
                ? _line
                : T(LBL_IS_BACK, ("name", _returning), ("count", Num(_c)), ("needed", Num(_n)));

            diamonds.Clear();
            // One diamond per needed seat, the first _c lit: count 3 of needed 4 gives three on
            // and one off; a count above needed lights all of them.
            for (int _i = 0; _i < _n; _i++) {
                var _d = new VisualElement { pickingMode = PickingMode.Ignore };
                _d.AddToClassList(CLASS_DIAMOND);
                if (_i < _c) _d.AddToClassList(CLASS_DIAMOND_ON);
                diamonds.Add(_d);
            }
        }

        /// <summary>Focus a control once it has laid out, retrying a few times.</summary>
        private void FocusSoon(VisualElement _target) {
            StopFocus();
            if (_target == null) return;
            int tries = 0;
            // Retries every FOCUS_RETRY_MS until the button holds focus or FOCUS_TRIES attempts
            // have run, as it may not accept focus before layout.
            focusing = schedule.Execute(() => {
                tries++;
                if (_target.canGrabFocus) _target.Focus();
            }).Every(FOCUS_RETRY_MS).Until(() => tries >= FOCUS_TRIES || _target.focusController?.focusedElement == _target);
        }

        private void StopFocus() {
            // Pausing stops the retries so a closed or resuming overlay does not pull focus back
            // to the button.
            focusing?.Pause();
            focusing = null;
        }

        private static string Num(int _n) => _n.ToString(CultureInfo.InvariantCulture);

        private static string T(string _key, params (string, string)[] _values) {
            var dict = new System.Collections.Generic.Dictionary<string, string>();
            foreach ((string k, string v) in _values) dict[k] = v;
            return LabelManager.Translate(_key, dict, _key);
        }

        private static void Display(VisualElement _element, bool _show) {
            if (_element == null) return;
            var display = _show ? DisplayStyle.Flex : DisplayStyle.None;
            // Writes only on a change, so repeated Renders leave styles that already match
            // untouched.
            if (_element.style.display != display) _element.style.display = display;
        }
    }
}
