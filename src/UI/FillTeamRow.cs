using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;

namespace chronicle.UI {
    /// <summary>
    /// One team's part of the fill banner: the team name over a row of slots,
    /// followed by a status line.
    ///
    /// The status line has three parts: the text before the count, the needed
    /// number in the middle, and the text after it. When the team is full only
    /// the "ready" text is shown and the number is hidden.
    ///
    /// SCOPE: display-only - one team as a laid-out row, nothing concerning the
    /// network.
    /// </summary>
    public class FillTeamRow : VisualElement {
        public const string CLASS = "fillBanner_team";
        public const string CLASS_NAME = "fillBanner_teamName";
        public const string CLASS_SLOTS = "fillBanner_teamSlots";
        public const string CLASS_STATUS = "fillBanner_teamStatus";
        /// <summary>
        /// One fragment of the status line. Each is its own Label, so the line
        /// is never held as rich text inside one Label.
        /// </summary>
        public const string CLASS_STATUS_PART = "fillBanner_teamStatusPart";
        /// <summary>The needed-player count.</summary>
        public const string CLASS_NEED_NUM = "fillBanner_teamNeedNum";
        public const string CLASS_READY = "fillBanner_team--ready";

        public const string LBL_TEAM_RED   = "general.matchmaking.fill.teamRed";
        public const string LBL_TEAM_BLUE  = "general.matchmaking.fill.teamBlue";
        public const string LBL_TEAM_AMBER = "general.matchmaking.fill.teamAmber";
        public const string LBL_TEAM_GREEN = "general.matchmaking.fill.teamGreen";
        public const string LBL_TEAM_OTHER = "general.matchmaking.fill.teamOther";

        /// <summary>The "ready" state: nobody left to fill, so the line is just this.</summary>
        public const string LBL_READY = "general.matchmaking.fill.teamReady";
        /// <summary>The "needs" template, split at {count} where the number goes.</summary>
        public const string LBL_NEEDS = "general.matchmaking.fill.teamNeeds";

        // Plain text has no markup characters, so one can never collide with it.
        private const string MARK = "\u0001";

        private readonly Label        nameLabel;
        private readonly VisualElement slots;      // one FillSlot per slot
        private readonly Label        statusPre;   // "READY", or the part before the count
        private readonly Label        needNum;     // the needed count, in its own Label
        private readonly Label        statusPost;  // the part after the count (can be empty)

        public int  Team    { get; }
        public string NameKey { get; }
        public bool Ready  { get; }
        public int  Needs  { get; }

        /// <summary>The team name, as translated.</summary>
        public string NameText => nameLabel.LabelText;

        /// <summary>
        /// The three line parts concatenated - the fragments read as one line.
        /// </summary>
        public string StatusText => statusPre.LabelText + needNum.LabelText + statusPost.LabelText;

        /// <summary>The needed count's text alone.</summary>
        public string NeedsNumberText => needNum.LabelText;

        /// <summary>Every slot's state in view order.</summary>
        public IReadOnlyList<FillSlotState> SlotStates {
            get {
                var states = new List<FillSlotState>();
                // Query walks the slot row in tree order, which is the order the slots were added,
                // so index matches slot number.
                slots.Query<FillSlot>().ForEach(s => states.Add(s.State));
                return states;
            }
        }

        public FillTeamRow(FillSlotGroup _group) {
            pickingMode = PickingMode.Ignore;
            AddToClassList(CLASS);
            // A team whose key comes back as "none" gets no team modifier class, only the base row
            // class.
            string teamClass = TeamClass(_group.team);
            if (teamClass != null) AddToClassList(teamClass);

            Team    = _group.team;
            NameKey = NameKeyOf(_group.team);
            // Needs is clamped at zero, so an over-filled group (joined 5 of needed 4) reads as
            // ready rather than needing -1.
            Needs   = System.Math.Max(0, _group.needed - _group.joined);
            Ready   = Needs == 0;
            EnableInClassList(CLASS_READY, Ready);

            nameLabel                = Part(CLASS_NAME);
            nameLabel.Uppercase      = true;
            // TranslateLabel was set false in Part, so the name is translated
            // here, by hand.
            nameLabel.LabelText      = FillBanner.T(NameKey, ("team", Num(_group.team)));
            Add(nameLabel);

            // The slots, sized to capacity so the row reads as N seats.
            slots = new VisualElement { pickingMode = PickingMode.Ignore };
            slots.AddToClassList(CLASS_SLOTS);
            // One FillSlot per unit of capacity, so a group with capacity 0 draws an empty slot
            // row while the status line still renders.
            for (int slot = 0; slot < _group.capacity; slot++)
                slots.Add(new FillSlot(_group.StateAt(slot)));
            Add(slots);

            // The status line as THREE separate Labels rather than one rich-text
            // label. Fields are assigned before the text is pushed.
            var status = new VisualElement { pickingMode = PickingMode.Ignore };
            status.AddToClassList(CLASS_STATUS);
            statusPre = Part(CLASS_STATUS_PART);
            needNum   = Part(CLASS_STATUS_PART);
            // The needed-player count sits in its OWN label with its own class,
            // so it can be styled apart from the words around it.
            needNum.AddToClassList(CLASS_NEED_NUM);
            statusPost = Part(CLASS_STATUS_PART);
            status.Add(statusPre);
            status.Add(needNum);
            status.Add(statusPost);
            Add(status);

            // Ready rows blank the number and the trailing part so StatusText is exactly the
            // translated ready text.
            if (Ready) {
                statusPre.LabelText  = FillBanner.T(LBL_READY);
                needNum.LabelText    = "";
                statusPost.LabelText = "";
            } else {
                // Split the template at {count} rather than wrapping it in
                // markup.
                string template = FillBanner.T(LBL_NEEDS, ("count", MARK));
                int hole = template.IndexOf(MARK, System.StringComparison.Ordinal);
                // If the translation drops {count}, no MARK is found: the whole template goes
                // before the number with a trailing space and the after-part stays empty.
                statusPre.LabelText  = hole < 0
                    ? FillBanner.Keep(template + " ")
                    : FillBanner.Keep(template.Substring(0, hole));
                // The count is formatted with the invariant culture, so it always uses plain ASCII
                // digits whatever the device locale.
                needNum.LabelText    = Num(Needs);
                statusPost.LabelText = hole < 0
                    ? ""
                    : FillBanner.Keep(template.Substring(hole + MARK.Length));
            }
            // Hiding the number element on ready keeps its styling (padding, background) from
            // showing as an empty box.
            Display(needNum, !Ready);
        }

        /// <summary>The team-key uss modifier to add to this row, or null for none.</summary>
        public static string TeamClass(int _team) {
            string key = MatchStatsWindow.TeamKey(_team);
            return key == "none" ? null : CLASS + "--" + key;
        }

        /// <summary>
        /// The strings-table entry for teams 1-4; every other team falls back to
        /// the shared "Team {team}" entry.
        /// </summary>
        public static string NameKeyOf(int _team) =>
            _team switch {
                1    => LBL_TEAM_RED,
                2    => LBL_TEAM_BLUE,
                3    => LBL_TEAM_AMBER,
                4    => LBL_TEAM_GREEN,
                _    => LBL_TEAM_OTHER,
            };

        private static Label Part(string _class) {
            var label = new Label { TranslateLabel = false, LabelText = "", pickingMode = PickingMode.Ignore };
            label.AddToClassList(_class);
            // Child elements of the label are also set to ignore picking, so no part of the banner
            // catches pointer events.
            label.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
            return label;
        }

        private static string Num(int _n) => _n.ToString(CultureInfo.InvariantCulture);

        private static void Display(VisualElement _element, bool _show) =>
            _element.style.display = _show ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
