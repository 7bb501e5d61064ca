using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The combat HUD strip: the newest <see cref="MAX_SHOWN"/> entries of the bound log, oldest above and
    /// newest below. Entries dim by their position from the newest (down to <see cref="OLDEST_OPACITY"/>) and
    /// fade out by age between <see cref="FADE_START"/> and <see cref="FADE_END"/>. Display-only; it collapses
    /// while hidden.
    /// </summary>
    [UxmlElement]
	public partial class CombatLogCompact : VisualElement
	{
		/// <summary>How many entries the strip keeps (and shows).</summary>
		public const int MAX_SHOWN = 8;
		/// <summary>Seconds an entry is shown at full strength.</summary>
		public const float FADE_START = 6;
		/// <summary>End of the fading ramp (seconds).</summary>
		public const float FADE_END = 10;
		/// <summary>
		/// Position factor for the oldest of the MAX_SHOWN slots; the newest slot gets 1.
		/// </summary>
		public const float OLDEST_OPACITY = 0.35f;

		public const string CLASS_ROOT = "combatLogCompact";
		public const string CLASS_EMPTY = "combatLogCompact--empty";

		/// <summary>Fade ticker period.</summary>
		private const long FADE_TICK_MS = 200;

		private readonly VisualElement list;

		/// <summary>Keeps the fade running between log events; paused while hidden.</summary>
		private IVisualElementScheduledItem fadeTicker;

		/// <summary>Clock the ages are measured against - injectable so a test can move time without waiting.</summary>
		public Func<float> Clock { get; set; } = () => Time.time;

		private CombatLog log;
		private bool shown;

		public CombatLogCompact()
		{
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/CombatLog/CombatLogCompact/CombatLogCompact").CloneTree(this);

			AddToClassList(CLASS_ROOT);
			pickingMode = PickingMode.Ignore;
			list = this.Q<VisualElement>("List");

			RegisterCallback<AttachToPanelEvent>(_ =>
			{
				// The ticker is created once on first attach and reused across re-attaches, since
				// the schedule belongs to this element.
				if (fadeTicker == null) fadeTicker = schedule.Execute(UpdateFade).Every(FADE_TICK_MS);
				// A strip attached while hidden keeps its ticker paused, so no fading work runs
				// while it is invisible.
				if (shown) fadeTicker.Resume();
				else fadeTicker.Pause();
			});
			// Detaching only drops the binding; the log itself is left untouched.
			RegisterCallback<DetachFromPanelEvent>(_ => { Log = null; });

			// Starts collapsed; only setting Shown to true makes it take layout space.
			style.display = DisplayStyle.None;
			Rebuild();
		}

		/// <summary>Binds the log this strip reads. Re-binding is allowed; the last write wins.</summary>
		public CombatLog Log
		{
			get => log;
			set
			{
				if (log == value) return;
				// Events are subscribed only while shown, so unbinding must unsubscribe under the
				// same condition or a handler would leak on the old log.
				if (log != null && shown) Listen(log, false);
				log = value;
				if (log != null && shown) Listen(log, true);
				Rebuild();
			}
		}

		/// <summary>Whether the strip is drawn at all.</summary>
		public bool Shown
		{
			get => shown;
			set
			{
				if (shown != value)
				{
					shown = value;
					// Showing or hiding re-subscribes or drops the bound log's events, keeping
					// subscription tied to visibility.
					if (log != null) Listen(log, shown);
					if (shown) fadeTicker?.Resume(); else fadeTicker?.Pause();
				}
				// Written even when the value is unchanged, so a first assignment of false still
				// matches the style.
				style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
				// While hidden, Rebuild empties the list, so a hidden strip holds no rows.
				Rebuild();
			}
		}

		/// <summary>How many entries are drawn right now.</summary>
		public int ShownCount => list.childCount;

		/// <summary>The drawn entry at <paramref name="_index"/>, oldest first.</summary>
		public CombatLogEntryView ShownAt(int _index) => list[_index] as CombatLogEntryView;

		/// <summary>Re-reads the log. Cheap: at most <see cref="MAX_SHOWN"/> little rows.</summary>
		public void Rebuild()
		{
			list.Clear();
			// The log's Recent result is expected oldest first, matching the top-to-bottom order
			// the strip draws.
			if (shown && log != null)
				foreach (CombatLogEntry entry in log.Recent(MAX_SHOWN))
					list.Add(new CombatLogEntryView { Compact = true, Entry = entry });

			// The empty class is on whenever nothing is drawn, including while hidden or unbound.
			EnableInClassList(CLASS_EMPTY, list.childCount == 0);
			UpdateFade();
		}

		/// <summary>
		/// Opacity for the entry at <paramref name="_indexFromNewest"/> (0 = newest) given its age in seconds:
		/// a position factor from 1 down to <see cref="OLDEST_OPACITY"/> for the oldest slot, times an age factor
		/// that is 1 until <see cref="FADE_START"/> and ramps linearly to 0 at <see cref="FADE_END"/>.
		/// </summary>
		public static float Opacity(int _indexFromNewest, float _age)
		{
			// Example: index 7 (oldest of 8) gives Lerp(1, 0.35, 1) = 0.35; index 0 gives 1.
			float floor = Mathf.Lerp(1f, OLDEST_OPACITY, _indexFromNewest / (float)(MAX_SHOWN - 1));
			// Example: age 8 s gives 1 - (8-6)/(10-6) = 0.5; age 12 s clamps to 0. Negative ages
			// count as full strength.
			float age   = _age <= FADE_START ? 1f : Mathf.Clamp01(1f - (_age - FADE_START) / (FADE_END - FADE_START));
			return floor * age;
		}

		private void Listen(CombatLog _log, bool _on)
		{
			if (_on)
			{
				_log.onAdded    += OnAdded;
				// A repeated entry rebuilds the strip too, so its refreshed row is drawn again.
				_log.onRepeated += OnAdded;
			}
			else
			{
				_log.onAdded    -= OnAdded;
				_log.onRepeated -= OnAdded;
			}
		}

		private void OnAdded(CombatLogEntry _entry) => Rebuild();

		/// <summary>Writes every drawn entry's opacity from its position and age.</summary>
		private void UpdateFade()
		{
			// A null Clock makes every age negative against the entry time, which keeps rows at
			// full age strength.
			float now = Clock != null ? Clock() : 0f;
			int count = list.childCount;
			for (int i = 0; i < count; i++)
            {
				if (list[i] is CombatLogEntryView view && view.Entry != null)
					view.style.opacity = Opacity(count - 1 - i, now - view.Entry.time);
			}
        }
	}
}
