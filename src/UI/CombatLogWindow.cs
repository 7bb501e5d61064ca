using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The combat log window: a row of tab buttons over one scrolling list of the selected tab's
    /// entries, oldest at the top and newest at the bottom. ShowWindow owns the window's
    /// visibility like every other UI window. Opening rebuilds the list from the log; while open,
    /// each new entry is appended and each repeat refreshes its row in place.
    /// </summary>
    [UxmlElement]
    public partial class CombatLogWindow : VisualElement, UIWindow
    {
        public const string CLASS_TAB = "combatLogWindow_tab";
        public const string CLASS_TAB_SELECTED = "combatLogWindow_tab--selected";
        private const float BOTTOM_SLACK = 2f;
        private const float TOP_SLACK = 2f;

        /// <summary>
        /// How many entries a reading mounts at first; each time the reader reaches the top,
        /// the next batch of older entries is mounted above the rows already there.
        /// </summary>
        private const int RENDER_WINDOW = 80;

        /// <summary>The most rows the list keeps while new entries arrive; the oldest row drops.</summary>
        private const int MAX_ROWS = 500;

        private readonly Window window;
        private readonly VisualElement tabs;
        private readonly ScrollView entries;
        private readonly Label empty;
        private readonly Dictionary<CombatLogTab, Button> tabButtons = new Dictionary<CombatLogTab, Button>();
        private CombatLog log;
        private CombatLogTab selected;
        private bool followNewest = true;
        private bool listening;

        // The log's newest-first entries of the selected tab; the first renderedCount of them
        // are mounted in the list.
        private List<CombatLogEntry> windowSource;
        private int renderedCount;

        [UxmlAttribute]
        public bool ShowWindow
        {
            get => window.ShowWindow;
            set
            {
                // Drops focus before hiding, so keyboard focus isn't left on an element that is no
                // longer shown.
                if (!value)
                    BlurFocus();

                window.ShowWindow = value;
                // Listens only while shown; when hidden, new entries are picked up by the Rebuild
                // on the next open instead.
                Listen(value);
                if (value)
                    Rebuild();
            }
        }
        public event Action onClose
        {
            add { window.onClose += value; }
            remove { window.onClose -= value; }
        }
        public CombatLog Log
        {
            get => log;
            set
            {
                if (log == value)
                    return;

                // Detaches from the old log first, since Listen uses the current log field to
                // unsubscribe.
                Listen(false);
                log = value;
                Listen(ShowWindow);
                Rebuild();
            }
        }
        public CombatLogTab SelectedTab => selected;

        /// <summary>Each tab chip's text, in display order — the label the chip shows.</summary>
        public IReadOnlyList<string> TabKeys
        {
            get
            {
                List<string> keys = new List<string>();
                foreach (CombatLogTab tab in CombatLogTabs.ORDER)
                    keys.Add(tabButtons[tab].Label);
                return keys;
            }
        }

        /// <summary>How many rows the list mounts.</summary>
        public int ShownCount => entries.contentContainer.childCount;
        /// <summary>Whether the empty-tab note is showing.</summary>
        public bool EmptyShown => empty.style.display != DisplayStyle.None;
        /// <summary>Whether the reader is following the newest event, per the scroll position.</summary>
        public bool FollowsNewest => followNewest;

        public CombatLogWindow()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/CombatLogWindow/CombatLogWindow").CloneTree(this);
            window = this.Q<Window>("Window");
            tabs = this.Q<VisualElement>("Tabs");
            entries = this.Q<ScrollView>("Entries");
            empty = this.Q<Label>("Empty");

            foreach (CombatLogTab tab in CombatLogTabs.ORDER)
            {
                // Per-iteration copy captured by the click handler.
                CombatLogTab captured = tab;
                Button button = new Button
                {
                    Label = CombatLogKeys.Tab(tab),
                    PlaySound = true,
                    Uppercase = true
                };
                button.AddToClassList(CLASS_TAB);
                button.clicked += () => SelectTab(captured);
                tabButtons[tab] = button;
                tabs.Add(button);
            }

            entries.verticalScroller.valueChanged += v =>
            {
                // Within 2 units of the bottom counts as following; within 2 of the top pulls in
                // older entries.
                followNewest = v >= entries.verticalScroller.highValue - BOTTOM_SLACK;
                if (v <= entries.verticalScroller.lowValue + TOP_SLACK)
                    LoadOlder();
            };

            // Pin to the newest row after every geometry change while following, so a row that
            // resizes the content doesn't leave the reader just above the live end.
            entries.contentContainer.RegisterCallback<GeometryChangedEvent>(_evt => ScrollToNewest());

            window.onClose += OnWindowClosed;
            RegisterCallback<DetachFromPanelEvent>(_evt => Listen(false));
            SelectTab(selected);
        }

        /// <summary>Select a tab: mark its button and rebuild from the log.</summary>
        public void SelectTab(CombatLogTab _tab)
        {
            selected = _tab;
            foreach (KeyValuePair<CombatLogTab, Button> pair in tabButtons)
                pair.Value.EnableInClassList(CLASS_TAB_SELECTED, pair.Key == _tab);
            Rebuild();
        }

        /// <summary>The row at a list index.</summary>
        public CombatLogEntryView ShownAt(int _index) => entries.contentContainer[_index] as CombatLogEntryView;

        /// <summary>Rebuild the list from the log.</summary>
        public void Refresh()
        {
            Rebuild();
        }

        /// <summary>
        /// Mount the next batch of older entries above the rows already in the list. A no-op
        /// while the list holds all of the selected tab's entries.
        /// </summary>
        public void LoadOlder()
        {
            // windowSource is null only before the first Rebuild.
            if (windowSource == null || renderedCount >= windowSource.Count)
                return;

            int next = Mathf.Min(renderedCount + RENDER_WINDOW, windowSource.Count);
            int insertAt = 0;
            // Walks from the oldest of the new batch toward newer, inserting at an increasing
            // index, so the batch keeps oldest-to-newest order above existing rows. E.g. rendered
            // 80 of 200: indices 159..80 go in at 0..79.
            for (int i = next - 1; i >= renderedCount; i--)
            {
                entries.Insert(insertAt, new CombatLogEntryView { Entry = windowSource[i] });
                insertAt++;
            }
            renderedCount = next;
        }
        public void Close()
        {
            window.Close();
        }

        private void Rebuild()
        {
            entries.Clear();

            // The source is newest first; the list mounts the newest batch oldest to newest, so
            // the newest entry ends up at the bottom.
            windowSource = log != null ? log.Entries(selected) : new List<CombatLogEntry>();
            // Mounts at most 80; e.g. 200 entries mounts indices 79..0, newest last.
            renderedCount = Mathf.Min(RENDER_WINDOW, windowSource.Count);
            for (int i = renderedCount - 1; i >= 0; i--)
                entries.Add(new CombatLogEntryView { Entry = windowSource[i] });

            empty.style.display = windowSource.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // A rebuild always returns the reader to the newest row.
            followNewest = true;
            ScrollToNewest();
        }
        /// <summary>A new entry landed: append it when it belongs on the open tab.</summary>
        private void OnAdded(CombatLogEntry _entry)
        {
            if (_entry.tab != selected) return;

            entries.Add(new CombatLogEntryView { Entry = _entry });
            // Trims the top row once over 500. Rows trimmed this way are not reflected in
            // renderedCount or windowSource, so LoadOlder does not bring them back.
            if (entries.contentContainer.childCount > MAX_ROWS)
                entries.RemoveAt(0);
            empty.style.display = DisplayStyle.None;
            ScrollToNewest();
        }

        private void OnRepeated(CombatLogEntry _entry)
        {
            if (_entry.tab != selected) return;

            // Linear search by reference; an entry whose row is not mounted is ignored.
            foreach (VisualElement child in entries.contentContainer.Children())
            {
                if (child is CombatLogEntryView view && view.Entry == _entry)
                {
                    view.Refresh();
                    return;
                }
            }
        }

        private void ScrollToNewest()
        {
            if (!followNewest) return;
            entries.verticalScroller.value = entries.verticalScroller.highValue;
        }

        private void Listen(bool _on)
        {
            // With no log nothing is attached, so the flag is reset to match.
            if (log == null)
            {
                listening = false;
                return;
            }
            // Guards against double subscription or unsubscribing twice.
            if (_on == listening) return;

            if (_on)
            {
                log.onAdded += OnAdded;
                log.onRepeated += OnRepeated;
            }
            else
            {
                log.onAdded -= OnAdded;
                log.onRepeated -= OnRepeated;
            }
            listening = _on;
        }
        private void OnWindowClosed()
        {
            Listen(false);
            BlurFocus();
        }

        /// <summary>Drop focus held by an element inside this window.</summary>
        private void BlurFocus()
        {
            Focusable focused = focusController?.focusedElement;
            // Only blurs focus held inside this window, leaving focus elsewhere untouched.
            if (focused is VisualElement element && Contains(element))
                focused.Blur();
        }
    }
}
