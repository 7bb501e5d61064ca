using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The research tree: every perk line, laid out as a lineage you descend,
    /// choosing one unlock at a time.
    ///
    /// At the top sit the lineage roots, grouped by category. Pick one and the
    /// window shows only that line: the chosen root and the unlocks beneath
    /// it, placed along a timeline. A breadcrumb marks where you are and steps
    /// back. When races are offered, their ladders share the window.
    ///
    /// The view is redrawn when the watched perks change underneath it.
    /// </summary>
    [UxmlElement]
    public partial class ResearchWindow : VisualElement, UIWindow
    {
        private const int MAX_CRUMBS = 5;
        private const long TICK_MS = 200L;

        private readonly List<int> trail = new List<int>();
        private readonly List<UnlockCard> shownCards = new List<UnlockCard>();
        private readonly List<PerkState> watched = new List<PerkState>();
        private readonly List<TimelinePlacement> places = new List<TimelinePlacement>();
        private List<int> groupLevels = new List<int>();

        // Chrome.
        private Window window;
        private VisualElement back;
        private VisualElement crumbs;
        private VisualElement hint;

        // The two views of the tree, shown by turns.
        private VisualElement lineage;
        private ScrollView unlockScroll;
        private VisualElement track;
        private EdgeLayer edges;
        private RootCard root;
        private VisualElement noUnlocks;
        private ScrollView rootView;
        private VisualElement groups;
        private WindowTitle title;
        private RaceLadder raceTab;
        private VisualElement racesButton;
        private VisualElement raceNote;

        private readonly IVisualElementScheduledItem ticker;
        private readonly IVisualElementScheduledItem arrangeRetry;
        private readonly EventCallback<GeometryChangedEvent> onSizeChanged;
        private int arrangeTries;
        private bool dirty;
        private bool focusAfterBuild;

        // The focused card, when an arrangement moves it, is followed by the
        // scroll until it reads through.
        private VisualElement followTarget;
        private Vector2 followAt;
        private readonly EventCallback<GeometryChangedEvent> onFollowPlaced;
        private readonly IVisualElementScheduledItem followRetry;
        private int followTries;

        private Dictionary<int, PerkState> perks;
        private bool showsRaces;
        private bool racesOnly;
        private bool showingRaces;
        private ResearchOrigin raceOrigin;
        private IReadOnlyDictionary<int, PerkSave> storedRaces;
        private LifetimeCounters raceCounters;
        private MatchRulesetType? ruleset;
        private bool arranged;
        private int? shownRoot;
        private ResearchOrigin origin;

        public ResearchWindow()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/ResearchWindow/ResearchWindow").CloneTree(this);

            window = this.Q<Window>("Window");
            back = this.Q<VisualElement>("Back");
            crumbs = this.Q<VisualElement>("Crumbs");
            hint = this.Q<VisualElement>("Hint");
            lineage = this.Q<VisualElement>("Lineage");
            unlockScroll = this.Q<ScrollView>("UnlockScroll");
            track = this.Q<VisualElement>("Track");
            edges = this.Q<EdgeLayer>("Edges");
            root = this.Q<RootCard>("Root");
            noUnlocks = this.Q<VisualElement>("NoUnlocks");
            rootView = this.Q<ScrollView>("RootView");
            groups = this.Q<VisualElement>("Groups");
            title = this.Q<WindowTitle>("WindowTitle");
            raceTab = this.Q<RaceLadder>("Races");
            racesButton = this.Q<VisualElement>("RacesButton");
            raceNote = this.Q<VisualElement>("RaceNote");

            back.RegisterCallback<ClickEvent>(_ => Back(false));
            back.RegisterCallback<NavigationSubmitEvent>(_ => Back(true));
            racesButton.RegisterCallback<ClickEvent>(_ => ChooseRaces(false));
            racesButton.RegisterCallback<NavigationSubmitEvent>(_ => ChooseRaces(true));
            raceTab.onRaceChanged += _ => BuildTrail();
            window.onClose += BlurFocus;

            unlockScroll.contentViewport.style.alignSelf = Align.Stretch;

            onSizeChanged = OnSizeChanged;
            onFollowPlaced = OnFollowPlaced;
            followRetry = schedule.Execute(RetryFollow);
            followRetry.Pause();
            arrangeRetry = schedule.Execute(ArrangeTimeline);
            arrangeRetry.Pause();

            root.RegisterCallback(onSizeChanged);
            unlockScroll.contentViewport.RegisterCallback(onSizeChanged);
            unlockScroll.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);

            root.FocusTarget.RegisterCallback<FocusInEvent>(_ => {
                // Only on the lineage does the root sit inside unlockScroll; in the overview it is
                // not shown.
                if (trail.Count > 0) ScrollIntoView(unlockScroll, root, root.FocusTarget, true);
            });

            // The tick runs only while attached; perk changes just set dirty, and each tick
            // applies them at most once.
            ticker = schedule.Execute(OnTick).Every(TICK_MS);
            ticker.Pause();
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            Rebuild();
        }

        private void BuildRaces()
        {
            if (perks == null) { raceTab.Show(null, null, null, ruleset); return; }

            // Watch every race's perk so a change redraws the tab.
            foreach (KeyValuePair<int, PerkState> entry in perks)
                if (RaceRules.RaceOfId(entry.Key) != null) Watch(entry.Value);

            raceTab.Show(perks, storedRaces, raceCounters, ruleset);
            BuildTrail();

            if (!focusAfterBuild) return;
            focusAfterBuild = false;
            FocusSoon(back);
        }

        /// <summary>
        /// Show only the race ladders, with no tree beneath them.
        /// </summary>
        public bool RacesOnly {
            get => racesOnly;
            set {
                if (racesOnly == value) return;
                racesOnly = value;
                if (value) showsRaces = true;
                window.EnableInClassList("researchWindow--racesOnly", value);
                raceTab.StretchRows = value;
                Rebuild();
            }
        }

        public event Action onClose
        {
            add => window.onClose += value;
            remove => window.onClose -= value;
        }

        [UxmlAttribute]
        public bool ShowWindow
        {
            get => window.ShowWindow;
            set {
                // Anything kept focused inside this element would still be
                // there next time it opens, so drop it before hiding.
                if (!value) BlurFocus();
                window.ShowWindow = value;
            }
        }

        /// <summary>
        /// The player's perk progress, keyed by perk id.
        /// </summary>
        public Dictionary<int, PerkState> PlayerPerks {
            get => perks;
            set {
                if (perks == value) return;
                perks = value;
                Rebuild();
            }
        }

        /// <summary>
        /// Also offer each race's ladder and let you choose one.
        /// </summary>
        public bool ShowsRaces {
            get => showsRaces;
            set {
                if (showsRaces == value) return;
                showsRaces = value;
                if (!value) showingRaces = false;
                Rebuild();
            }
        }

        /// <summary>
        /// What each ladder has stored between rungs.
        /// </summary>
        public IReadOnlyDictionary<int, PerkSave> StoredRaceProgress {
            get => storedRaces;
            set {
                if (storedRaces == value) return;
                storedRaces = value;
                if (showingRaces) dirty = true;
            }
        }

        /// <summary>
        /// The counters a ladder measures against.
        /// </summary>
        public LifetimeCounters RaceCounters {
            get => raceCounters;
            set {
                if (raceCounters == value) return;
                raceCounters = value;
                if (showingRaces) dirty = true;
            }
        }

        /// <summary>
        /// Which mode was played; it only affects what is said about the races.
        /// </summary>
        public MatchRulesetType? Ruleset {
            get => ruleset;
            set {
                if (ruleset == value) return;
                ruleset = value;
                if (showingRaces) dirty = true;
            }
        }

        /// <summary>Return to the overview of lineage roots.</summary>
        public void Refresh()
        {
            trail.Clear();
            origin = ResearchOrigin.Overview;
            showingRaces = false;
            Rebuild();
        }

        /// <summary>Close the window.</summary>
        public void Close() => window.Close();

        /// <summary>
        /// What Escape should do here, doing it.
        ///
        /// The window stack cannot reach in and take part of the tree back,
        /// so it asks here first.
        /// </summary>
        public ResearchEscapeStep Escape()
        {
            // The races tree has no overview beneath it.
            if (racesOnly) return ResearchEscapeStep.Close;

            if (showingRaces)
            {
                // A race's only step back is the tree, so a race opened
                // straight from a notification leaves the window too.
                var stepBack = ResearchEscape.Decide(1, raceOrigin);
                if (stepBack == ResearchEscapeStep.Back) Back(true);
                return stepBack;
            }

            var step = ResearchEscape.Decide(trail.Count, origin);
            if (step == ResearchEscapeStep.Back) Back(true);
            return step;
        }

        /// <summary>
        /// Open the lineage rooted at a perk.
        /// </summary>
        public void ShowPerk(int _perkID, bool _focusFirst = false,
                             ResearchOrigin _origin = ResearchOrigin.Notification)
        {
            // An opening that names a race lands on that race.
            if (showsRaces && RaceRules.RaceOfId(_perkID) is CustomizableRace race)
            {
                OpenRaces(race, _perkID, _origin, _focusFirst);
                return;
            }

            // The bare window has no tree to look the perk up in.
            if (racesOnly) return;

            showingRaces = false;
            trail.Clear();
            trail.Add(_perkID);
            origin = _origin;
            focusAfterBuild = _focusFirst;
            shownRoot = null;
            Rebuild();
        }

        /// <summary>
        /// Open straight onto a race's ladder.
        /// </summary>
        public void ShowRace(CustomizableRace _race, bool _focus = false)
        {
            showsRaces = true;
            ShowWindow = true;
            OpenRaces(_race, null, ResearchOrigin.Notification, _focus);
        }

        /// <summary>
        /// Open onto a race's ladder with the progress read from a profile.
        ///
        /// A null profile draws every requirement undone.
        /// </summary>
        public void ShowRaceFromProfile(CustomizableRace _race, ProfileData _profile,
                                        MatchRulesetType? _ruleset, bool _focus = false)
        {
            PlayerPerks = ProgressionPerks.FromApi(PerkDefinition.gamePerkDefinitions,
                                                   _profile?.progression);
            StoredRaceProgress = RaceProgressModel.StoredFrom(_profile?.progression?.perks);
            RaceCounters = _profile?.counters != null
                ? LifetimeCounters.FromTotals(_profile.counters)
                : null;
            Ruleset = _ruleset;

            ShowRace(_race, _focus);
        }

        /// <summary>
        /// Callers check trail.Count &gt; 0 before reading this; on an empty trail the index is -1
        /// and it throws.
        /// </summary>
        private int Current => trail[trail.Count - 1];

        private void Rebuild()
        {
            // A rebuild already brings everything up to date, so whatever was
            // pending stops and the watches are re-set from what the window
            // draws next.
            dirty = false;
            // Watches are dropped here and added back only by the build below, so a perk that is
            // no longer drawn stops marking the window dirty.
            Unwatch();
            Unfollow();

            foreach (UnlockCard card in shownCards)
            {
                // Cards subscribed to onSizeChanged in BuildLineage; unregistering them before
                // removal stops a detached card from triggering another arrangement.
                card.UnregisterCallback(onSizeChanged);
                card.RemoveFromHierarchy();
            }

            groups.Clear();
            shownCards.Clear();
            places.Clear();
            groupLevels.Clear();

            // A trail that names a perk missing from the new dictionary cannot be drawn, so the
            // whole path is dropped and the overview shows instead.
            if (perks != null && trail.Exists(id => !perks.ContainsKey(id)))
                trail.Clear();
            if (trail.Count == 0) origin = ResearchOrigin.Overview;
            if (!showsRaces) showingRaces = false;

            BuildTrail();

            root.Perks = perks;

            // The races and the tree share one window; only one shows at a time.
            bool showRaces = showingRaces;
            title.LabelText = showRaces ? "general.race.windowTitle"
                                        : "general.research.windowTitle";
            window.EnableInClassList("researchWindow--races", showRaces);
            raceTab.style.display = showRaces ? DisplayStyle.Flex : DisplayStyle.None;
            raceNote.style.display = showRaces ? DisplayStyle.Flex : DisplayStyle.None;
            raceNote.EnableInClassList("researchWindow_note--here",
                showRaces && RaceProgressModel.EffectsInactiveHere(ruleset));
            racesButton.style.display =
                showsRaces && !showRaces && trail.Count == 0 ? DisplayStyle.Flex :
                                                               DisplayStyle.None;

            if (showRaces)
            {
                window.EnableInClassList("researchWindow--lineage", false);
                lineage.style.display = DisplayStyle.None;
                rootView.style.display = DisplayStyle.None;
                hint.style.display = DisplayStyle.None;

                shownRoot = null;
                root.Set(null, null);
                edges.ConnectTimeline(null, null, null);
                BuildRaces();
                return;
            }

            // With a trail the lineage shows; without one, the root order.
            bool descending = trail.Count > 0;
            window.EnableInClassList("researchWindow--lineage", descending);
            lineage.style.display = descending ? DisplayStyle.Flex : DisplayStyle.None;
            rootView.style.display = descending ? DisplayStyle.None : DisplayStyle.Flex;
            hint.style.display = descending ? DisplayStyle.Flex : DisplayStyle.None;

            // Another root replaces the track wholesale, so the scroll goes
            // back to the top rather than landing wherever the last tree was
            // left; a redraw of the same root keeps its place.
            int? newRoot = descending ? (int?)Current : null;
            // Compared against shownRoot before it is overwritten, so a tick redraw of the same
            // root keeps the reader's place on the track.
            if (newRoot != shownRoot) unlockScroll.scrollOffset = Vector2.zero;
            shownRoot = newRoot;

            if (perks == null)
            {
                root.Set(null, null);
                edges.ConnectTimeline(null, null, null);
                return;
            }

            if (descending) BuildLineage();
            else BuildRootView();

            if (!focusAfterBuild) return;
            focusAfterBuild = false;
            FocusFirst();
        }

        /// <summary>
        /// Switch to the race tabs. Every route in goes through here rather
        /// than setting the switch alone, so there is one place that
        /// remembers why the window is on them.
        /// </summary>
        private void OpenRaces(CustomizableRace? _race, int? _perkID,
                               ResearchOrigin _origin, bool _viaKeyboard)
        {
            if (!showsRaces) return;

            trail.Clear();
            origin = ResearchOrigin.Overview;
            raceOrigin = _origin;
            showingRaces = true;
            focusAfterBuild = _viaKeyboard;
            raceTab.Select(_race, _perkID);
            Rebuild();
        }

        private void ChooseRaces(bool _viaKeyboard)
        {
            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
            OpenRaces(null, null, ResearchOrigin.Overview, _viaKeyboard);
        }

        /// <summary>
        /// Draw the chosen root and the unlocks beneath it on the track.
        /// </summary>
        private void BuildLineage()
        {
            int root_ = Current;
            PerkState rootPerk = perks[root_];
            this.root.Set(ResearchModel.Root(root_, perks), rootPerk);
            Watch(rootPerk);

            List<UnlockCardData> cards =
                ResearchModel.Unlocks(root_, perks, GameRules.reachability, GameRules.treeVisibility);

            foreach (UnlockCardData data in cards)
            {
                UnlockCard card = MakeCard(data);
                card.style.position = Position.Absolute;
                card.style.marginLeft = 0;
                card.style.marginTop = 0;
                card.style.marginRight = 0;
                card.style.marginBottom = 0;
                card.RegisterCallback(onSizeChanged);
                track.Add(card);
            }

            // Place returns one placement per card in the same order as shownCards;
            // ArrangeTimeline indexes geo.cards by that shared position.
            places.AddRange(ResearchTimelineLayout.Place(cards, out groupLevels));
            noUnlocks.style.display = cards.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;

            arrangeTries = 0;
            arranged = false;

            // Hidden until the timeline has found its layout: built untransformed
            // it would show every card once in its natural place and then jump
            // it across the track.
            track.style.opacity = 0f;
            ArrangeTimeline();
        }

        private void BuildRootView()
        {
            root.Set(null, null);

            foreach (RootGroup group in ResearchModel.RootView(perks, GameRules.reachability, GameRules.treeVisibility))
            {
                CategoryBox cat = new CategoryBox();
                string? key = group.category?.name;
                cat.LabelText = key ?? "";

                Label name = cat.Q<Label>("Label");
                if (name != null) name.Uppercase = true;

                foreach (UnlockCardData data in group.cards)
                    cat.Add(MakeCard(data));

                groups.Add(cat);
            }

            edges.ConnectTimeline(null, null, null);
        }

        /// <summary>
        /// One unlock card, wired for the window: its choice, its scroll on
        /// focus, and the perks it depends on watched for changes.
        /// </summary>
        private UnlockCard MakeCard(UnlockCardData _data)
        {
            UnlockCard card = new UnlockCard {Perks = perks};
            card.Data = _data;
            card.onChoose += Choose;
            shownCards.Add(card);

            // Focusing a card scrolls it into view.
            ScrollView view = trail.Count == 0 ? rootView : unlockScroll;
            card.RegisterCallback<FocusInEvent>(_ => ScrollIntoView(view, card, card, true));

            if (_data.kind == UnlockKind.Perk && perks.TryGetValue(_data.perkID, out PerkState self))
                Watch(self);
            foreach (UnlockCondition con in _data.conditions)
                foreach (int id in PerkGraph.Sources(con, StatDefinition.gameStatDefintions))
                    if (perks.TryGetValue(id, out PerkState source))
                        Watch(source);
            return card;
        }

        /// <summary>
        /// Put the timeline where its arithmetic puts it and draw its joints,
        /// once every card has a height to walk by.
        /// </summary>
        private void ArrangeTimeline()
        {
            // A retry or a size event can arrive after the view has returned to the overview or
            // lost its perks; there is nothing to arrange then.
            if (trail.Count == 0 || perks == null) return;

            Rect viewport = unlockScroll.contentViewport.layout;
            bool laidOut = EdgeLayer.IsLaidOut(root.layout) && EdgeLayer.IsLaidOut(viewport);
            foreach (UnlockCard card in shownCards)
                laidOut &= EdgeLayer.IsLaidOut(card.layout);

            if (!laidOut)
            {
                // Not everything has been laid out yet: try again on a later
                // frame, a bounded number of times, and otherwise reveal the
                // track as it is.
                if (EdgeLayer.ShouldRetry(arrangeTries, 1))
                {
                    arrangeTries++;
                    arrangeRetry.ExecuteLater(0L);
                    return;
                }

                // Giving up still reveals the track, so a layout that never settles leaves the
                // cards visible in their natural places rather than hidden.
                track.style.opacity = 1f;
                return;
            }

            // Reset on success so a later resize starts with a fresh budget of retries.
            arrangeTries = 0;

            List<float> heights = shownCards.ConvertAll(c => c.layout.height);
            List<bool> unlocked = shownCards.ConvertAll(c => c.Data.state == NodeState.Unlocked);

            TimelineGeometry geo = ResearchTimelineLayout.Arrange(places, groupLevels, heights, unlocked,
                                                                  root.layout.size, viewport.size);

            // Whether the focus is on show, taken before anything here moves
            // the scroll around; see FollowFocus below.
            bool shownBefore = FocusShows();

            track.style.width = geo.size.x;
            track.style.height = geo.size.y;
            track.style.marginLeft = geo.offset.x;
            track.style.marginTop = geo.offset.y;

            root.style.left = geo.root.x;
            root.style.top = geo.root.y;

            for (int i = 0; i < shownCards.Count; i++)
            {
                shownCards[i].style.left = geo.cards[i].x;
                shownCards[i].style.top = geo.cards[i].y;
            }

            FollowFocus(geo, shownBefore);

            noUnlocks.style.left = geo.emptyAt.x;
            noUnlocks.style.top = geo.emptyAt.y;

            edges.ConnectTimeline(geo, places, unlocked);
            track.style.opacity = 1f;
            arranged = true;
        }

        private void OnSizeChanged(GeometryChangedEvent _evt)
        {
            // Ignores geometry events that only move an element; arranging changes card positions,
            // and reacting to those would loop.
            if (Mathf.Approximately(_evt.oldRect.width, _evt.newRect.width) &&
                Mathf.Approximately(_evt.oldRect.height, _evt.newRect.height))
                return;

            ArrangeTimeline();
        }

        private void OnWheel(WheelEvent _evt)
        {
            Rect content = unlockScroll.contentContainer.layout;
            Rect visible = unlockScroll.contentViewport.layout;

            // Any vertical room to spare means there is still something above
            // or below to bring into view, so the wheel keeps its normal job.
            bool canScrollVertically = content.height > visible.height + 0.5f;
            bool overflowsHorizontally = content.width > visible.width + 0.5f;

            if (canScrollVertically || !overflowsHorizontally)
                return;
            // A purely horizontal wheel has no vertical delta to convert, so it is left to the
            // scroll view.
            if (Mathf.Approximately(_evt.delta.y, 0f)) return;

            // The track only overflows sideways, so the wheel pans it that way.
            unlockScroll.scrollOffset += new Vector2(_evt.delta.y * unlockScroll.mouseWheelScrollSize, 0f);
            // Registered on trickle-down, so stopping here keeps the scroll view from also
            // applying the delta vertically.
            _evt.StopPropagation();
        }

        private void BuildTrail()
        {
            crumbs.Clear();
            // Back stays live on the races even with an empty trail, because from there it leads
            // back to the tree.
            back.SetEnabled(trail.Count > 0 || showingRaces);

            // The bare race tree has no overview to step back to, so there is
            // no path to read either.
            bool bareRaces = racesOnly && showingRaces;
            if (!bareRaces)
                AddCrumb("general.research.allLineages", 0, trail.Count == 0 && !showingRaces);

            if (showingRaces)
            {
                if (raceTab.ShownRace is CustomizableRace shown)
                {
                    if (!bareRaces) AddSeparator();
                    AddCrumb($"customize.race.{shown}", 1, true);
                }
                return;
            }

            // At most MAX_CRUMBS trail entries are drawn: a trail of 8 starts at index 3, and the
            // ellipsis marks the 3 that were left out.
            int first = Mathf.Max(0, trail.Count - MAX_CRUMBS);
            if (first > 0)
            {
                AddSeparator();
                VisualElement gap = new VisualElement();
                gap.AddToClassList("researchWindow_crumb--more");
                Label glyph = new Label();
                glyph.TranslateLabel = false;
                glyph.LabelText = "…";
                gap.Add(glyph);
                crumbs.Add(gap);
            }

            for (int i = first; i < trail.Count; i++)
            {
                AddSeparator();
                // A missing perk falls back to its id as the label.
                string name = PerkDefinition.gamePerkDefinitionsDict.TryGetValue(trail[i], out var perk)
                    ? perk.name : trail[i].ToString();

                // Keep is i + 1 because depth 0 is the overview crumb; clicking this crumb leaves
                // the trail cut to its first i + 1 entries.
                AddCrumb(name, i + 1, i == trail.Count - 1);
            }
        }

        private void AddCrumb(string _labelKey, int _keep, bool _current)
        {
            VisualElement crumb = new VisualElement();
            crumb.AddToClassList(_current ? "researchWindow_crumb--current" : "researchWindow_crumb");

            Label label = new Label();
            label.Uppercase = true;
            label.LabelText = _labelKey;
            crumb.Add(label);

            // The current crumb is the page itself, so it gets no focus or handlers.
            if (!_current)
            {
                crumb.focusable = true;
                crumb.RegisterCallback<ClickEvent>(_ => JumpTo(_keep, false));
                crumb.RegisterCallback<NavigationSubmitEvent>(_ => JumpTo(_keep, true));
            }

            crumbs.Add(crumb);
        }

        private void AddSeparator()
        {
            VisualElement sep = new VisualElement {pickingMode = PickingMode.Ignore};
            sep.AddToClassList("researchWindow_crumbSep");
            crumbs.Add(sep);
        }

        private void Choose(UnlockCardData _card, bool _viaKeyboard)
        {
            // A perk that belongs to a race opens that race's ladder instead.
            if (showsRaces && RaceRules.RaceOfId(_card.perkID) is CustomizableRace race)
            {
                // From the overview a race opened by choice steps back to the overview; deeper, it
                // keeps the origin that opened the line.
                OpenRaces(race, _card.perkID,
                          trail.Count == 0 ? ResearchOrigin.Overview : origin, _viaKeyboard);
                return;
            }

            trail.Add(_card.perkID);
            focusAfterBuild = _viaKeyboard;
            Rebuild();
        }

        private void Back(bool _viaKeyboard)
        {
            if (showingRaces) { LeaveRaces(_viaKeyboard); return; }
            if (trail.Count == 0) return;
            AudioManager.PlayUISound(SfxManager.Instance?.menuBack, 1f);
            trail.RemoveAt(trail.Count - 1);
            focusAfterBuild = _viaKeyboard;
            Rebuild();
        }

        private void LeaveRaces(bool _viaKeyboard)
        {
            AudioManager.PlayUISound(SfxManager.Instance?.menuBack, 1f);
            if (racesOnly) { Close(); return; }
            showingRaces = false;
            trail.Clear();
            origin = ResearchOrigin.Overview;
            focusAfterBuild = _viaKeyboard;
            Rebuild();
        }

        /// <summary>Step back to depth _keep (0 = the lineage root order).</summary>
        private void JumpTo(int _keep, bool _viaKeyboard)
        {
            // On the races the only crumb that leads anywhere is the tree.
            if (showingRaces)
            {
                if (_keep == 0) LeaveRaces(_viaKeyboard);
                return;
            }

            // A keep at or past the trail's length would remove nothing, so no sound and no
            // rebuild.
            if (_keep >= trail.Count) return;

            AudioManager.PlayUISound(SfxManager.Instance?.menuBack, 1f);
            // Removes everything after the first _keep entries; for a trail of 4 and _keep of 1,
            // three entries go and one remains.
            trail.RemoveRange(_keep, trail.Count - _keep);
            focusAfterBuild = _viaKeyboard;
            Rebuild();
        }

        // --- Live refresh ------------------------------------------------------

        private void Watch(PerkState _perk)
        {
            // The Contains check keeps a perk shared by several cards from being subscribed more
            // than once, which Unwatch would only partly undo.
            if (_perk == null || watched.Contains(_perk)) return;
            _perk.onChange += OnPerkChanged;
            watched.Add(_perk);
        }

        private void Unwatch()
        {
            foreach (PerkState perk in watched) perk.onChange -= OnPerkChanged;
            watched.Clear();
        }

        private void OnPerkChanged() => dirty = true;

        private void OnTick()
        {
            // Changes are only collected while the window is hidden or without perks; the dirty
            // flag stays set so the first tick after showing applies them.
            if (!dirty || perks == null || !ShowWindow) return;
            dirty = false;

            // The race tab has no in-place refresh, so it is redrawn whole.
            if (showingRaces) { Rebuild(); return; }

            // Refresh the displayed cards rather than rebuilding them, so the
            // track does not flicker every frame.
            Reachability reach = GameRules.reachability;
            var fresh = new List<UnlockCardData>();
            if (trail.Count == 0)
            {
                foreach (RootGroup group in ResearchModel.RootView(perks, reach, GameRules.treeVisibility))
                    fresh.AddRange(group.cards);
            }
            else
            {
                fresh = ResearchModel.Unlocks(Current, perks, reach, GameRules.treeVisibility);
            }

            // The list itself changed, so draw it again and put the focus
            // back on the card that held it, if it is still there.
            if (!SameCards(fresh))
            {
                // Taken before Rebuild, which replaces every card and with them the focused
                // element.
                UnlockCardData focused = FocusedCard();
                Rebuild();
                // Matched by ResearchModel.IndexOfCard against the new cards' data, since the old
                // card object is gone.
                int back2 = ResearchModel.IndexOfCard(
                    shownCards.ConvertAll(c => c.Data), focused);
                if (back2 >= 0) FocusSoon(shownCards[back2]);
                return;
            }

            // SameCards confirmed the counts and order match, so card i takes fresh entry i.
            for (int i = 0; i < fresh.Count; i++) shownCards[i].Data = fresh[i];
            if (trail.Count > 0) root.Set(ResearchModel.Root(Current, perks), perks[Current]);
            foreach (UnlockCard card in shownCards) UI_Tooltip.Refresh(card);
            UI_Tooltip.Refresh(root.FocusTarget);

            // Cards may have changed height, so re-place them.
            ArrangeTimeline();
        }

        /// <summary>
        /// Whether the cards on the track are exactly what the tree says
        /// should be there, in the order it says.
        /// </summary>
        private bool SameCards(List<UnlockCardData> _fresh)
        {
            if (_fresh.Count != shownCards.Count) return false;
            for (int i = 0; i < _fresh.Count; i++)
                if (!ResearchModel.SameCard(shownCards[i].Data, _fresh[i])) return false;
            return true;
        }

        private void FocusFirst()
        {
            if (shownCards.Count > 0) { FocusSoon(shownCards[0]); return; }
            // Nothing unlocked on this line yet, so the root card takes the focus.
            if (trail.Count > 0) { FocusSoon(root.FocusTarget); return; }
            FocusSoon(back);
        }

        /// <summary>
        /// Focus the target now and, if that did not take, once more on a
        /// later frame while it is still attached and the window shows.
        /// </summary>
        private void FocusSoon(VisualElement _target)
        {
            _target.Focus();
            // A null focus controller means the element is not on a panel yet; there is nothing to
            // retry against.
            if (focusController == null || focusController.focusedElement == _target) return;

            schedule.Execute(() => {
                // The retry is skipped if the target has left the panel or the window was hidden
                // in the meantime.
                if (_target.panel != null && ShowWindow) _target.Focus();
            });
        }

        /// <summary>The card that currently holds the window's focus, or null.</summary>
        private UnlockCardData FocusedCard()
        {
            if (focusController?.focusedElement is not UnlockCard card) return null;
            return shownCards.Contains(card) ? card.Data : null;
        }

        /// <summary>
        /// Scroll a target into view, or, if it has no size yet and may wait,
        /// do so once its layout arrives and it still holds the focus.
        /// </summary>
        private static void ScrollIntoView(ScrollView _view, VisualElement _target,
                                           VisualElement _focus, bool _waitForLayout)
        {
            if (_target.panel == null) return;

            // A NaN or zero height means the layout has not run yet, and scrolling to it would use
            // a wrong position.
            if (!float.IsNaN(_target.layout.height) && _target.layout.height > 0 &&
                !float.IsNaN(_view.contentViewport.layout.height))
            {
                _view.ScrollTo(_target);
                return;
            }
            if (!_waitForLayout) return;

            EventCallback<GeometryChangedEvent> once = null;
            // A one-shot handler: it unregisters itself first and scrolls only if the target still
            // holds the focus, passing false so it never re-arms.
            once = _ => {
                _target.UnregisterCallback(once);
                if (_focus.focusController?.focusedElement == _focus)
                    ScrollIntoView(_view, _target, _focus, false);
            };
            _target.RegisterCallback(once);
        }

        /// <summary>
        /// Where the focused card is now and where the arrangement has put it,
        /// remembered until something else is focused.
        /// </summary>
        private void FollowFocus(TimelineGeometry _geo, bool _shownBefore)
        {
            Focusable focus = focusController?.focusedElement;
            VisualElement target = null;
            Vector2 at = default;
            if (focus == root.FocusTarget)
            {
                target = root;
                at = _geo.root.position;
            }
            else if (focus is UnlockCard card)
            {
                int i = shownCards.IndexOf(card);
                if (i >= 0) { target = card; at = _geo.cards[i].position; }
            }

            // The same target headed to the same place keeps its current subscription and retry
            // count rather than starting over.
            if (target != null && target == followTarget && SamePlace(followAt, at))
            {
                // Already being followed to the same place.
                followAt = at;
                return;
            }

            Unfollow();

            // Only a card that was on show and is about to move is followed.
            if (target == null || !_shownBefore || AtPlace(target.layout, at)) return;

            followTarget = target;
            followAt = at;
            followTries = 0;
            target.RegisterCallback(onFollowPlaced);
        }

        /// <summary>
        /// Whether the card that holds the keyboard focus is on show: before
        /// the first arrangement, while it is being followed, or in view.
        /// </summary>
        private bool FocusShows()
        {
            Focusable focus = focusController?.focusedElement;
            VisualElement card =
                focus != root.FocusTarget ? focus as UnlockCard :
                                            root;
            if (card == null) return false;
            // Before the first arrangement nothing has been placed yet, so the focus counts as on
            // show.
            return !arranged || card == followTarget || InView(card);
        }

        private void OnFollowPlaced(GeometryChangedEvent _evt) => ScrollToFollowed();

        private void ScrollToFollowed()
        {
            VisualElement target = followTarget;
            // The geometry event may come from an earlier layout pass; only once the card reaches
            // its new place is scrolling meaningful.
            if (target == null || !AtPlace(target.layout, followAt)) return;

            Focusable was = target == root ? (Focusable)root.FocusTarget : target;
            // Following ends once the target leaves the panel or the focus moves to something
            // else.
            if (target.panel == null || focusController?.focusedElement != was)
            {
                Unfollow();
                return;
            }

            unlockScroll.ScrollTo(target);
            // ScrollTo may land short when layout is still settling, so the result is checked and
            // retried on a later frame.
            if (InView(target)) { Unfollow(); return; }
            if (EdgeLayer.ShouldRetry(followTries, 1))
            {
                followRetry.ExecuteLater(0L);
                return;
            }

            // Still out of view after the retries: give up following.
            Unfollow();
        }

        private void RetryFollow()
        {
            followTries++;
            ScrollToFollowed();
        }

        private void Unfollow()
        {
            followTarget?.UnregisterCallback(onFollowPlaced);
            followRetry.Pause();
            followTarget = null;
        }

        private bool InView(VisualElement _element)
        {
            Rect view = unlockScroll.contentViewport.worldBound;
            Rect at = _element.worldBound;
            // A pixel of slack on every edge keeps cards that sit exactly on the viewport's border
            // counting as in view.
            return at.xMin >= view.xMin - 1f && at.xMax <= view.xMax + 1f &&
                   at.yMin >= view.yMin - 1f && at.yMax <= view.yMax + 1f;
        }

        private static bool AtPlace(Rect _layout, Vector2 _at) => SamePlace(_layout.position, _at);

        // Sub-pixel settling between two reads of the same place is not a move.
        private static bool SamePlace(Vector2 _a, Vector2 _b) =>
            Mathf.Abs(_a.x - _b.x) < 2f && Mathf.Abs(_a.y - _b.y) < 2f;

        /// <summary>
        /// Take the keyboard focus back out of this element, so the next
        /// opening does not start on a card left selected from the last visit.
        /// </summary>
        private void BlurFocus()
        {
            Focusable was = focusController?.focusedElement;
            // Only focus held inside this element is cleared, leaving focus elsewhere in the panel
            // alone.
            if (was is VisualElement ve && Contains(ve)) was.Blur();
        }

        private void OnAttachToPanel(AttachToPanelEvent _evt)
        {
            ticker.Resume();
            Rebuild();
        }

        private void OnDetachFromPanel(DetachFromPanelEvent _evt)
        {
            ticker.Pause();
            // The perk events stay unsubscribed while detached; OnAttachToPanel rebuilds, which
            // watches them again.
            Unwatch();
        }
    }
}
