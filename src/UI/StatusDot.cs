using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
	/// <summary>
	/// The matchmaking pool's light: green, yellow, red, or grey when there is no reading.
	/// The dot is focusable and shows the status card as its tooltip. The card reads the
	/// same model as the dot and never owns the polling loop.
	/// </summary>
	[UxmlElement]
	public partial class StatusDot : VisualElement {
		public const string CLASS_ROOT = "statusDot";
		public const string CLASS_DOT = "statusDot_dot";
		public const string CLASS_GREEN = "statusDot--green";
		public const string CLASS_YELLOW = "statusDot--yellow";
		public const string CLASS_RED = "statusDot--red";
		public const string CLASS_GREY = "statusDot--grey";
		public const string CLASS_PULSE = "statusDot--pulse";
		public const long PULSE_MS = 1000;

		public static readonly Func<bool> DEFAULT_APP_FOCUSED = () => Application.isFocused;

		/// <summary>Whether the application window is in focus.</summary>
		public static Func<bool> AppFocused { get; set; } = DEFAULT_APP_FOCUSED;
		public static bool ReduceMotion { get; set; }

		readonly VisualElement dot;
		/// <summary>Display text by key. Defaults to LabelManager, falling back to the key itself.</summary>
		public Func<string, string> Label { get; set; } = (_key) => LabelManager.Translate(_key, _key);
		public StatusTooltip Card { get; } = new StatusTooltip();

		/// <summary>What the dot is showing.</summary>
		public PoolLight Shown { get; private set; }
		public bool IsPolling => polling != null;

		/// <summary>The switch in the settings menu, as last passed to SetSwitch.</summary>
		public bool IsSwitchedOn { get; private set; }

		/// <summary>The wait until the current reading turns grey, in milliseconds; null when none is due.</summary>
		public long? GreyRereadMs { get; private set; }

		public string AccessibleName => model == null ? string.Empty : model.AccessibleName(Label);
		public string TooltipText => model == null ? string.Empty : model.TooltipText(Label);

		PoolStatusModel model;
		Func<Awaitable<ApiResult<PoolStatusData>>> fetch;
		bool inFlight;
		IVisualElementScheduledItem polling;
		IVisualElementScheduledItem pulsing;
		IVisualElementScheduledItem greyReread;
		VisualElement escRoot;

		public StatusDot() {
			VisualTreeAsset _tree = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Matchmaking/StatusDot/StatusDot");
			if (_tree != null) {
				_tree.CloneTree(this);
			}
			AddToClassList(CLASS_ROOT);

			dot = this.Q<VisualElement>("Dot");
			if (dot == null) {
				// No template loaded: build the dot by hand.
				dot = new VisualElement { name = "Dot" };
				dot.AddToClassList(CLASS_DOT);
				Add(dot);
			}
			dot.pickingMode = PickingMode.Ignore;

			focusable = true;
			tabIndex = 0;
			UI_Tooltip.RegisterTooltip(this, CardNow);

			// Polling runs only while the element sits in a panel.
			RegisterCallback<AttachToPanelEvent>(_ => OnAttached());
			RegisterCallback<DetachFromPanelEvent>(_ => OnDetached());

			Render();
		}

		/// <summary>
		/// Attaches the model and the fetch. Polling runs only after the setting has turned
		/// the dot on.
		/// </summary>
		public void Bind(PoolStatusModel _model, Func<Awaitable<ApiResult<PoolStatusData>>> _fetch) {
			Stop();
			model = _model;
			fetch = _fetch;
			Render();
			Restart();
		}

		/// <summary>The menu switch: on shows the dot and polls, off hides and stops.</summary>
		public void SetSwitch(bool _server) {
			IsSwitchedOn = _server;
			style.display = _server ? DisplayStyle.Flex : DisplayStyle.None;
			Restart();
		}

		/// <summary>One tick: ask, take the answer, repaint. A tick that finds a request still
		/// in flight is skipped.</summary>
		public async void PollNow() {
			// Skipping while a request is in flight keeps ticks from stacking requests when the
			// server answers slower than the interval.
			if (!MayPoll() || inFlight) {
				return;
			}
			inFlight = true;
			ApiResult<PoolStatusData> _result = null;
			try {
				_result = await fetch();
			} catch (Exception _e) {
				// A fetch that throws counts as no answer.
				Debug.LogWarning("StatusDot: reading the pool status threw - " + _e.GetBaseException().Message);
			} finally {
				// Cleared in finally so a throwing fetch never leaves polling blocked for good.
				inFlight = false;
			}
			// The model maps the answer, or the lack of one.
			model?.Accept(_result);
			Render();
		}

		/// <summary>Every light but grey blinks, off the same schedule; grey stays steady. Motion off
		/// leaves the steady light in either case.</summary>
		public void PulseNow() {
			bool _on = Shown != PoolLight.Grey && !ReduceMotion;
			// Toggles the class on each tick, so the pulse blinks at PULSE_MS; grey or reduced
			// motion always ends with the class off.
			EnableInClassList(CLASS_PULSE, _on && !ClassListContains(CLASS_PULSE));
		}

		/// <summary>Repaints once the current reading's grey deadline has passed.</summary>
		public void RereadNow() {
			Render();
		}

		public void AppFocusChanged(bool _focused) {
			if (_focused && polling != null) {
				// A loop that was waiting out an interval while the window was away answers now, not
				// after the remainder of that interval.
				PollNow();
			}
		}

		public bool DismissTooltip() {
			if (!UI_Tooltip.IsShownFor(this)) {
				return false;
			}
			UI_Tooltip.UnsetTooltip(this);
			return true;
		}

		bool MayPoll() {
			return MayRun() && AppFocused();
		}

		bool MayRun() {
			// Polling needs a bound model and fetch, a panel, the switch on and server mode off;
			// app focus is checked separately per tick so an unfocused window keeps its loop but
			// does not fetch.
			return model != null && fetch != null && panel != null && IsSwitchedOn && !ServerMode.IsActive;
		}

		void OnAttached() {
			// Guarded by escRoot so repeated attach events do not register the escape and focus
			// handlers twice.
			if (escRoot == null && panel != null) {
				escRoot = panel.visualTree;
				escRoot.RegisterCallback<NavigationCancelEvent>(OnEscape, TrickleDown.TrickleDown);
				// Focus is read live at every tick as well; the event only polls at once when
				// the window comes back.
				Application.focusChanged += AppFocusChanged;
			}
			Restart();
		}

		void OnDetached() {
			escRoot?.UnregisterCallback<NavigationCancelEvent>(OnEscape, TrickleDown.TrickleDown);
			// Removed on detach so a detached dot is not kept alive by the static focus event.
			Application.focusChanged -= AppFocusChanged;
			escRoot = null;
			Stop();
		}

		void OnEscape(NavigationCancelEvent _evt) {
			// A shown tooltip takes the cancel press for itself.
			if (DismissTooltip()) {
				_evt.StopPropagation();
			}
		}

		void Restart() {
			if (!MayRun()) {
				Stop();
				return;
			}
			// An already running loop is kept, so repeated Restart calls do not reset its interval
			// or fire extra polls.
			if (polling != null) {
				return;
			}
			long _interval = 10000;
			polling = schedule.Execute((Action)PollNow).Every(_interval);
			// The first scheduled tick waits a full interval because the poll at the end of
			// Restart already asks at once.
			polling.ExecuteLater(_interval);
			pulsing = schedule.Execute((Action)PulseNow).Every(PULSE_MS);
			pulsing.ExecuteLater(PULSE_MS);
			Render();
			PollNow();
		}

		void Stop() {
			polling?.Pause();
			pulsing?.Pause();
			greyReread?.Pause();
			polling = null;
			pulsing = null;
			greyReread = null;
			GreyRereadMs = null;
			// Stopping leaves the dot steady even if the last tick had turned the pulse on.
			RemoveFromClassList(CLASS_PULSE);
		}

		VisualElement CardNow() {
			if (model == null) {
				return null;
			}
			Card.Render(model, Label);
			return Card;
		}

		void Render() {
			Shown = model != null ? model.Light : PoolLight.Grey;
			EnableInClassList(CLASS_GREEN, Shown == PoolLight.Green);
			EnableInClassList(CLASS_YELLOW, Shown == PoolLight.Yellow);
			EnableInClassList(CLASS_RED, Shown == PoolLight.Red);
			EnableInClassList(CLASS_GREY, Shown == PoolLight.Grey);
			if (Shown == PoolLight.Grey) {
				RemoveFromClassList(CLASS_PULSE);
			}
			UI_Tooltip.Refresh(this);
			ScheduleGrey();
		}

		/// <summary>Schedules one repaint for when the current reading turns grey. The wait runs
		/// only while polling, and every render cancels and recomputes it.</summary>
		void ScheduleGrey() {
			greyReread?.Pause();
			greyReread = null;
			GreyRereadMs = null;
			double _due = model != null ? model.GreyDueIn() : double.PositiveInfinity;
			// An infinite or NaN deadline means the reading never goes grey, so no repaint is
			// scheduled.
			if (double.IsInfinity(_due) || double.IsNaN(_due)) {
				return;
			}
			// Rounded up to whole milliseconds, allowing for floating-point error.
			long _ms = (long)Math.Ceiling((_due * 1000.0) - 1e-6);
			GreyRereadMs = _ms;
			// The deadline is recorded even when not polling, but the repaint is scheduled only
			// while the loop runs.
			if (polling != null) {
				greyReread = schedule.Execute((Action)RereadNow).StartingIn(_ms);
			}
		}
	}
}
