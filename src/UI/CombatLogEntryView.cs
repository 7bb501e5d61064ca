using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// One combat-log entry row. Binds one <see cref="CombatLogEntry"/>:
    /// <para>- Collapsed (default): the header only.</para>
    /// <para>- Expanded (a click or submit): the header plus every line's localized text in its colour.</para>
    /// Only rows that have lines to reveal, outside <see cref="Compact"/> mode, can expand and take focus.
    /// </summary>
    [UxmlElement]
	public partial class CombatLogEntryView : VisualElement
	{
		/// <summary>Class on every entry so the stylesheet can own the panel, indent and colours.</summary>
		public const string CLASS_ROOT = "combatLogEntry";
		/// <summary>
		/// Set only on rows that can expand, so the stylesheet can show an affordance on them
		/// alone.
		/// </summary>
		public const string CLASS_EXPANDABLE = "combatLogEntry--expandable";
		public const string CLASS_EXPANDED = "combatLogEntry--expanded";
		public const string CLASS_COMPACT = "combatLogEntry--compact";

		/// <summary>Text lookup used to resolve the header and lines - tests can swap it to localize without a label bank.</summary>
		public static Func<string, string> Lookup = CombatLogText.Labels;

		private readonly UnityEngine.UIElements.Label headerText;
		private readonly VisualElement lines;

		private CombatLogEntry entry;
		private bool compact;
		private bool expanded;

		public CombatLogEntryView()
        {
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/CombatLog/CombatLogEntryView/CombatLogEntryView").CloneTree(this);

			AddToClassList(CLASS_ROOT);

			headerText = this.Q<UnityEngine.UIElements.Label>("HeaderText");
			// Rich text is off so resolved strings are drawn literally and cannot inject markup.
			headerText.enableRichText = false;
			lines = this.Q<VisualElement>("Lines");

			// A click or a navigation submit toggles the expanded lines.
			RegisterCallback<ClickEvent>(_ => Toggle());
			// Submit lets a keyboard or gamepad user expand a focused row, matching a click.
			RegisterCallback<NavigationSubmitEvent>(_ => Toggle());
			
			UpdateControl();
		}

		/// <summary>The entry this row shows. Rebinding re-formats and snaps back to collapsed.</summary>
		public CombatLogEntry Entry
        {
            get => entry;
            set
            {
                entry    = value;
                // A new entry always starts collapsed, even if it has lines to show.
                expanded = false;
                UpdateControl();
            }
        }

		/// <summary>
		/// Strip row: no expand at all, not focusable and ignored by picking.
		/// </summary>
		public bool Compact
        {
            get => compact;
            set
            {
                compact = value;
                // Compact forces collapse because a compact row can never be expandable.
                if (compact) expanded = false;
                UpdateControl();
            }
        }

		/// <summary>
		/// Shows every line. Ignored for a plain entry (no extra lines to show) and in <see cref="Compact"/> mode.
		/// </summary>
		public bool Expanded
        {
            get => expanded;
            set
            {
                // Requests to expand a row that cannot expand are dropped, so expanded implies
                // IsExpandable.
                expanded = value && IsExpandable;
                UpdateControl();
            }
        }

		/// <summary>True when expanding would reveal something the collapsed row hides.</summary>
		public bool IsExpandable => !compact && entry != null && entry.lines.Count > 0;

		/// <summary>The resolved header, exactly as drawn.</summary>
		public string HeaderText => headerText.text;

		/// <summary>How many line rows are drawn right now (0 while collapsed).</summary>
		public int ShownLines => lines.style.display == DisplayStyle.None ? 0 : lines.childCount;

		/// <summary>Re-reads <see cref="Entry"/> and re-resolves every string.</summary>
		public void Refresh() => UpdateControl();

		private void Toggle()
		{
			if (IsExpandable) Expanded = !expanded;
		}

		private void UpdateControl()
		{
			bool canExpand = IsExpandable;
			// Only expandable rows join navigation; others cannot take focus at all.
			this.focusable   = canExpand;
			// Compact rows ignore picking so the strip never blocks clicks to what lies under it.
			pickingMode      = compact ? PickingMode.Ignore : PickingMode.Position;
			EnableInClassList(CLASS_COMPACT,    compact);
			EnableInClassList(CLASS_EXPANDABLE, canExpand);
			EnableInClassList(CLASS_EXPANDED,   expanded);

			// A null header gives an empty string rather than resolving a missing entry.
			headerText.text = entry?.header != null ? CombatLogFormat.HeaderOf(entry).Resolve(Lookup) : string.Empty;
			if (entry != null && entry.accent.HasValue)
				headerText.style.color = entry.accent.Value;
			else
				headerText.style.color = StyleKeyword.Null;      // hand the colour back to the USS class

			// Line rows are rebuilt from scratch each update and exist only while expanded, so
			// ShownLines reads 0 when collapsed.
			lines.Clear();
			if (entry != null && expanded)
				foreach (CombatLogLine line in entry.lines)
				{
					// A line with no text still gets an empty row so the count matches the entry's
					// lines.
					var row = new UnityEngine.UIElements.Label(line.text != null ? line.text.Resolve(Lookup) : string.Empty);
					row.enableRichText = false;
					row.AddToClassList("combatLogEntry_line");
					row.style.color = line.color;
					row.pickingMode = PickingMode.Ignore;       // part of the row's panel, not a second target
					lines.Add(row);
				}
			lines.style.display = expanded ? DisplayStyle.Flex : DisplayStyle.None;
		}
	}
}
