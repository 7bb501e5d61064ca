/*
 * Builds a match statistics panel as a UI Toolkit element and fills it from lists of
 * MatchStatsGroup, either as a live board or as an end-of-match results screen. The constructor
 * clones a UXML tree and looks up its named parts. Render then rebuilds one section per group,
 * with a header row and player rows, and redraws the summary strip and footer. The column set, row
 * order, MVP and scores all come from MatchStatsBoard. ShowMatchResult sets isResult before it
 * renders and before it shows the window, and that flag then drives the clock block, the screen
 * cover, pointer picking and the footer hint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    // Post-match / HUD statistics panel. One grid serves both game modes: team clans (red / blue /
    // amber / green) with per-clan goal totals, or free-for-all standings with top-three ranks and
    // an MVP chip.
    [UxmlElement]
    public partial class MatchStatsWindow : VisualElement, UIWindow
    {
        /// <summary>
        /// Constants ending in "--" or "-" are prefixes that get a key appended, e.g. CLASS_ROW_BAR
        /// + TeamKey(2) gives "matchStatsWindow_row--team-blue".
        /// </summary>
        public const string CLASS_ROW = "matchStatsWindow_row";
        public const string CLASS_ROW_HEADER = "matchStatsWindow_row--header";
        public const string CLASS_ROW_LOCAL = "matchStatsWindow_row--local";
        public const string CLASS_ROW_MVP = "matchStatsWindow_row--mvp";
        public const string CLASS_ROW_LAST = "matchStatsWindow_row--last";
        public const string CLASS_ROW_BAR = "matchStatsWindow_row--team-";
        public const string CLASS_RANK = "matchStatsWindow_rank";
        public const string CLASS_RANK_TOP = "matchStatsWindow_rank--";
        public const string CLASS_PLAYER = "matchStatsWindow_player";
        public const string CLASS_NAME = "matchStatsWindow_name";
        public const string CLASS_CHIP = "matchStatsWindow_chip";           // "YOU" / "MVP" tag
        public const string CLASS_CHIP_YOU = "matchStatsWindow_chip--you";
        public const string CLASS_CHIP_MVP = "matchStatsWindow_chip--mvp";
        public const string CLASS_CELL = "matchStatsWindow_cell";           // stat box
        /// <summary>
        /// Completed with ColumnKey, e.g. Column.Kills gives "matchStatsWindow_cell--kills".
        /// </summary>
        public const string CLASS_CELL_COLUMN = "matchStatsWindow_cell--";
        public const string CLASS_CELL_ZERO = "matchStatsWindow_cell--zero";
        public const string CLASS_OWN_GOALS = "matchStatsWindow_ownGoals";
        public const string CLASS_HEADER_GLYPH = "matchStatsWindow_headerGlyph";
        public const string CLASS_GROUP = "matchStatsWindow_group";
        public const string CLASS_TEAM_RED = "matchStatsWindow_group--red";
        public const string CLASS_TEAM_BLUE = "matchStatsWindow_group--blue";
        public const string CLASS_TEAM_TOTALS = "matchStatsWindow_teamTotals";
        public const string CLASS_PENNANT = "matchStatsWindow_pennant";
        public const string CLASS_PENNANT_TEAM = "matchStatsWindow_pennant--"; // plus red/blue/amber/green
        public const string CLASS_PENNANT_LARGE = "matchStatsWindow_pennant--large";
        public const string CLASS_DENSE = "matchStatsWindow_host--dense";      // more than DENSE_ROWS rows
        /// <summary>
        /// Rows are counted across all groups: 11 rows in total turns the dense class on, while
        /// exactly 10 leaves it off.
        /// </summary>
        public const int DENSE_ROWS = 10;
        public const string CLASS_HOST_COVER = "matchStatsWindow_host--cover";

        // Stable label keys. The fallback is the English next to each call.
        private const string LBL_STATS = "gameMode.match.stats";
        private const string LBL_RESULT = "gameMode.match.result";
        /// <summary>
        /// ShowMatchResult passes this key to the window title's LabelText.
        /// </summary>
        private const string LBL_RESULT_WINDOW = "gameMode.match.result.windowTitle";

        private readonly Window window;
        private readonly WindowTitle title;
        private readonly VisualElement result;
        private readonly Label resultWinner;

        private readonly UnityEngine.UIElements.Label summaryMode;
        private readonly VisualElement summaryCentre;
        private readonly VisualElement summaryClock;
        private readonly UnityEngine.UIElements.Label clockValue;
        private readonly UnityEngine.UIElements.Label clockSuffix;
        private readonly VisualElement groupsRoot;
        private readonly UnityEngine.UIElements.Label footerRule;
        private readonly UnityEngine.UIElements.Label footerHint;

        private readonly VisualElement actions;
        private readonly Button playAgain;
        private readonly Button resultLobby;
        private readonly Label playAgainQueue;

        /// <summary>
        /// A null value means there is no clock; SetClock compares against this field and
        /// clockCountdown to skip redundant updates.
        /// </summary>
        private string clockText;
        private bool clockCountdown;
        /// <summary>
        /// Set only by ShowMatchResult; UpdateClock, UpdateCover and CoversScreen all read it.
        /// </summary>
        private bool isResult;       // end-of-match results screen vs the TAB live board
        /// <summary>
        /// Holds the list last passed to Render (the same reference, or a new empty list for null);
        /// RenderSummary and Groups read it.
        /// </summary>
        private List<MatchStatsGroup> groups = new List<MatchStatsGroup>();
        /// <summary>
        /// Stays -1 until the first Render; PlayerRow compares each row id against it.
        /// </summary>
        private int mvpId = -1;

        // Backed by `window`, not the component root.
        [UxmlAttribute]
        public bool ShowWindow
        {
            get { return window.ShowWindow; }
            // Calling UpdateCover here keeps the cover class, host picking and footer hint in step
            // with visibility.
            set { window.ShowWindow = value; UpdateCover(); }
        }

        /// <summary>
        /// The live board never covers the screen; only a visible results screen does.
        /// </summary>
        public bool CoversScreen { get { return isResult && window.ShowWindow; } }

        // Which button should receive keyboard focus when shown.
        public VisualElement DefaultFocus
        {
            get
            {
                // When the action row is shown, focus goes to Play Again if that is visible,
                // otherwise to the lobby button; the query finds the inner UI Toolkit button
                // inside the custom Button.
                if (Shown(actions))
                    return (Shown(playAgain) ? playAgain : resultLobby).Q<UnityEngine.UIElements.Button>();
                return this.Q<UnityEngine.UIElements.Button>("CloseButton");
            }
        }

        [UxmlAttribute]
        public bool Closable { get { return window.ShowClose; } set { window.ShowClose = value; window.pickingMode = value ? PickingMode.Position : PickingMode.Ignore; } }

        public event Action onPlayAgain;
        public event Action onLobby;

        /// <summary>
        /// Forwards subscriptions straight to the inner window's close event.
        /// </summary>
        public event Action onClose { add { window.onClose += value; } remove { window.onClose -= value; } }

        public IReadOnlyList<MatchStatsGroup> Groups { get { return groups; } }
        public int MvpId { get { return mvpId; } }

        public MatchStatsWindow() : base()
        {
            // Every Q lookup below depends on element names in this cloned asset; a lookup that
            // finds nothing leaves its field null.
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/MatchStatsWindow/MatchStatsWindow").CloneTree(this);
            AddToClassList("matchStatsWindow_host");
            // UpdateCover switches picking to Position while the panel covers the screen.
            pickingMode = PickingMode.Ignore;                       // transparent host

            window = this.Q<Window>("Window");
            title = this.Q<WindowTitle>("WindowTitle");
            result = this.Q<VisualElement>("Result");
            resultWinner = this.Q<Label>("ResultWinner");
            summaryMode = this.Q<UnityEngine.UIElements.Label>("SummaryMode");
            summaryCentre = this.Q<VisualElement>("SummaryCentre");
            summaryClock = this.Q<VisualElement>("SummaryClock");
            clockValue = this.Q<UnityEngine.UIElements.Label>("ClockValue");
            clockSuffix = this.Q<UnityEngine.UIElements.Label>("ClockSuffix");
            groupsRoot = this.Q<VisualElement>("Groups");
            footerRule = this.Q<UnityEngine.UIElements.Label>("FooterRule");
            footerHint = this.Q<UnityEngine.UIElements.Label>("FooterHint");
            actions = this.Q<VisualElement>("ResultActions");
            playAgain = this.Q<Button>("PlayAgain");
            resultLobby = this.Q<Button>("ResultLobby");
            playAgainQueue = this.Q<Label>("PlayAgainQueue");
            playAgain.clicked += PlayAgain;
            // Inside the button, not the next row.
            playAgain.Q<UnityEngine.UIElements.Button>().Add(playAgainQueue);
            resultLobby.clicked += Lobby;

            // The action row stays hidden until ShowPlayAgain or ShowLobbyOnly; the result block
            // stays hidden until ShowMatchResult.
            actions.style.display = DisplayStyle.None;
            if (result != null) result.style.display = DisplayStyle.None;
            // With clockText still null, this hides the clock block on the live board.
            UpdateClock();
            // Closing through the window's own close control changes visibility without going
            // through ShowWindow, so the cover state is refreshed here as well.
            window.onClose += UpdateCover;
        }

        /// <summary>
        /// Goes through the ShowWindow property so that UpdateCover runs.
        /// </summary>
        public void Close() { ShowWindow = false; }

        public void Refresh() { }

        // `null` hides the clock block.
        public void SetClock(string _time, bool _countdown)
        {
            // An identical time and mode does nothing, so callers can push the clock every frame.
            if (clockText == _time && clockCountdown == _countdown) return;
            clockText = _time; clockCountdown = _countdown; UpdateClock();
        }

        public void Render(MatchStatsKind _kind, List<MatchStatsGroup> _groups)
        {
            // A null list renders as empty: no sections are built and the free-for-all summary has
            // no leader.
            groups = _groups ?? new List<MatchStatsGroup>();
            groupsRoot.Clear();

            // Column schema and MVP trigger are one mode switch (MatchStatsBoard.Columns).
            IReadOnlyList<MatchStatsBoard.Column> cols = MatchStatsBoard.Columns(_kind);
            // Computed before any rows are built, because PlayerRow reads mvpId.
            mvpId = MatchStatsBoard.MvpId(_kind, groups);

            // Example: two teams of 6 players give total 12, which is more than DENSE_ROWS, so the
            // dense class is on.
            int total = 0;
            foreach (var g in groups) total += g.rows.Count;
            EnableInClassList(CLASS_DENSE, total > DENSE_ROWS);

            foreach (var g in groups)
            {
                var sec = new VisualElement { pickingMode = PickingMode.Ignore };
                sec.AddToClassList(CLASS_GROUP);
                // Only teams 1 and 2 get a colour class; any other team value gets just
                // CLASS_GROUP.
                if (g.team == 1) sec.AddToClassList(CLASS_TEAM_RED);
                else if (g.team == 2) sec.AddToClassList(CLASS_TEAM_BLUE);

                sec.Add(HeaderRow(_kind, g, cols));

                // The order returned here decides the position number shown in each row and which
                // row is marked last.
                var ordered = MatchStatsBoard.Ordered(_kind, g);
                for (int i = 0; i < ordered.Count; i++)
                    sec.Add(PlayerRow(_kind, ordered[i], i, cols, i == ordered.Count - 1));

                groupsRoot.Add(sec);
            }

            // Must run after groups is assigned, since RenderSummary reads the field rather than
            // the argument.
            RenderSummary(_kind);
            SetText(footerRule, _kind == MatchStatsKind.Football
                ? T("mvpRule", "MVP = most points, then kills - deaths")
                : T("scoreRule", "Score = 100 per kill + 50 per assist · ranks follow score"));
            // Rebuilt on every render, so a rebound key shows up the next time the board renders.
            SetText(footerHint, LiveHoldHint());
        }

        // Post-match table.
        public void ShowMatchResult(MatchResult _result, int _localId)
        {
            // A null result returns at once, changing neither the state nor the display.
            if (_result == null) return;
            // Set before UpdateClock and ShowWindow, so the clock shows "FINAL" and UpdateCover
            // sees a covering screen.
            isResult = true;
            Closable = true;                    // end-of-match only
            if (title != null) title.LabelText = LBL_RESULT_WINDOW;
            Render(_result.kind, _result.Groups(_localId));
            UpdateClock();

            if (result != null)
            {
                result.style.display = DisplayStyle.Flex;
                // resultWinner is not null-checked on its own; it relies on the Result element
                // being present.
                resultWinner.LabelText = WinnerLine(_result.kind, _result.outcome, _localId);
            }
            // Runs last; through the setter it applies the cover class, turns on Position picking
            // and hides the footer hint.
            ShowWindow = true;
        }

        public void ShowPlayAgain(string _queue)
        {
            // A null queue is shown as an empty string.
            playAgainQueue.SetText(UiText.FromServer(_queue ?? ""));
            playAgain.style.display = DisplayStyle.Flex;
            // Both the button and the row must be Flex; after ShowLobbyOnly hides the button,
            // DefaultFocus falls back to the lobby button.
            actions.style.display = DisplayStyle.Flex;
        }

        public void ShowLobbyOnly()
        {
            playAgain.style.display = DisplayStyle.None;
            actions.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Hides the whole row, including the lobby button, and leaves Play Again's own display as
        /// it is.
        /// </summary>
        public void HidePlayAgain() { actions.style.display = DisplayStyle.None; }

        void PlayAgain() { onPlayAgain?.Invoke(); }
        void Lobby() { onLobby?.Invoke(); }

        public static string PlayerName(int _id, bool _local)
        {
            // The _local flag is not used; the result is the same as DisplayName.
            return DisplayName(_id);
        }

        public static string DisplayName(int _id)
        {
            return PlayerNames.Display(PlayerNameBook.NameOf(_id), _id);
        }

        // Stable keys for the team style classes.
        public static string TeamKey(int _team)
        {
            // Unknown teams map to "none", e.g. team 0 gives the row class
            // "matchStatsWindow_row--team-none".
            switch (_team)
            {
                case 1: return "red";
                case 2: return "blue";
                case 3: return "amber";
                case 4: return "green";
                default: return "none";
            }
        }

        // The key bound to the action - "Tab" when there is none.
        public static string HoldKey(InputAction _action)
        {
            var keys = KeyBindings.Keys(_action, null);
            // Example: no binding, or an empty first binding, gives "Tab"; otherwise the first
            // bound key is used.
            return keys.Count > 0 && !string.IsNullOrEmpty(keys[0]) ? keys[0] : "Tab";
        }

        // Whole-sentence key - an inline "Hold {x}" composition is wrong in languages that
        // inflect around the key.
        public static string HoldHint(string _key)
        {
            // The key goes in as the "key" variable; if there is no translation the fallback reads
            // e.g. "Hold Tab".
            return LabelManager.Translate("gameMode.match.stats.hold",
                new Dictionary<string, string> { { "key", _key } }, "Hold " + _key);
        }

        // Best effort: a missing action map falls back to the default key.
        static string LiveHoldHint()
        {
            InputAction action = null;
            // Any exception from the lookup is swallowed, and action stays null when it is passed
            // to HoldKey.
            try { action = InputSystem.actions?.FindAction("UI/MatchStats", false); } catch (Exception) { }
            return HoldHint(HoldKey(action));
        }

        // Column → style class suffix.
        public static string ColumnKey(MatchStatsBoard.Column _column)
        {
            // Uses the enum name, e.g. Damage gives "damage", so renaming an enum member changes
            // the style class.
            return _column.ToString().ToLowerInvariant();
        }

        private void UpdateCover()
        {
            bool cover = CoversScreen;
            EnableInClassList(CLASS_HOST_COVER, cover);
            pickingMode = cover ? PickingMode.Position : PickingMode.Ignore;
            // The hint to hold a key only applies to the live board, so the results screen hides
            // it.
            if (footerHint != null) footerHint.style.display = isResult ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void UpdateClock()
        {
            if (summaryClock == null) return;
            // On the results screen the clock value is hidden and the suffix reads "FINAL",
            // whatever clockText holds.
            if (isResult)
            {
                SetDisplay(summaryClock, true);
                SetDisplay(clockValue, false);
                SetText(clockSuffix, T("final", "Final").ToUpperInvariant());
            }
            else
            {
                // No clock → whole block hidden, not zeroed.
                SetDisplay(summaryClock, clockText != null);
                SetDisplay(clockValue, true);
                SetText(clockValue, clockText ?? string.Empty);
                // Example: a countdown shows "LEFT", otherwise the suffix reads "PLAYED".
                SetText(clockSuffix, (clockCountdown ? T("left", "left") : T("elapsed", "played")).ToUpperInvariant());
            }
        }

        private void RenderSummary(MatchStatsKind _kind)
        {
            // With no centre element the whole summary is skipped, including the mode label.
            if (summaryCentre == null) return;
            summaryCentre.Clear();

            if (_kind == MatchStatsKind.Football)
            {
                SetText(summaryMode, T("modeFootball", "Football").ToUpperInvariant());
                // Goals come from the groups with team 1 and 2; a missing team stays 0, and if two
                // groups share a team the later one wins.
                int red = 0, blue = 0;
                foreach (var g in groups)
                {
                    if (g.team == 1) red = g.goals;
                    else if (g.team == 2) blue = g.goals;
                }
                summaryCentre.Add(Pennant(1, true));
                summaryCentre.Add(Text(GroupName(1).ToUpperInvariant(), "matchStatsWindow_summaryTeam", "matchStatsWindow_summaryTeam--red"));
                summaryCentre.Add(Text(red.ToString(CultureInfo.InvariantCulture), "matchStatsWindow_summaryScore", "matchStatsWindow_summaryScore--red"));
                summaryCentre.Add(Text(":", "matchStatsWindow_summaryColon"));
                summaryCentre.Add(Text(blue.ToString(CultureInfo.InvariantCulture), "matchStatsWindow_summaryScore", "matchStatsWindow_summaryScore--blue"));
                summaryCentre.Add(Text(GroupName(2).ToUpperInvariant(), "matchStatsWindow_summaryTeam", "matchStatsWindow_summaryTeam--blue"));
                summaryCentre.Add(Pennant(2, true));
                return;
            }

            SetText(summaryMode, T("modeFreeForAll", "Deathmatch · Free for all").ToUpperInvariant());

            // Free-for-all ranks only the first group's rows, and passes null when there are no
            // groups.
            var ranked = MatchStatsBoard.ByScore(groups.Count > 0 ? groups[0].rows : null);
            // With nobody ranked, the mode label is still set but the centre stays empty.
            if (ranked.Count == 0) return;
            var lead = ranked[0];
            // Example: a leader scoring 1200 against 950 gives a margin of 250 and "12 kills ·
            // +250 ahead"; a single player or a tie gives 0 and the kills-only line.
            int margin = ranked.Count > 1 ? MatchStatsBoard.Score(lead.stats) - MatchStatsBoard.Score(ranked[1].stats) : 0;
            var vars = new Dictionary<string, string>
            {
                { "kills", lead.stats.kills.ToString(CultureInfo.InvariantCulture) },
                { "lead", margin.ToString("N0", CultureInfo.InvariantCulture) }
            };
            string line = margin > 0
                ? LabelManager.Translate("gameMode.match.stats.leaderAhead", vars, vars["kills"] + " kills · +" + vars["lead"] + " ahead")
                : LabelManager.Translate("gameMode.match.stats.leaderKills", vars, vars["kills"] + " kills");

            // The crown sigil is forced here, so team 3's default sigil does not matter.
            summaryCentre.Add(Pennant(3, true, TeamPennant.Sigil.Crown));
            summaryCentre.Add(Text(T("leader", "Leader").ToUpperInvariant(), "matchStatsWindow_summaryLeaderLabel"));
            summaryCentre.Add(Text(DisplayName(lead.id), "matchStatsWindow_summaryLeader"));
            summaryCentre.Add(Text(line, "matchStatsWindow_summaryLeaderLine"));
        }

        // --- table construction -------------------------------------------------------

        private VisualElement HeaderRow(MatchStatsKind _kind, MatchStatsGroup _g, IReadOnlyList<MatchStatsBoard.Column> _columns)
        {
            var row = NewRow(CLASS_ROW_HEADER, _g.team);
            // The empty label keeps the header cells lined up with the rank numbers in the player
            // rows.
            row.Add(Text(string.Empty, CLASS_RANK));                       // spacer over the rank column

            var who = Box(CLASS_PLAYER);
            if (_kind == MatchStatsKind.Football)
            {
                who.Add(Pennant(_g.team, false));
                who.Add(Text(GroupName(_g.team).ToUpperInvariant(), CLASS_NAME));
                // Item1 to Item3 are the group's summed kills, assists and deaths.
                var kit = MatchStatsBoard.Totals(_g);
                int kills = kit.Item1, assists = kit.Item2, deaths = kit.Item3;
                var kitVars = new Dictionary<string, string>
                {
                    { "goals", _g.goals.ToString(CultureInfo.InvariantCulture) },
                    { "kills", kills.ToString(CultureInfo.InvariantCulture) },
                    { "assists", assists.ToString(CultureInfo.InvariantCulture) },
                    { "deaths", deaths.ToString(CultureInfo.InvariantCulture) }
                };
                // The fallback reads e.g. "3 goals · 7 / 4 / 5" before it is uppercased.
                string kitLine = LabelManager.Translate("gameMode.match.stats.teamTotals", kitVars,
                    string.Format("{0} goals · {1} / {2} / {3}", _g.goals, kills, assists, deaths));
                who.Add(Text(kitLine.ToUpperInvariant(), CLASS_TEAM_TOTALS));
            }
            else
            {
                who.Add(Text(T("player", "Player").ToUpperInvariant(), CLASS_NAME));
            }
            row.Add(who);

            foreach (var column in _columns)
            {
                var cell = Box(CLASS_CELL, CLASS_CELL_COLUMN + ColumnKey(column));
                var glyph = new StatGlyph(MatchStatsBoard.GlyphOf(column));
                glyph.AddToClassList(CLASS_HEADER_GLYPH);
                cell.Add(glyph);
                cell.Add(Text(ColumnTitle(column).ToUpperInvariant(), "matchStatsWindow_headerText"));
                row.Add(cell);
            }
            return row;
        }

        private VisualElement PlayerRow(MatchStatsKind _kind, MatchStatsRow _r, int _index, IReadOnlyList<MatchStatsBoard.Column> _columns, bool _last)
        {
            bool isMvp = _r.id == mvpId;
            // The colour bar follows the player's own stats.team, not the team of the group that
            // contains the row.
            var row = NewRow(null, _r.stats.team);
            if (_r.local) row.AddToClassList(CLASS_ROW_LOCAL);
            if (isMvp) row.AddToClassList(CLASS_ROW_MVP);
            if (_last) row.AddToClassList(CLASS_ROW_LAST);

            // Position within the group; FFA lists arrive rank-ordered, so there it is the standing.
            var position = Text((_index + 1).ToString(CultureInfo.InvariantCulture), CLASS_RANK);
            // Top-three classes apply outside Football only, e.g. index 0 adds
            // "matchStatsWindow_rank--1".
            if (_kind != MatchStatsKind.Football && _index < 3) position.AddToClassList(CLASS_RANK_TOP + (_index + 1));
            row.Add(position);

            var who = Box(CLASS_PLAYER);
            who.Add(Text(DisplayName(_r.id), CLASS_NAME));
            if (_r.local) who.Add(Text(T("you", "You").ToUpperInvariant(), CLASS_CHIP, CLASS_CHIP_YOU));
            if (isMvp)
            {
                var chip = Box(CLASS_CHIP, CLASS_CHIP_MVP);
                chip.Add(new StatGlyph(StatGlyph.Kind.Mvp));
                chip.Add(Text(T("mvp", "MVP").ToUpperInvariant(), "matchStatsWindow_chipText"));
                who.Add(chip);
            }
            row.Add(who);

            foreach (var column in _columns)
            {
                int value = MatchStatsBoard.Value(column, _r);
                var cell = Box(CLASS_CELL, CLASS_CELL_COLUMN + ColumnKey(column));
                var text = Text(MatchStatsBoard.Text(column, _r), "matchStatsWindow_value");
                // Points and Score are never dimmed, even when they are 0; every other zero cell
                // gets the zero class.
                if (value == 0 && column != MatchStatsBoard.Column.Points && column != MatchStatsBoard.Column.Score)
                    cell.AddToClassList(CLASS_CELL_ZERO);
                cell.Add(text);

                // Own goals beside the goal count.
                if (column == MatchStatsBoard.Column.Goals && _r.stats.ownGoals > 0)
                    cell.Add(Text(string.Format("(-{0})", _r.stats.ownGoals), CLASS_OWN_GOALS));

                row.Add(cell);
            }
            return row;
        }

        private static VisualElement NewRow(string _class, int _team)
        {
            // Every row, header or player, carries a team bar class, "none" included.
            var row = Box(CLASS_ROW, CLASS_ROW_BAR + TeamKey(_team));
            if (_class != null) row.AddToClassList(_class);
            return row;
        }

        // --- primitives ---------------------------------------------------------------

        static TeamPennant Pennant(int _team, bool _large, TeamPennant.Sigil? _sigil = null)
        {
            var p = new TeamPennant
            {
                Charge = _sigil ?? (_team == 1 ? TeamPennant.Sigil.Star
                                : _team == 2 ? TeamPennant.Sigil.Crescent
                                : _team == 3 ? TeamPennant.Sigil.Crown
                                : _team == 4 ? TeamPennant.Sigil.Leaf : TeamPennant.Sigil.None)
            };
            p.AddToClassList(CLASS_PENNANT);
            p.AddToClassList(CLASS_PENNANT_TEAM + TeamKey(_team));
            if (_large) p.AddToClassList(CLASS_PENNANT_LARGE);
            return p;
        }

        private static VisualElement Box(params string[] _classes)
        {
            // Built elements ignore the pointer so the host's picking alone decides whether clicks
            // are caught.
            var ve = new VisualElement { pickingMode = PickingMode.Ignore };
            foreach (var cls in _classes) ve.AddToClassList(cls);
            return ve;
        }

        private static UnityEngine.UIElements.Label Text(string _text, params string[] _classes)
        {
            var label = new UnityEngine.UIElements.Label(_text) { pickingMode = PickingMode.Ignore };
            foreach (var cls in _classes) label.AddToClassList(cls);
            return label;
        }

        // Re-render writes the same strings every pass - don't dirty the batcher.
        private static void SetText(UnityEngine.UIElements.Label _label, string _text)
        {
            // Null labels are skipped; equal text is not reassigned.
            if (_label != null && _label.text != _text) _label.text = _text;
        }

        /// <summary>
        /// Reads only the inline style set through code, not display values that come from
        /// stylesheets.
        /// </summary>
        private static bool Shown(VisualElement _e) { return _e != null && _e.style.display.value != DisplayStyle.None; }

        private static void SetDisplay(VisualElement _e, bool _show)
        {
            if (_e == null) return;
            var d = _show ? DisplayStyle.Flex : DisplayStyle.None;
            // Writes only on a change, like SetText.
            if (_e.style.display != d) _e.style.display = d;
        }

        /// <summary>
        /// Example: T("final", "Final") looks up "gameMode.match.stats.final".
        /// </summary>
        private static string T(string _key, string _default) { return LabelManager.Translate(LBL_STATS + "." + _key, _default); }

        private static string ColumnTitle(MatchStatsBoard.Column column)
        {
            switch (column)
            {
                case MatchStatsBoard.Column.Goals: return T("goals", "Goals");
                case MatchStatsBoard.Column.Kills: return T("kills", "K");
                case MatchStatsBoard.Column.Assists: return T("assists", "A");
                case MatchStatsBoard.Column.Deaths: return T("deaths", "D");
                case MatchStatsBoard.Column.Damage: return T("damage", "Dmg");
                case MatchStatsBoard.Column.Points: return T("pointsShort", "Pts");
                // The default case covers Score and any column not listed above.
                default: return T("score", "Score");
            }
        }

        static string WinnerLine(MatchStatsKind kind, MatchOutcome outcome, int localId)
        {
            // A draw returns before any winner name is looked up.
            if (outcome.draw) return LabelManager.Translate("gameMode.match.result.draw", "Draw");
            // Football names the winning team; other kinds name the winning player.
            string name = kind == MatchStatsKind.Football ? GroupName(outcome.winnerTeam) : DisplayName(outcome.winnerId);
            var vars = new Dictionary<string, string> { { "name", name } };
            return LabelManager.Translate("gameMode.match.result.winner", vars, name + " wins");
        }

        static string GroupName(int team)
        {
            // Teams other than 1 and 2 fall back to the "Players" label.
            if (team == 1) return T("teamRed", "Red");
            if (team == 2) return T("teamBlue", "Blue");
            return T("freeForAll", "Players");
        }
    }
}
