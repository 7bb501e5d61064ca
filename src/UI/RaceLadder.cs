/*
 * Builds a UI Toolkit panel that shows one race's progress ladder: a list of races, a header for
 * the shown race, a column of level rows carrying nodes and milestones, and a detail pane for one
 * selected node. Callers may preselect with Select, then pass perk states, stored saves, counters
 * and ruleset to Show. Every later change of race or node goes through Redraw, which clears and
 * rebuilds all four areas from those stored inputs. Row heights live in rowHeight and are applied
 * as min-height, optionally stretched to fill the scroll viewport. Two geometry callbacks refit
 * the rows and re-place the progress line whenever layout changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class RaceLadder : VisualElement
    {
        /// <summary>
        /// Smallest row height in pixels. It is also the fallback whenever no usable viewport
        /// height is known, and the floor StretchedRowHeight never goes below.
        /// </summary>
        public const float ROW_HEIGHT = 50f;

        /// <summary>
        /// Named parts of the cloned template, each looked up once in the constructor.
        /// </summary>
        private readonly VisualElement tab;
        private readonly UnityEngine.UIElements.Label listHeading;
        private readonly UnityEngine.UIElements.Label listCount;
        private readonly ScrollView list;
        private readonly VisualElement head;
        private readonly ScrollView ladderScroll;
        private readonly VisualElement rows;
        private readonly ScrollView detail;
        private readonly UnityEngine.UIElements.Label scope;

        /// <summary>
        /// Height currently applied to every row. It starts at ROW_HEIGHT, so a first FitRows that
        /// also yields ROW_HEIGHT returns early without touching anything.
        /// </summary>
        private float rowHeight = ROW_HEIGHT;
        /// <summary>
        /// Last viewport height handed to FitRows. It stays NaN until the first call, and while NaN
        /// the rows callback's refit resolves to ROW_HEIGHT.
        /// </summary>
        private float viewHeight = float.NaN;
        /// <summary>
        /// Row containers from the last DrawRows, in ladder order. PlaceLine reads index i as level
        /// i + 1.
        /// </summary>
        private readonly List<VisualElement> rowElements = new List<VisualElement>();

        /// <summary>
        /// Race to draw. Redraw replaces it with the first known race when this one is null or not
        /// known.
        /// </summary>
        private CustomizableRace? race;
        /// <summary>
        /// Perk ID of the selected node. Redraw clears it whenever the drawn race differs from the
        /// previous value of race.
        /// </summary>
        private int? selected;
        /// <summary>
        /// Inputs stored by Show and reused by every later redraw. While perks is null, Redraw
        /// clears the panel and draws nothing.
        /// </summary>
        private Dictionary<int, PerkState> perks;
        private IReadOnlyDictionary<int, PerkSave> stored;
        private LifetimeCounters counters;
        private MatchRulesetType? ruleset;
        /// <summary>
        /// Whether rows grow to fill the viewport instead of staying at ROW_HEIGHT.
        /// </summary>
        private bool stretchRows;

        /// <summary>
        /// Ladder last drawn by DrawRows. PlaceLine reads its level and minutes, so the line can be
        /// re-placed on layout changes without a redraw.
        /// </summary>
        private RaceLadderView drawn;
        /// <summary>
        /// Line segments and the current-position markers are recreated on each DrawRows. hereGlow
        /// and hereDot stay null when the ladder level is below 1.
        /// </summary>
        private VisualElement lineLive;
        private VisualElement lineRest;
        private VisualElement hereGlow;
        private VisualElement hereDot;

        /// <summary>
        /// Partly transparent grey used for the stripes on undiscovered races.
        /// </summary>
        static readonly Color HatchGrey = new Color32(0x87, 0x88, 0x83, 0x4D);

        public RaceLadder()
        {
            // The template has to be cloned into this element before the Q lookups below, since
            // they search its children by name.
            Resources.Load<VisualTreeAsset>(
                    "2D/UI/Components/Extended/Research/RaceLadder/RaceLadder"
                )
                .CloneTree(this);

            tab = this.Q<VisualElement>("Tab");
            listHeading = this.Q<UnityEngine.UIElements.Label>("ListHeading");
            listCount = this.Q<UnityEngine.UIElements.Label>("ListCount");
            list = this.Q<ScrollView>("List");
            head = this.Q<VisualElement>("Head");
            ladderScroll = this.Q<ScrollView>("LadderScroll");
            rows = this.Q<VisualElement>("Rows");
            detail = this.Q<ScrollView>("DetailScroll");
            scope = this.Q<UnityEngine.UIElements.Label>("Scope");

            AddToClassList("raceLadderHost");
            style.flexGrow = 1f;

            new GildedSurface(head, head).AddToClassList("raceLadder_headSurface");

            // Every resize of the visible scroll area refits the rows to the new height, and
            // FitRows records that height in viewHeight.
            ladderScroll
                .contentViewport
                .RegisterCallback<GeometryChangedEvent>(e => FitRows(e.newRect.height));

            rows
                .RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // A wider column wraps text into more height.
                    if (stretchRows)
                        FitRows(viewHeight);

                    // FitRows re-places the line only when the row height changes. This
                    // unconditional call covers layout changes that move rows without changing
                    // rowHeight.
                    PlaceLine();
                });
        }

        /// <summary>
        /// Measures the rows as currently laid out and delegates. When measurement isn't possible,
        /// the content heights are null.
        /// </summary>
        public void FitRows(float _viewHeight)
        {
            FitRows(_viewHeight, MeasuredRows());
        }

        public void FitRows(float _viewHeight, IReadOnlyList<float> _contentHeights)
        {
            // The height is recorded even when nothing changes, so the rows callback can refit
            // later using it.
            viewHeight = _viewHeight;
            // A stretched height is used only when stretching is on and the height is a positive
            // number. Otherwise the rows fall back to ROW_HEIGHT.
            float height = stretchRows && !float.IsNaN(_viewHeight) && _viewHeight > 0f
                ? StretchedRowHeight(_viewHeight, _contentHeights)
                : ROW_HEIGHT;

            // Skipping near-equal heights stops the geometry callbacks from restyling rows on
            // every pass.
            if (Mathf.Approximately(height, rowHeight))
                return;

            rowHeight = height;

            // Uses min-height rather than height, so a row whose content is taller than rowHeight
            // still grows past it.
            foreach (VisualElement element in rowElements)
                element.style.minHeight = rowHeight;

            PlaceLine();
        }

        /// <summary>
        /// Finds the largest whole-pixel row height, never below ROW_HEIGHT, at which ten rows fit
        /// the viewport, where each row takes the larger of that height and its own content height.
        /// For a 700 view with all content 40, the result is 70, because ten rows of 70 sum to
        /// exactly 700. If one row holds 120, 9h + 120 must not exceed 700, so it steps down to 64.
        /// For a 400 view, the start of 40 is already below ROW_HEIGHT, so it returns 50.
        /// </summary>
        public static float StretchedRowHeight(float _viewHeight, IReadOnlyList<float> _contentHeights)
        {
            if (float.IsNaN(_viewHeight) || _viewHeight <= 0f)
                return ROW_HEIGHT;

            // Only the first ten content heights are read. Missing, NaN or absent entries count as
            // 0, so only the candidate height applies to those rows.
            int count = 10;

            float Total(float _h)
            {
                float sum = 0f;

                for (int i = 0; i < count; i++)
                {
                    float content = _contentHeights != null && i < _contentHeights.Count
                                    && !float.IsNaN(_contentHeights[i])
                        ? _contentHeights[i]
                        : 0f;

                    sum += Mathf.Max(_h, content);
                }

                return sum;
            }

            // Starts from an even share of the view and steps down one pixel at a time until the
            // sum fits.
            float fit = Mathf.Floor(_viewHeight / count);

            // The loop stops at ROW_HEIGHT even if the rows still overflow, and Max then keeps the
            // result from dropping below it.
            while (fit > ROW_HEIGHT && Total(fit) > _viewHeight)
                fit--;

            return Mathf.Max(ROW_HEIGHT, fit);
        }

        /// <summary>
        /// Gives each row's outer content height, taken from its tallest child cell as layout
        /// height plus top and bottom margins. It returns null when there are no rows, when any
        /// cell isn't laid out yet (NaN height), or when a row's tallest cell is zero or less. In
        /// those cases StretchedRowHeight treats all content as zero.
        /// </summary>
        private List<float> MeasuredRows()
        {
            if (rowElements.Count == 0)
                return null;

            var heights = new List<float>(rowElements.Count);

            foreach (VisualElement row in rowElements)
            {
                float max = 0f;

                foreach (VisualElement cell in row.Children())
                {
                    float height = cell.layout.height;

                    if (float.IsNaN(height))
                        return null;

                    float top = cell.resolvedStyle.marginTop;
                    float bottom = cell.resolvedStyle.marginBottom;
                    max = Mathf.Max(max, height + (float.IsNaN(top) ? 0f : top) + (float.IsNaN(bottom) ? 0f : bottom));
                }

                if (max <= 0f)
                    return null;

                heights.Add(max);
            }

            return heights;
        }

        /// <summary>
        ///     Preselect a race, and optionally a node.
        ///
        ///     The node only stays selected if it belongs to the race that <see cref="Show" /> draws.
        /// </summary>
        public void Select(CustomizableRace? _race, int? _perkID = null)
        {
            // Nothing is drawn here; the values take effect at the next Show or redraw.
            race = _race;
            selected = _perkID;
        }

        /// <summary>
        /// After a redraw, this is the race actually drawn, which can differ from the one passed to
        /// Select if that race wasn't known.
        /// </summary>
        public CustomizableRace? ShownRace => race;

        /// <summary>
        /// Raised only from ChooseRace, after the panel has redrawn for the new race. Select and
        /// Show never raise it.
        /// </summary>
        public event Action<CustomizableRace> onRaceChanged;

        public bool StretchRows
        {
            get => stretchRows;
            set
            {
                if (stretchRows == value)
                    return;

                stretchRows = value;
                // Refits immediately from the viewport's current layout height. Before the first
                // layout that height can be NaN, and FitRows then falls back to ROW_HEIGHT.
                FitRows(ladderScroll.contentViewport.layout.height);
            }
        }

        public float RowHeight => rowHeight;

        /// <summary>
        ///     Draw one race.
        /// </summary>
        public void Show(
            Dictionary<int, PerkState> _perks,
            IReadOnlyDictionary<int, PerkSave> _stored,
            LifetimeCounters _counters,
            MatchRulesetType? _ruleset)
        {
            // These inputs are kept so that choosing another node or race can redraw without the
            // caller passing them again.
            perks = _perks;
            stored = _stored;
            counters = _counters;
            ruleset = _ruleset;
            Redraw();
        }

        /// <summary>
        /// Clears and rebuilds the list, head, rows and detail. At each missing input it returns
        /// early and leaves the remaining areas empty.
        /// </summary>
        private void Redraw()
        {
            list.Clear();
            head.Clear();
            rows.Clear();
            detail.Clear();

            if (perks == null)
                return;

            List<RaceEntryView> entries = RaceProgressModel.Races(perks, stored);
            // Prefers the current race if the model lists it as known, and otherwise falls back to
            // the first known race. With no known races, nothing past the clears is drawn.
            RaceEntryView entry = entries.Find(_e => _e.known && _e.race == race) ?? entries.Find(_e => _e.known);

            if (entry == null)
                return;

            // The selected node is kept only while the shown race stays the same.
            if (race != entry.race)
                selected = null;

            // race is overwritten only after the comparison above, which needs the old value to
            // decide whether the selection survives.
            race = entry.race;
            // The list is drawn before the ladder is fetched, so it still appears when the ladder
            // comes back null.
            DrawList(entries);

            RaceLadderView ladder = RaceProgressModel.Ladder(entry.race, perks, stored, counters);

            if (ladder == null)
                return;

            DrawHead(ladder);
            DrawRows(ladder);

            RaceNodeView node = null;

            // The stored ID is checked against the root first, then against the ladder nodes. An
            // ID that matches neither falls through to the model's default selection.
            if (selected != null)
                node = selected == ladder.root.perkID
                    ? ladder.root
                    : ladder.nodes.Find(_n => _n.perkID == selected);

            node ??= RaceProgressModel.DefaultSelection(ladder);
            // selected is written back, so it holds the node actually shown, or null if the
            // default selection is null too.
            selected = node?.perkID;

            // Runs after DrawRows, because it looks up the chips that DrawRows has just added to
            // rows.
            MarkSelected();
            DrawDetail(ladder, node);
        }

        private void DrawList(List<RaceEntryView> _races)
        {
            // For 7 entries with 5 known, the count reads "5 / 7 discovered" and the hidden
            // heading reads "Hidden · 2".
            int known = _races.FindAll(_e => _e.known).Count;

            listHeading.text = Tr("general.race.listHeading", "Races").ToUpperInvariant();
            listCount.text = Tr(
                "general.race.discovered",
                $"{known} / {_races.Count} discovered",
                ("known", known.ToString()),
                ("total", _races.Count.ToString()));

            // Known races come first in model order, then a heading, then one anonymous row per
            // unknown race.
            foreach (RaceEntryView e in _races)
            {
                if (e.known)
                    list.Add(KnownRace(e));
            }

            int hidden = _races.Count - known;

            // With every race known, no hidden heading or placeholder rows are added.
            if (hidden == 0)
                return;

            var hiddenHead = new VisualElement();
            hiddenHead.AddToClassList("raceLadder_hiddenHead");
            hiddenHead.Add(
                Text(Tr("general.race.hiddenHeading", $"Hidden · {hidden}", ("count", hidden.ToString())).ToUpperInvariant())
            );
            hiddenHead.Add(Badge("general.race.unknownName", false));
            list.Add(hiddenHead);

            foreach (RaceEntryView e in _races)
            {
                if (!e.known)
                    list.Add(UnknownRace());
            }
        }

        /*
            A race nobody has found is listed in the same shape, greyed and hatched, with "???" as
            its name.
        */
        private VisualElement UnknownRace()
        {
            // The placeholder registers no callbacks and is not focusable, so it cannot be chosen.
            var row = new VisualElement();
            row.AddToClassList("raceLadder_race");
            row.AddToClassList("raceLadder_race--unknown");

            var ico = new VisualElement();
            ico.AddToClassList("raceLadder_raceIcon");
            ico.Add(new HatchOverlay { StripeColor = HatchGrey });
            ico.Add(Text("?"));
            row.Add(ico);

            var body = Box("raceLadder_raceBody");
            var name = Box("raceLadder_raceName");
            name.Add(Text(Tr("general.race.unknownName", "???")));
            body.Add(name);
            body.Add(Text(Tr("general.race.unknownHint", "Not yet discovered"),
                "raceLadder_text--secondary", "raceLadder_text--small", "raceLadder_raceLine"));
            row.Add(body);

            return row;
        }

        private VisualElement KnownRace(RaceEntryView _e)
        {
            // Made focusable so keyboard or gamepad navigation can reach it and raise
            // NavigationSubmitEvent.
            var row = new VisualElement { focusable = true };
            row.AddToClassList("raceLadder_race");
            row.AddToClassList("raceLadder_race--known");
            // The selected style compares against race, which Redraw has already settled before
            // calling DrawList.
            row.EnableInClassList("raceLadder_race--selected", _e.race == race);
            row.userData = _e.race;

            var icon = new VisualElement();
            icon.AddToClassList("raceLadder_raceIcon");
            icon.style.backgroundImage = _e.icon;
            row.Add(icon);

            VisualElement body = Box("raceLadder_raceBody");
            VisualElement name = Box("raceLadder_raceName");
            name.Add(Text(RaceProgressText.RaceName(_e.race)));

            if (_e.isNew)
                name.Add(Badge("general.race.new", true));

            body.Add(name);
            body.Add(Text(RaceProgressText.ListLine(_e),
                "raceLadder_text--secondary", "raceLadder_text--small", "raceLadder_raceLine"));
            // The bar is full at the maximum level; otherwise it shows the share of minutes in the
            // current level.
            body.Add(Bar(Fraction(_e.minutesInLevel, _e.minutesForLevel, _e.level >= _e.maxLevel),
                "raceLadder_bar--list"));
            row.Add(body);

            // The race is copied into a local so each row's callbacks capture their own value.
            CustomizableRace raceValue = _e.race;
            row.RegisterCallback<ClickEvent>(_ => ChooseRace(raceValue));
            row.RegisterCallback<NavigationSubmitEvent>(_ => ChooseRace(raceValue));

            return row;
        }

        /*
            Choosing a race redraws the ladder for it and tells the caller, which may refetch the
            stored perks for that race.
        */
        private void ChooseRace(CustomizableRace _race)
        {
            // Choosing the race already shown does nothing: there is no sound, no redraw and no
            // event.
            if (race == _race)
                return;

            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);

            race = _race;
            selected = null;
            // The ladder scroll is reset so the new race's ladder opens at its top.
            ladderScroll.scrollOffset = Vector2.zero;
            Redraw();
            // Invoked after the redraw, so a handler sees the new ShownRace and may call Show with
            // fresh data, which redraws again.
            onRaceChanged?.Invoke(_race);
        }

        private void DrawHead(RaceLadderView _l)
        {
            // The root icon sits in the head, not in the rows, so selecting the root through it
            // marks no chip.
            var icon = new VisualElement { focusable = true };
            icon.AddToClassList("raceLadder_headIcon");
            icon.style.backgroundImage = _l.root.icon;

            int rootID = _l.root.perkID;
            icon.RegisterCallback<ClickEvent>(_ => Choose(rootID));
            icon.RegisterCallback<NavigationSubmitEvent>(_ => Choose(rootID));

            head.Add(icon);

            VisualElement body = Box("raceLadder_headBody");
            body.Add(Text(RaceProgressText.RaceName(_l.race).ToUpperInvariant(), "raceLadder_headName"));

            string rootName = LabelManager.Translate(_l.root.nameKey, _l.root.nameKey);
            string levelText = RaceProgressText.Level(_l.level, _l.maxLevel);

            PerkDefinition.gamePerkDefinitionsDict.TryGetValue(rootID, out PerkDefinition rootDefinition);
            // Only the first effect line of the root at the current level goes into the header
            // line. With no effect lines, the shorter variant without an effect is used.
            List<string> activeEffect = RaceProgressModel.Effect(rootDefinition, _l.level);
            string line;
            if (activeEffect.Count > 0)
                line = Tr(
                    "general.race.rootLineEffect",
                    $"{rootName} · {levelText} · {activeEffect[0]}",
                    ("root", rootName),
                    ("level", levelText),
                    ("effect", activeEffect[0]));
            else
                line = Tr(
                    "general.race.rootLine",
                    $"{rootName} · {levelText}",
                    ("root", rootName),
                    ("level", levelText));

            body.Add(Text(line, "raceLadder_headLine"));

            var progress = new XPBar { ShowText = true };
            progress.AddToClassList("raceLadder_headBar");

            // At the maximum level the bar shows 1 of 1. Otherwise, for 12.7 of 30 minutes, it
            // shows 12 of 30, and the maximum is kept at 1 or more.
            bool headCapped = _l.level >= _l.maxLevel;
            progress.MaxValue = headCapped ? 1 : Mathf.Max(1, Mathf.RoundToInt(_l.minutesForLevel));
            progress.Current = headCapped ? 1 : Mathf.FloorToInt(_l.minutesInLevel);

            UnityEngine.UIElements.Label progressText = progress.Q<UnityEngine.UIElements.Label>("Text");

            // The bar's own text is replaced with the root-to-next text whenever the bar has a
            // label named Text.
            if (progressText != null)
                progressText.text = RaceProgressText.RootToNext(_l);

            body.Add(progress);
            head.Add(body);

            VisualElement stat = Box("raceLadder_headStat");
            stat.Add(Text(Tr("general.race.played", "Played").ToUpperInvariant(),
                "raceLadder_text--secondary", "raceLadder_text--small"));
            stat.Add(Text(RaceProgressText.Played(_l), "raceLadder_headStatValue"));

            // Once awakened, the stat shows the awakened state; before that it shows a countdown
            // label and value.
            if (_l.awakened)
            {
                stat.Add(Text(Tr("general.race.awakened", "Awakened").ToUpperInvariant(),
                    "raceLadder_headStatValue", "raceLadder_text--amber"));
            }
            else
            {
                stat.Add(Text(Tr("general.race.awakensIn", "Awakening in").ToUpperInvariant(),
                    "raceLadder_text--secondary", "raceLadder_text--small"));
                stat.Add(Text(RaceProgressText.AwakensIn(_l),
                    "raceLadder_headStatValue", "raceLadder_text--amber"));
            }

            head.Add(stat);
        }

        private void DrawRows(RaceLadderView _l)
        {
            // The ladder is stored so PlaceLine can run again from the geometry callback without a
            // redraw.
            drawn = _l;
            rowElements.Clear();

            // The line segments are added before the rows, so as earlier siblings they render
            // beneath the row content.
            lineLive = Box("raceLadder_line", "raceLadder_line--live");
            rows.Add(lineLive);
            lineRest = Box("raceLadder_line");
            rows.Add(lineRest);

            hereGlow = hereDot = null;

            // The current-position markers only exist from level 1 on, and PlaceLine skips them
            // while they are null.
            if (_l.level >= 1)
            {
                hereGlow = Box("raceLadder_hereGlow");
                rows.Add(hereGlow);
                hereDot = Box("raceLadder_here");
                rows.Add(hereDot);
            }

            foreach (RaceRowView row in _l.rows)
            {
                VisualElement built = Row(_l, row);
                rowElements.Add(built);
                rows.Add(built);
            }

            // On a fresh draw the rows have no layout yet, so this first placement uses estimated
            // centres. The rows callback re-places the line once real layout arrives.
            PlaceLine();
        }

        /*
            One line laid from the first level to the current progress, and the rest of it from
            there to the last level - not one stub per row.
        */
        private void PlaceLine()
        {
            if (drawn == null || lineLive == null || rowElements.Count == 0)
                return;

            int count = rowElements.Count;
            // Measured centres are used only when every row has a positive laid-out height.
            // Otherwise each centre is estimated as i * rowHeight plus half a row.
            bool measured = rowElements.TrueForAll(
                r => !float.IsNaN(r.layout.height) && r.layout.height > 0f);

            var centre = new float[count];

            for (int i = 0; i < count; i++)
                centre[i] = measured
                                ? rowElements[i].layout.y + rowElements[i].layout.height * 0.5f
                                : i * rowHeight + rowHeight * 0.5f;

            // Levels outside the rows are clamped to the first or last row centre.
            float Y(int _level) => centre[Mathf.Clamp(_level - 1, 0, count - 1)];

            // Below level 1 the live point sits at the first row, and at maximum level it sits at
            // the last row. In between it is interpolated: with centres 25, 75, 125, 175 and level
            // 3 with 15 of 60 minutes, it lands at 125 + 0.25 * 50 = 137.5.
            float live;
            if (drawn.level < 1)
                live = Y(1);
            else if (drawn.level >= drawn.maxLevel)
                live = Y(count);
            else
                live = Y(drawn.level) +
                       Fraction(drawn.minutesInLevel, drawn.minutesForLevel, false) *
                       (Y(drawn.level + 1) - Y(drawn.level));

            // The live segment runs from the first centre down to the live point, and the rest
            // runs from there to the last centre. Max keeps both heights from going negative.
            lineLive.style.top = Y(1);
            lineLive.style.height = Mathf.Max(0f, live - Y(1));

            lineRest.style.top = live;
            lineRest.style.height = Mathf.Max(0f, Y(count) - live);

            // Both markers follow the live point, offset upward by fixed pixel amounts.
            if (hereGlow != null)
                hereGlow.style.top = live - 10f;

            if (hereDot != null)
                hereDot.style.top = live - 5f;
        }

        private VisualElement Row(RaceLadderView _l, RaceRowView _row)
        {
            VisualElement built = Box("raceLadder_row");
            // New rows take the current fitted height, so a redraw doesn't reset stretched rows to
            // ROW_HEIGHT.
            built.style.minHeight = rowHeight;

            VisualElement left = Box("raceLadder_cell", "raceLadder_cell--left");

            // The left cell holds the deed chip when the row has one; otherwise it stays empty but
            // still takes its place in the row.
            if (_row.deed != null)
                left.Add(Chip(_row.deed, true));

            built.Add(left);

            UnityEngine.UIElements.Label minutes = Text(RaceProgressText.Minutes(_row.cumulativeMinutes), "raceLadder_rowMinutes");
            minutes.EnableInClassList("raceLadder_rowMinutes--reached", _row.reached);
            built.Add(minutes);

            VisualElement mid = Box("raceLadder_rowMid");

            // Roster-unlock and awakening rows draw a diamond bead, and every other row draws a
            // circle. Either bead is faint until its level is reached.
            bool diamond = _row.mark == RaceRowMark.RosterUnlock || _row.mark == RaceRowMark.Awakening;
            VisualElement bead = Box(diamond ? "raceLadder_diamond" : "raceLadder_circle");
            bead.EnableInClassList(diamond ? "raceLadder_diamond--faint" : "raceLadder_circle--faint",
                !_row.reached);
            bead.Add(Text(_row.level.ToString()));
            mid.Add(bead);
            built.Add(mid);

            VisualElement right = Box("raceLadder_cell", "raceLadder_cell--right");

            // A spine node takes precedence over any milestone mark on the same row. A row with
            // none of these cases keeps an empty right cell.
            if (_row.spine != null)
            {
                right.Add(Chip(_row.spine, false));
            }
            else if (_row.mark == RaceRowMark.RosterUnlock)
            {
                right.Add(UnlockMilestone(_row));
            }
            else if (_row.mark == RaceRowMark.Awakening)
            {
                right.Add(AwakeningMilestone(_l));
            }
            else if (_row.mark == RaceRowMark.Start)
            {
                right.Add(Text(RaceProgressText.Start(_l), "raceLadder_start"));
            }

            built.Add(right);

            return built;
        }

        /*
            A node is a chip with an icon in it.
        */
        private VisualElement Chip(RaceNodeView _n, bool _deed)
        {
            var chip = new VisualElement { focusable = true };
            chip.AddToClassList("raceLadder_chip");
            // Deed chips and spine chips share this builder. The _deed flag adds the deed style
            // and switches the body to condition lines.
            chip.AddToClassList(_n.reached ? "raceLadder_chip--on" : "raceLadder_chip--off");

            if (_deed)
                chip.AddToClassList("raceLadder_chip--deed");

            // The perk ID in userData is what MarkSelected compares against selected.
            chip.userData = _n.perkID;

            VisualElement icon = Box("raceLadder_chipIcon");
            icon.style.backgroundImage = _n.icon;
            icon.EnableInClassList("raceLadder_icon--dim", !_n.reached);
            chip.Add(icon);

            VisualElement body = Box("raceLadder_chipBody");
            VisualElement name = Box("raceLadder_chipName");
            name.Add(Text(LabelManager.Translate(_n.nameKey, _n.nameKey)));
            body.Add(name);

            var side = Box("raceLadder_chipSide");

            if (_deed)
            {
                body.Add(ConditionLines(_n));
                // Deed chips always show level over maximum, and show XP only once reached.
                side.Add(Text($"{_n.level} / {_n.maxLevel}", _n.reached ? "raceLadder_text--gold" : "raceLadder_text--secondary"));

                if (_n.reached)
                    side.Add(NodeXp(_n));
            }
            else if (_n.reached)
            {
                body.Add(Text(RaceProgressText.Level(_n.level, _n.maxLevel),
                    "raceLadder_chipLine", "raceLadder_text--gold"));
                side.Add(NodeXp(_n));
            }
            else
            {
                // An unreached node whose gate is reached shows level 0. Before that, it shows
                // when it opens.
                if (_n.gateReached)
                    body.Add(Text(RaceProgressText.Level(0, _n.maxLevel),
                        "raceLadder_chipLine", "raceLadder_text--secondary"));
                else
                    body.Add(Text(RaceProgressText.OpensAt(_n),
                        "raceLadder_chipLine", "raceLadder_text--secondary"));

                side.Add(Text($"0 / {_n.maxLevel}", "raceLadder_text--secondary"));
            }

            chip.Add(body);
            chip.Add(side);

            // When the node isn't reached, the second class is null, and Box skips it.
            chip.Add(Box("raceLadder_stub", _n.reached ? "raceLadder_stub--live" : null));

            // The ring ignores the pointer, so clicks land on the chip itself.
            VisualElement ring = Box("raceLadder_ring");
            ring.pickingMode = PickingMode.Ignore;
            chip.Add(ring);

            // The ID is copied into a local so each chip's callbacks capture their own node.
            int id = _n.perkID;
            chip.RegisterCallback<ClickEvent>(_ => Choose(id));
            chip.RegisterCallback<NavigationSubmitEvent>(_ => Choose(id));

            return chip;
        }

        private VisualElement ConditionLines(RaceNodeView _n)
        {
            VisualElement container = Box("raceLadder_condLines");

            foreach (RaceConditionView c in _n.conditions)
            {
                VisualElement line = Box("raceLadder_condLine");

                // A met condition gets the met mark and normal text. An unmet one gets a plain
                // mark and secondary text.
                line.Add(Box("raceLadder_mark", c.met ? "raceLadder_mark--met" : null));

                line.Add(Text(RaceProgressText.ConditionLine(c),
                    "raceLadder_condText", c.met ? null : "raceLadder_text--secondary"));

                container.Add(line);
            }

            return container;
        }

        private VisualElement UnlockMilestone(RaceRowView _row)
        {
            VisualElement panel = Box("raceLadder_mile", "raceLadder_mile--unlock");
            // The panel takes the done style once its row is reached.
            panel.EnableInClassList("raceLadder_mile--done", _row.reached);

            VisualElement text = Box("raceLadder_mileBody");
            text.Add(Text(Tr("general.race.mileUnlock", "Races unlocked").ToUpperInvariant(),
                "raceLadder_mileTitle"));
            text.Add(Text(RaceProgressText.RosterUnlock(_row), "raceLadder_mileLine"));
            panel.Add(text);

            // The loop variable race hides the field of the same name; only the unlocked race is
            // read here.
            foreach (CustomizableRace race in _row.unlocks)
            {
                if (!_row.knownUnlocks.Contains(race))
                {
                    // An undiscovered race shows as a hatched question mark.
                    VisualElement unknown = Box("raceLadder_portrait", "raceLadder_portrait--unknown");
                    unknown.Add(new HatchOverlay { StripeColor = HatchGrey });
                    unknown.Add(Text("?"));
                    panel.Add(unknown);
                    continue;
                }

                // A known race without a root definition is left out, with no portrait or
                // placeholder.
                if (!PerkDefinition.gamePerkDefinitionsDict.TryGetValue(RaceRules.RootOf(race), out PerkDefinition definition))
                    continue;

                var portrait = Box("raceLadder_portrait");
                portrait.style.backgroundImage = definition.icon;
                // Portraits stay dim until the milestone row is reached.
                portrait.EnableInClassList("raceLadder_icon--dim", !_row.reached);
                panel.Add(portrait);
            }

            return panel;
        }

        private VisualElement AwakeningMilestone(RaceLadderView _l)
        {
            VisualElement panel = Box("raceLadder_mile", "raceLadder_mile--awakening");
            // Done styling follows the ladder's awakened flag rather than the row's reached flag.
            panel.EnableInClassList("raceLadder_mile--done", _l.awakened);

            VisualElement text = Box("raceLadder_mileBody");
            text.Add(Text(Tr("general.race.mileAwakening", "Awakening").ToUpperInvariant(),
                "raceLadder_mileTitle"));
            text.Add(Text(RaceProgressText.Awakening(_l), "raceLadder_mileLine"));
            panel.Add(text);

            return panel;
        }

        /// <summary>
        /// Choosing the node already selected does nothing. Any other choice redraws the whole
        /// panel, which also re-marks chips and rebuilds the detail.
        /// </summary>
        private void Choose(int _perkID)
        {
            if (selected == _perkID)
                return;

            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);

            selected = _perkID;
            Redraw();
        }

        private void MarkSelected()
        {
            // Every chip under rows is updated. Chips whose userData isn't an int, and every chip
            // when selected is null, lose the selected style.
            rows
                .Query<VisualElement>(null, "raceLadder_chip")
                .ForEach(_c => _c.EnableInClassList(
                    "raceLadder_chip--selected",
                    _c.userData is int id && id == selected));
        }

        private void DrawDetail(RaceLadderView _l, RaceNodeView _n)
        {
            // With no node, the detail area stays empty after the Redraw clear.
            if (_n == null)
                return;

            // The lookup can leave definition null, and it is then passed on as is to Effect for
            // each level.
            PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_n.perkID, out PerkDefinition definition);

            // Root and Deed nodes have their own kicker text, and every other kind is labelled as
            // a path node.
            string kindText = _n.kind switch
                              {
                                  RaceNodeKind.Root => Tr("general.race.detail.root", "Race root"),
                                  RaceNodeKind.Deed => Tr(
                                      "general.race.detail.deed",
                                      $"Deed branch · hangs on level {_n.gateLevel}",
                                      ("level", _n.gateLevel.ToString())),
                                  _ => Tr(
                                      "general.race.detail.spine",
                                      $"Path node · hangs on level {_n.gateLevel}",
                                      ("level", _n.gateLevel.ToString()))
                              };

            detail.Add(Text(kindText.ToUpperInvariant(), "raceLadder_kicker"));

            VisualElement intro = Box("raceLadder_detailHead");

            VisualElement icon = Box("raceLadder_detailIcon");
            icon.style.backgroundImage = _n.icon;
            icon.EnableInClassList("raceLadder_icon--dim", !_n.reached);
            intro.Add(icon);

            VisualElement body = Box("raceLadder_headBody");
            body.Add(Text(LabelManager.Translate(_n.nameKey, _n.nameKey), "raceLadder_detailName"));

            VisualElement pill = Box("raceLadder_pill", _n.reached ? "raceLadder_pill--live" : null);
            pill.Add(Text(
                _n.reached
                    ? RaceProgressText.Level(_n.level, _n.maxLevel).ToUpperInvariant()
                    : Tr("general.race.detail.locked", "Locked").ToUpperInvariant()));
            body.Add(pill);

            intro.Add(body);
            detail.Add(intro);

            detail.Add(Section(Tr("general.race.detail.conditions", "Conditions"), null));

            // A node without conditions shows a single met row with no progress text and no bar.
            if (_n.conditions.Count == 0)
                detail.Add(ConditionRow(
                    Tr("general.race.detail.noConditions", "Always available"), "", true, -1f));

            foreach (RaceConditionView condition in _n.conditions)
                detail.Add(ConditionRow(condition.text, condition.progress, condition.met,
                    condition.isRootGate ? -1f : condition.fraction));

            bool root = _n.kind == RaceNodeKind.Root;
            detail.Add(Section(Tr("general.race.detail.levels", "Levels"),
                root
                    ? Tr("general.race.detail.levelsByTime", "by time played")
                    : Tr("general.race.detail.levelsByDoing", "by doing, not by time")));

            // Lists every level from 1 to the node's maximum. Levels at or below the node's
            // current level are styled as reached.
            for (int level = 1; level <= _n.maxLevel; level++)
            {
                List<string> effect = RaceProgressModel.Effect(definition, level);
                VisualElement row = Box("raceLadder_levelRow");
                row.EnableInClassList("raceLadder_levelRow--reached", _n.level >= level);

                VisualElement figure = Box("raceLadder_circle", _n.level >= level ? null : "raceLadder_circle--faint");
                figure.Add(Text(level.ToString(), "raceLadder_text--small"));
                row.Add(figure);

                UnityEngine.UIElements.Label effectText = Text(RaceProgressText.EffectSummary(effect), "raceLadder_text--wrap");
                // The label shows a summary, and the tooltip carries every effect line, one per
                // line.
                effectText.tooltip = string.Join("\n", effect);
                row.Add(effectText);

                detail.Add(row);
            }

            string raceName = RaceProgressText.RaceName(_l.race);
            scope.text = _l.awakened
                             ? Tr("general.race.detail.scopeAwakened",
                                  "<b>Awakened</b> — works for every race. Inactive in Swift and Fun.")
                             : Tr(
                                 "general.race.detail.scope",
                                 $"<b>Works only as {raceName}</b> — until <b>Awakening</b> (level 10), then for every race. Inactive in Swift and Fun.",
                                 ("race", raceName));

            // The scope note gets its highlighted style when the model reports effects as inactive
            // under the current ruleset.
            scope.EnableInClassList("raceLadder_scope--here",
                RaceProgressModel.EffectsInactiveHere(ruleset));
        }

        private VisualElement Section(string _title, string _small)
        {
            VisualElement section = Box("raceLadder_sect");

            var title = new UnityEngine.UIElements.Label(_title.ToUpperInvariant());
            title.AddToClassList("raceLadder_sectTitle");
            section.Add(title);

            // A null subtitle adds no second label, which is how the Conditions section is drawn.
            if (_small != null)
            {
                var small = new UnityEngine.UIElements.Label(_small);
                small.AddToClassList("raceLadder_sectSmall");
                section.Add(small);
            }

            return section;
        }

        private VisualElement ConditionRow(string _text, string _progress, bool _met, float _fraction)
        {
            var container = new VisualElement();

            VisualElement row = Box("raceLadder_condRow");

            VisualElement left = Box("raceLadder_cond");
            left.Add(Box("raceLadder_mark", _met ? "raceLadder_mark--met" : null));
            left.Add(Text(_text, _met ? null : "raceLadder_text--secondary"));
            row.Add(left);

            // Progress text is added only when non-empty, so the "Always available" row has none.
            if (!string.IsNullOrEmpty(_progress))
                row.Add(Text(_progress, "raceLadder_condProgress", _met ? "raceLadder_text--secondary" : null));

            container.Add(row);

            // The bar appears only for unmet conditions with a non-negative fraction, so -1
            // suppresses it.
            if (_fraction >= 0f && !_met)
            {
                VisualElement bar = Bar(_fraction, "raceLadder_bar--deed", "raceLadder_bar--tall");
                bar.Add(Text(RaceProgressText.Percent(_fraction), "raceLadder_barText"));
                container.Add(bar);
            }

            return container;
        }

        private static XPBar NodeXp(RaceNodeView _n)
        {
            var bar = new XPBar { ShowText = false };
            bar.AddToClassList("raceLadder_xp");

            // A node at maximum level or with no positive next threshold shows a full 1 of 1.
            // Otherwise, xp 3.6 toward 10 shows 3 of 10, and the maximum is kept at 1 or more.
            bool capped = _n.level >= _n.maxLevel || _n.nextXP <= 0f;
            bar.MaxValue = capped ? 1 : Mathf.Max(1, Mathf.RoundToInt(_n.nextXP));
            bar.Current = capped ? 1 : Mathf.FloorToInt(_n.xp);

            return bar;
        }

        private static VisualElement Bar(float _fraction, params string[] _classes)
        {
            VisualElement track = Box("raceLadder_bar", _classes);

            VisualElement fill = Box("raceLadder_barFill");
            // The fraction is clamped before conversion, so 1.4 fills 100% and a negative value
            // fills 0%.
            fill.style.width = Length.Percent(Mathf.Clamp01(_fraction) * 100f);
            track.Add(fill);

            return track;
        }

        private static float Fraction(float _have, float _need, bool _full)
        {
            // _full forces a full bar regardless of the minutes.
            if (_full)
                return 1f;

            // A need of zero or less returns 0 instead of dividing. A value above the need clamps
            // to 1, so 45 of 30 gives 1.
            return _need > 0f ? Mathf.Clamp01(_have / _need) : 0f;
        }

        private static VisualElement Badge(string _key, bool _new)
        {
            var badge = new ComingLaterBadge();
            badge.AddToClassList("raceLadder_badge");

            if (_new)
                badge.AddToClassList("raceLadder_badge--new");

            // The badge's child text receives the key itself as LabelText. If the badge has no
            // child named Text, it keeps its own content.
            Label text = badge.Q<Label>("Text");

            if (text != null)
            {
                text.LabelText = _key;
                text.Uppercase = true;
            }

            return badge;
        }

        private static VisualElement Box(string _class, params string[] _more)
        {
            var element = new VisualElement();
            element.AddToClassList(_class);

            // Both a null array and null or empty entries are skipped, so callers can pass a
            // conditional class that is sometimes null.
            if (_more != null)
                foreach (string name in _more)
                    if (!string.IsNullOrEmpty(name))
                        element.AddToClassList(name);

            return element;
        }

        private static UnityEngine.UIElements.Label Text(string _text, params string[] _classes)
        {
            var label = new UnityEngine.UIElements.Label(_text);
            label.AddToClassList("raceLadder_text");

            // Every label gets the base text class, and extra classes follow the same
            // null-skipping rule as Box.
            if (_classes != null)
                foreach (string name in _classes)
                    if (!string.IsNullOrEmpty(name))
                        label.AddToClassList(name);

            return label;
        }

        private static string Tr(string _key, string _fallback, params (string, string)[] _values)
        {
            var values = new Dictionary<string, string>();

            // If two pairs share a key, the later value wins. The fallback arrives already filled
            // in by the caller.
            foreach ((string key, string value) in _values)
                values[key] = value;

            return LabelManager.Translate(_key, values, _fallback);
        }
    }
}
