/*
 * Renders the pre-match fill banner from a `FillBannerModel` each frame. `Render` first picks a
 * state (Hidden, Counting, Final or Fight), and `Show` turns whole parts of the tree on or off for
 * it. In a filling state it then updates the progress track, the seat rows, the seconds label and
 * the joined count. Seat rows and team rows are rebuilt only when a string key built from their
 * groups changes. The cached `ShownSeconds`/`ShownFound` values skip label writes until a state
 * change resets them. Texts go through `T`, and the count is split into three labels around a
 * marker, so the joined number can be styled apart from the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    // Pre-match fill UI. Display only: `Render` diffs a model and keeps the
    // element tree untouched while nothing changed.
    [UxmlElement]
    public partial class FillBanner : VisualElement
    {
        public const string CLASS_ROOT = "fillBanner";
        public const string CLASS_FINAL = CLASS_ROOT + "--final";
        public const string CLASS_GROUP = CLASS_ROOT + "_group";

        public const string LBL_TITLE = "general.matchmaking.fill.title";
        public const string LBL_STARTS_IN = "general.matchmaking.fill.startsIn";
        public const string LBL_COUNT_NEEDED = "general.matchmaking.fill.countNeeded";
        public const string LBL_COUNT_MET = "general.matchmaking.fill.countMet";
        public const string LBL_DETAILS = "general.matchmaking.fill.details";
        public const string LBL_MOVE = "general.matchmaking.fill.move";
        public const string LBL_GO = "general.matchmaking.fill.go";
        public const string LBL_MODE_MAP = "general.matchmaking.fill.modeMap";
        public const string CLASS_TEAM_MODE = CLASS_ROOT + "--teams";

        /// <summary>
        /// Passed to the translation as the joined value, so that `SetCount` can find where the
        /// number lands in the translated pattern and split the text around it.
        /// </summary>
        private const string MARK = "\u0001";

        private readonly VisualElement glass;
        private readonly VisualElement center;
        private readonly VisualElement window;
        private readonly UnityEngine.UIElements.Label secs;
        private readonly VisualElement trackFill;
        private readonly VisualElement slotRow;
        private readonly VisualElement teamsRow;
        private readonly VisualElement countRow;
        private readonly VisualElement legendRow;
        private readonly Label countPre;
        private readonly Label countNum;
        private readonly Label countPost;
        private readonly Label details;
        private readonly Label go;

        public FillBannerState State { get; private set; }

        /// <summary>
        /// -1 makes the next comparison in `Render` differ, so the label is rewritten. `Show` sets
        /// it back to -1 on every state change.
        /// </summary>
        public int ShownSeconds { get; private set; } = -1;

        public int ShownFound { get; private set; } = -1;

        public string SecondsText => secs.text;

        /// <summary>
        /// Reads as one string, although the number sits in its own label between the two text
        /// halves.
        /// </summary>
        public string CountText => countPre.LabelText + countNum.LabelText + countPost.LabelText;

        public string DetailsText => details.LabelText;

        public string GoText => go.LabelText;

        public bool TeamMode { get; private set; }

        /// <summary>
        /// Builds a fresh list on every read by querying the current team row elements. It is empty
        /// while the banner is not in team mode.
        /// </summary>
        public IReadOnlyList< FillTeamRow > TeamRows
        {
            get
            {
                List< FillTeamRow > rows = new List< FillTeamRow >();
                teamsRow.Query< FillTeamRow >().ForEach(row => rows.Add(row));
                return rows;
            }
        }

        /// <summary>
        /// The concatenated group keys from the last slot build. Null means nothing is built, so
        /// the next `RenderSlots` call always rebuilds.
        /// </summary>
        private string slotsKey;

        private string teamsKey;

        private string mode;

        private string map;

        // Reused one-element list for the free-for-all row.
        private readonly FillSlotGroup[] ffa = new FillSlotGroup[1];

        public IReadOnlyList< FillSlotState > SlotStates
        {
            get
            {
                List< FillSlotState > states = new List< FillSlotState >();
                slotRow.Query< FillSlot >().ForEach(slot => states.Add(slot.State));
                return states;
            }
        }

        public FillBanner()
        {
            // Every named lookup below depends on the element names in this UXML asset, so the
            // asset must be cloned in before the queries run.
            Resources.Load< VisualTreeAsset >("2D/UI/Components/Extended/Matchmaking/FillBanner/FillBanner")
                .CloneTree(this);
            AddToClassList(CLASS_ROOT);

            glass = this.Q< VisualElement >("FillGlass");
            center = this.Q< VisualElement >("FillCenter");
            window = this.Q< VisualElement >("FillWindow");
            secs = this.Q< UnityEngine.UIElements.Label >("FillSecs");
            trackFill = this.Q< VisualElement >("FillTrackFill");
            slotRow = this.Q< VisualElement >("FillSlots");
            teamsRow = this.Q< VisualElement >("FillTeams");
            countRow = this.Q< VisualElement >("FillCount");
            legendRow = this.Q< VisualElement >("FillLegend");
            countPre = this.Q< Label >("FillCountPre");
            countNum = this.Q< Label >("FillCountNum");
            countPost = this.Q< Label >("FillCountPost");
            details = this.Q< Label >("FillDetails");
            go = this.Q< Label >("FillGo");

            BuildLegend();

            // The banner is an overlay: whatever sits behind it keeps clicks.
            pickingMode = PickingMode.Ignore;
            // Applies to the cloned tree only. Groups and slots created later set
            // `PickingMode.Ignore` themselves.
            this.Query< VisualElement >().ForEach(element => element.pickingMode = PickingMode.Ignore);
            focusable = false;

            SetTeamMode(false);
            SetDetails(null, null);
            // `Show` never returns early for Hidden, so this call always applies the hidden
            // display, whatever `State` starts as.
            Show(FillBannerState.Hidden);
        }

        public void Render(FillBannerModel _model, bool _fight)
        {
            // Example: visible with final set gives Final, visible alone gives Counting, and not
            // visible with `_fight` gives Fight. Anything else is Hidden.
            FillBannerState next = _model.visible
                ? _model.final ? FillBannerState.Final : FillBannerState.Counting
                : _fight ? FillBannerState.Fight : FillBannerState.Hidden;
            Show(next);
            // Hidden and Fight stop here, so the track, rows, seconds and count keep their last
            // values until filling resumes.
            if (next != FillBannerState.Counting && next != FillBannerState.Final)
            {
                return;
            }
            // Example: remaining 0.25 gives a track 25% wide. Values outside 0..1 are clamped
            // first.
            trackFill.style.width = Length.Percent(Mathf.Clamp01(_model.remaining) * 100f);

            // How the row is drawn follows the mode alone.
            bool teams = _model.teams != null && _model.teams.Length > 0;
            if (teams != TeamMode)
            {
                SetTeamMode(teams);
                // Forces the count to be rewritten when free-for-all comes back, even if the
                // joined number did not change while teams were shown.
                ShownFound = -1;
            }
            if (teams)
            {
                RenderTeams(_model.teams);
            }
            else
            {
                ffa[0] = _model.slots;
                RenderSlots(ffa);
            }

            int seconds = _model.secondsLeft;
            if (ShownSeconds != seconds)
            {
                ShownSeconds = seconds;
                // Final shows a bare number such as "3", while Counting uses the clock format.
                // Moving from Counting to Final at the same second still reformats, because `Show`
                // reset `ShownSeconds`.
                secs.text = next == FillBannerState.Final ? Num(ShownSeconds) : PauseOverlay.Clock(ShownSeconds);
            }

            // Team mode keeps the count untouched: its join numbers live in each team's row.
            if (!teams && ShownFound != _model.found)
            {
                ShownFound = _model.found;
                SetCount(_model.slots);
            }
        }

        public void RenderSlots(IReadOnlyList< FillSlotGroup > _groups)
        {
            // Example: one FFA group with 2 joined, 4 needed and 8 capacity gives the key
            // "-1:2/4/8;".
            string key = "";
            for (int i = 0; i < _groups.Count; i++)
            {
                key += _groups[ i ].Key + ";";
            }
            if (key == slotsKey)
            {
                return;
            }
            // True only if an earlier build exists. On the first build, `Render` writes the count
            // through its `ShownFound` check.
            bool first = slotsKey != null;
            slotsKey = key;

            slotRow.Clear();
            for (int i = 0; i < _groups.Count; i++)
            {
                VisualElement group = new VisualElement { pickingMode = PickingMode.Ignore };
                group.AddToClassList(CLASS_GROUP);
                // Each group gets `capacity` slots, and `StateAt` orders them as joined, then
                // needed, then open.
                for (int j = 0; j < _groups[ i ].capacity; j++)
                {
                    group.Add(new FillSlot(_groups[ i ].StateAt(j)));
                }
                slotRow.Add(group);
            }

            // On a later regroup the first group refreshes the count.
            if (first && _groups.Count > 0)
            {
                // Needed or capacity can change while found stays the same. `Render` would then
                // skip the count, so it is refreshed here from the new first group.
                SetCount(_groups[ 0 ]);
            }
        }

        /// <summary>
        /// Uses the same key scheme as `RenderSlots` and builds one `FillTeamRow` per team. No
        /// count text is written in this mode.
        /// </summary>
        public void RenderTeams(IReadOnlyList< FillSlotGroup > _teams)
        {
            string key = "";
            for (int i = 0; i < _teams.Count; i++)
            {
                key += _teams[ i ].Key + ";";
            }
            if (key == teamsKey)
            {
                return;
            }
            teamsKey = key;

            teamsRow.Clear();
            for (int i = 0; i < _teams.Count; i++)
            {
                teamsRow.Add(new FillTeamRow(_teams[ i ]));
            }
        }

        // With either half missing the line falls back to the move text.
        public void SetDetails(string _mode, string _map)
        {
            mode = _mode;
            map = _map;
            ApplyDetails();
        }

        /// <summary>
        /// The template follows `TeamMode`, which is why `SetTeamMode` calls this again after each
        /// switch.
        /// </summary>
        private void ApplyDetails()
        {
            details.LabelText = string.IsNullOrEmpty(mode) || string.IsNullOrEmpty(map)
                ? T(LBL_MOVE)
                : TeamMode
                    ? T(LBL_MODE_MAP, ("mode", mode), ("map", map))
                    : T(LBL_DETAILS, ("mode", mode), ("map", map));
        }

        private void SetTeamMode(bool _teams)
        {
            TeamMode = _teams;
            EnableInClassList(CLASS_TEAM_MODE, _teams);
            Display(teamsRow, _teams);
            Display(slotRow, !_teams);
            Display(countRow, !_teams);
            Display(legendRow, !_teams);
            // The hidden row is emptied and its key nulled, so switching back always rebuilds it
            // from the next model.
            if (_teams)
            {
                slotRow?.Clear();
                slotsKey = null;
            }
            else
            {
                teamsRow?.Clear();
                teamsKey = null;
            }
            // `ApplyDetails` must run after `TeamMode` is set, because it reads that flag.
            if (details != null)
            {
                ApplyDetails();
            }
        }

        private void Show(FillBannerState _state)
        {
            // A repeated non-Hidden state skips all display work. Hidden always reapplies it.
            if (_state == State && _state != FillBannerState.Hidden)
            {
                return;
            }
            FillBannerState previous = State;
            State = _state;

            if (previous != _state)
            {
                ShownSeconds = -1;
                ShownFound = -1;
            }

            bool filling = _state == FillBannerState.Counting || _state == FillBannerState.Final;
            Display(this, _state != FillBannerState.Hidden);
            Display(glass, filling);
            Display(center, filling);
            Display(go, _state == FillBannerState.Fight);
            window.EnableInClassList(CLASS_FINAL, _state == FillBannerState.Final);
            // The go text is translated only in Fight. Every other state leaves the label empty.
            go.LabelText = _state == FillBannerState.Fight ? T(LBL_GO) : "";
            if (!filling)
            {
                secs.text = "";
            }
        }

        private void SetCount(FillSlotGroup _slots)
        {
            // Example: with the pattern "{{joined}} / {{capacity}}" and capacity 8, this yields
            // MARK + " / 8".
            string pattern = _slots.MinimumMet
                ? T(LBL_COUNT_MET, ("joined", MARK), ("capacity", Num(_slots.capacity)))
                : T(LBL_COUNT_NEEDED, ("joined", MARK), ("needed", Num(_slots.needed)), ("capacity", Num(_slots.capacity)));

            // Split WITHOUT trimming: a translation's own surrounding spaces
            // ("{{joined}} / {{capacity}}") are what keeps the two amounts apart.
            int mark = pattern.IndexOf(MARK, StringComparison.Ordinal);
            // With no marker, for example when the key itself comes back untranslated, the prefix
            // is empty. The number then comes first, and the whole pattern follows after a space.
            countPre.LabelText = mark < 0 ? "" : Keep(pattern.Substring(0, mark));
            countNum.LabelText = Num(_slots.joined);
            countPost.LabelText = Keep(mark < 0 ? " " + pattern : pattern.Substring(mark + MARK.Length));
        }

        // USS trims the whitespace at the edges of a whole Label too, so edge
        // spaces are swapped for no-break spaces before they go into one.
        internal static string Keep(string _part)
        {
            // Null and empty strings are returned as they are.
            if (string.IsNullOrEmpty(_part))
            {
                return _part;
            }
            if (_part[ 0 ] == ' ')
            {
                _part = '\u00A0' + _part.Substring(1);
            }
            if (_part[ _part.Length - 1 ] == ' ')
            {
                _part = _part.Substring(0, _part.Length - 1) + '\u00A0';
            }
            return _part;
        }

        private void BuildLegend()
        {
            VisualElement legend = this.Q< VisualElement >("FillLegend");
            if (legend == null)
            {
                return;
            }
            foreach (VisualElement child in legend.Children())
            {
                // Children without a pip element get no slot. A child with neither the joined nor
                // the needed class shows the open state.
                VisualElement pip = child.Q< VisualElement >(null, "fillBanner_legendPip");
                if (pip == null)
                {
                    continue;
                }
                FillSlotState state = child.ClassListContains("fillBanner_legend--joined")
                    ? FillSlotState.Joined
                    : child.ClassListContains("fillBanner_legend--needed")
                        ? FillSlotState.Needed
                        : FillSlotState.Open;
                pip.Add(new FillSlot(state));
            }
        }

        private static string Num(int _n)
        {
            // Invariant culture keeps the digits and format the same whatever the current locale
            // is.
            return _n.ToString(CultureInfo.InvariantCulture);
        }

        // Translates through LabelManager, falling back to the key itself.
        internal static string T(string _key, params (string k, string v)[] _values)
        {
            // When a placeholder name is passed twice, the later value wins.
            Dictionary< string, string > values = new Dictionary< string, string >();
            foreach ((string k, string v) in _values)
            {
                values[ k ] = v;
            }
            return LabelManager.Translate(_key, values, _key);
        }

        private static void Display(VisualElement _element, bool _show)
        {
            // Elements the UXML does not provide are silently skipped.
            if (_element == null)
            {
                return;
            }
            DisplayStyle display = _show ? DisplayStyle.Flex : DisplayStyle.None;
            // The style is written only when it differs, so repeated calls with the same value
            // change nothing.
            if (_element.style.display != display)
            {
                _element.style.display = display;
            }
        }
    }
}
