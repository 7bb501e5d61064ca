using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Fusion;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Host or search for a match, or join one of the listed sessions.
    /// </summary>
    [UxmlElement]
    public partial class LobbyPlay : VisualElement
    {
        /// <summary>
        /// Marks the card of the selected ruleset. It is matched by the card's userData, so cards
        /// must carry their ruleset there (set in MakeRulesetCard).
        /// </summary>
        private const string SELECTED_CLASS = "lobbyPlay_ruleset--selected";
        private const string MODE_SELECTED = "multiplayerMenu_tab--selected";
        public const string QUEUE_MODE = "lobbyPlay_queueMode";
        public const string QUEUE_MODE_SELECTED = "lobbyPlay_queueMode--selected";
        public const string QUEUE_MAP = "lobbyPlay_queueMap";
        public const string QUEUE_MAP_THUMB = "lobbyPlay_queueMapThumb";
        private const string QUEUE_ANY = "any";
        private const string START_TIER_ID = "startTier";

        VisualElement rulesets;
        Button modeHost;
        Button modeJoin;
        VisualElement hostContent;
        VisualElement joinContent;
        SelectBox typeSelect;
        VisualElement settings;
        MapSelect mapSelect;
        Button host;
        MultiplayerSessionList sessionList;
        SelectBox tierSelect;
        VisualElement joinEmpty;
        LobbyLookPicker lookPicker;
        LobbyRaceCard raceCard;
        VisualElement queueContent;
        VisualElement queueSeason;
        Label queueSeasonName;
        Label queueSeasonEnds;
        Button seasonInfo;
        VisualElement queueModeTitle;
        VisualElement queueModes;
        VisualElement queueMoreModes;
        VisualElement queueMapsTitle;
        VisualElement queueMaps;
        VisualElement queueRegionRow;
        Label queueRegion;
        VisualElement queueRegionOnly;
        Label queueEmpty;
        Button search;

        string selectedQueueMode;
        // The ruleset the queue picker was last built for.
        MatchRulesetType? queueRuleset;
        string family;
        MatchRulesetDescription selectedRuleset;
        GameModeDescription selectedType;
        GameModeMap selectedMap;
        LobbyPlayMode mode;

        [UxmlAttribute]
        public string Family
        {
            get => family;
            set
            {
                // Setting the same family again must not rebuild, because BuildRulesets clears the
                // selection.
                if (family == value) return;
                if (opened) Debug.LogWarning("LobbyPlay.Family changed after Open() - not supported.");
                family = value;
                // Rebuilding drops the selected ruleset. A later Open() picks one again.
                BuildRulesets();
            }
        }

        public MatchRulesetDescription SelectedRuleset => selectedRuleset;
        public GameModeDescription SelectedType => selectedType;
        public GameModeMap SelectedMap => selectedMap;
        public LobbyPlayMode Mode => mode;

        public LobbyLookPicker LookPicker => lookPicker;
        public LobbyRaceCard RaceCard => raceCard;

        public VisualElement DefaultFocus =>
            (mode == LobbyPlayMode.Host ? modeHost : modeJoin).Q<UnityEngine.UIElements.Button>();

        /// <summary>
        /// The host's saved ruleset choice. Supplied by the screen, not here -
        /// the bar has no idea APIs exist.
        /// </summary>
        public ILobbyPlayMemory Memory { get; set; }

        /// <summary>
        /// What this bar may do about ranked. Null falls back to the current
        /// policy, so a screen that never wires this still behaves.
        /// </summary>
        public RankedHostPolicy Policy { get; set; }

        /// <summary>
        /// Whether the queue can be searched right now, and why not.
        /// </summary>
        public RankedAvailability Availability { get; private set; }

        /// <summary>
        /// How many can play right now. Supplied by the screen, not here.
        /// </summary>
        public Func<PoolLight> PoolLightOf { get; set; }

        /// <summary>
        /// A ranked ruleset this bar may not host: it is queued for instead.
        /// </summary>
        public bool IsQueue
        {
            get
            {
                // Only a ranked ruleset that the current policy refuses to host counts as a queue.
                // A ranked ruleset the policy can host still shows the normal Host page.
                return selectedRuleset != null && RankedHostPolicy.IsRanked(selectedRuleset.type)
                    && !CurrentPolicy.CanHost(selectedRuleset.type);
            }
        }

        public string SelectedQueueMode => selectedQueueMode;

        /// <summary>
        /// The season's end, for the menu's subtitle.
        /// </summary>
        public UiLine SeasonEnds { get; private set; }

        /// <summary>
        /// The race card was opened -> (the race, the selected ruleset).
        /// </summary>
        public event Action<CustomizableRace, MatchRulesetType?> onOpenRace;
        /// <summary>
        /// Search was pressed on a queue -> (ruleset, mode, region).
        /// </summary>
        public event Action<QueueChoice> onSearch;
        /// <summary>
        /// The season info button -> the season's id.
        /// </summary>
        public event Action<string> onSeasonInfo;

        /// <summary>
        /// How to host, async: session name, scene, mode, ruleset and settings;
        /// true once hosted.
        /// </summary>
        public Func<string, string, GameModeType, MatchRulesetType, IReadOnlyDictionary<string, int>, Task<bool>>
            HostWith { get; set; } = NetworkManager.HostMultiplayer;

        readonly List<MatchRulesetDescription> familyRulesets = new List<MatchRulesetDescription>();

        readonly List<GameModeDescription> types = new List<GameModeDescription>();
        readonly Dictionary<string, int> selectedSettings = new Dictionary<string, int>();
        readonly Dictionary<string, SelectBox> settingSelects = new Dictionary<string, SelectBox>();
        List<SessionInfo> sessions = new List<SessionInfo>();

        public LobbyPlay()
        {
            // The tree is cloned before any query, so every Q below assumes these names exist in
            // the asset.
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyPlay/LobbyPlay").CloneTree(this);

            rulesets = this.Q<VisualElement>("Rulesets");
            modeHost = this.Q<Button>("ModeHost");
            modeJoin = this.Q<Button>("ModeJoin");
            hostContent = this.Q<VisualElement>("HostContent");
            joinContent = this.Q<VisualElement>("JoinContent");
            typeSelect = this.Q<SelectBox>("TypeSelect");
            settings = this.Q<VisualElement>("SettingsList");
            mapSelect = this.Q<MapSelect>("MapSelect");
            host = this.Q<Button>("Host");
            sessionList = this.Q<MultiplayerSessionList>("SessionList");
            tierSelect = this.Q<SelectBox>("TierSelect");
            joinEmpty = this.Q<VisualElement>("JoinEmpty");

            lookPicker = this.Q<LobbyLookPicker>("LookPicker");
            raceCard = this.Q<LobbyRaceCard>("RaceCard");

            queueContent = this.Q<VisualElement>("QueueContent");
            queueSeason = this.Q<VisualElement>("QueueSeason");
            queueSeasonName = this.Q<Label>("QueueSeasonName");
            queueSeasonEnds = this.Q<Label>("QueueSeasonEnds");
            seasonInfo = this.Q<Button>("SeasonInfo");
            queueModeTitle = this.Q<VisualElement>("QueueModeTitle");
            queueModes = this.Q<VisualElement>("QueueModes");
            queueMoreModes = this.Q<VisualElement>("QueueMoreModes");
            queueMapsTitle = this.Q<VisualElement>("QueueMapsTitle");
            queueMaps = this.Q<VisualElement>("QueueMaps");
            queueRegionRow = this.Q<VisualElement>("QueueRegionRow");
            queueRegion = this.Q<Label>("QueueRegion");
            queueRegionOnly = this.Q<VisualElement>("QueueRegionOnly");
            queueEmpty = this.Q<Label>("QueueEmpty");
            search = this.Q<Button>("Search");

            // Reparented, not moved: the card is a viewport page and the picker
            // is the bar's, and the .uxml is two children.
            this.Q<VisualElement>("RaceSelectSlot").Add(lookPicker.RaceSelect);
            // Read through a lambda on each call, so a profile source set on the picker later is
            // still seen.
            raceCard.AccountProfile = () => lookPicker.AccountProfile?.Invoke();

            lookPicker.onChanged += UpdateRaceCard;
            raceCard.onOpen += OnRaceCardOpened;

            modeHost.clicked += OnModeClicked_host;
            modeJoin.clicked += OnModeClicked_join;
            typeSelect.onValueChanged += OnTypeChanged;
            mapSelect.onSelect += OnMapChanged;
            host.clicked += OnHostClicked;
            tierSelect.onValueChanged += OnSettingChanged;
            search.clicked += OnSearchClicked;
            seasonInfo.clicked += OnSeasonInfoClicked;

            // Subscribed only while attached: AttachToPanel fires each time the
            // screen opens, and Detach undoes it.
            RegisterCallback<AttachToPanelEvent>(_ => SeasonAvailability.changed += OnSeasonsChanged);
            RegisterCallback<DetachFromPanelEvent>(_ => SeasonAvailability.changed -= OnSeasonsChanged);

            // Static, process-wide: same shape as SeasonAvailability.
            RegisterCallback<AttachToPanelEvent>(_ => MatchmakingLobby.changed += OnMatchmakingChanged);
            RegisterCallback<DetachFromPanelEvent>(_ => MatchmakingLobby.changed -= OnMatchmakingChanged);

            // Builds with whatever family the attribute has set by now. An empty family leaves the
            // list empty until Family is set.
            BuildRulesets();
            SelectMode(LobbyPlayMode.Host);
            UpdateSessions();
            host.SetEnabled(CanHost());
        }

        /// <summary>
        /// Open() restores the ruleset the host played last, with its settings:
        /// the table stays up between matches, and going back to quick unranked
        /// to start another is the job every time. The first open on a machine
        /// has nothing saved and shows the recommended default.
        /// </summary>
        public void Open()
        {
            opened = true;
            // A new open clears the in-flight flag. Bumping the epoch makes a host attempt from an
            // earlier open ignore its own failure when it returns.
            hosting = false;
            hostEpoch++;

            // Held around the whole restore, so none of the interim selections are saved as the
            // player's choice.
            quiet++;
            try
            {
                SelectMode(LobbyPlayMode.Host);

                // The saved choice is read only on the first Open(), not on every open.
                if (!memoryRead)
                {
                    memoryRead = true;
                    pending = LoadChoice();
                }
                // Seasons may have changed while the panel was closed. The list is rebuilt before
                // a ruleset is chosen from it.
                if (seasonVersion != SeasonAvailability.Version) RebuildRulesets();

                // What's shown must be what Host would host. A choice held from
                // an earlier open is kept as it is.
                if (selectedRuleset == null) SelectRememberedOrDefault();
            }
            finally
            {
                quiet--;
            }
            // Recomputed outside the quiet block, after everything it depends on is settled.
            host.SetEnabled(CanHost());
            // After the choice is back, not before: a restored ruleset can be queue.
            UpdateQueue();
        }

        public void SelectMode(LobbyPlayMode _mode)
        {
            // Leaving has to write back what the slider says: the thumb only
            // moves on input, so nothing else here sees the drag.
            ReadSettings();

            // The mode is set after ReadSettings, because ReadSettings reads the selects belonging
            // to the mode being left.
            mode = _mode;
            ShowSettings();

            bool _host = _mode == LobbyPlayMode.Host;

            joinContent.style.display = _host ? DisplayStyle.None : DisplayStyle.Flex;

            modeHost.EnableInClassList(MODE_SELECTED, _host);
            modeJoin.EnableInClassList(MODE_SELECTED, !_host);

            UpdateQueue();
            UpdateSessions();
        }

        /// <summary>
        /// Which page the queue picker shows for the chosen ruleset.
        /// </summary>
        public void SelectQueueMode(string _mode)
        {
            var _modes = QueueModes(QueuePlaylist());
            // Ignores null and any mode the current playlist does not offer, so selectedQueueMode
            // always names a card that exists.
            if (_mode == null || !_modes.Contains(_mode))
                return;

            selectedQueueMode = _mode;
            MarkQueueModes();
            RenderQueueMaps(QueuePlaylist());
        }

        public void SetSessions(List<SessionInfo> _sessions)
        {
            // Null is treated as "no sessions", so the filters below never see a null list.
            sessions = _sessions ?? new List<SessionInfo>();
            UpdateSessions();
        }

        /// <summary>
        /// The menu's look trigger: the viewport, the picker over the bar.
        /// Forwarded, so the menu never holds the lookPicker.
        /// </summary>
        public void ShowLook(ICharacterPreview _preview)
        {
            if (_preview != null) lookPicker.Open(_preview);
        }

        public void HideLook()
        {
            lookPicker.Close();
        }

        // #25. Rebuilds keep what was shown and what the host is looking at:
        // the list can change under an open lobby.
        //
        // The ruleset that was shown is remembered, not its place in the list:
        // a season can appear while the host is still here.
        void RebuildRulesets()
        {
            // Captured before BuildRulesets, which clears selectedRuleset.
            LobbyPlayChoice _shown = selectedRuleset != null ? Capture() : null;

            BuildRulesets();

            quiet++;
            try
            {
                // Looked up by type name in the new list. A ruleset that vanished or became
                // unselectable gives null here.
                MatchRulesetDescription _restored = SelectableRuleset(_shown);

                // A choice the host actually made on a past open outranks
                // whatever else is on screen - and rebuilding the list for a
                // season that isn't the remembered one must not eat it.
                if (opened && SelectableRuleset(pending) != null) SelectRememberedOrDefault();
                else if (_restored != null) Restore(_restored, _shown);
                else if (opened) SelectRememberedOrDefault();
            }
            finally
            {
                quiet--;
            }

            host.SetEnabled(CanHost());
        }

        /// <summary>
        /// A remembered ruleset goes straight back, its settings with it. The
        /// default is the first ruleset that can actually be played - the
        /// family's first item can be the season and therefore refused.
        ///
        /// The remembered choice is used once: cleared when it lands.
        /// </summary>
        void SelectRememberedOrDefault()
        {
            // Only a choice this family still offers and can play is restored. Otherwise the first
            // selectable ruleset is used.
            var _remembered = SelectableRuleset(pending);
            if (_remembered != null)
            {
                Restore(_remembered, pending);
                // Cleared only once it has actually landed. An unplayable choice stays pending for
                // a later rebuild.
                pending = null;
                return;
            }

            // If no ruleset is selectable, nothing is selected and Host stays disabled.
            foreach (var _ruleset in familyRulesets)
            {
                if (!_ruleset.selectable) continue;
                SelectRuleset(_ruleset);
                return;
            }
        }

        /// <summary>
        /// The remembered ruleset, if this family still has it and it can be
        /// played - so a "*. Coming Later" is never pre-selected. Null also for
        /// no choice at all, and for one a release changes under us.
        /// </summary>
        MatchRulesetDescription SelectableRuleset(LobbyPlayChoice _choice)
        {
            if (_choice == null || string.IsNullOrEmpty(_choice.ruleset)) return null;

            // Matched by the enum's name, which is how Capture stores it. Renaming an enum member
            // loses older saved choices.
            return familyRulesets.Find(
                r => r.selectable && r.type.ToString() == _choice.ruleset);
        }

        void Restore(MatchRulesetDescription _ruleset, LobbyPlayChoice _choice)
        {
            quiet++;
            try
            {
                SelectRuleset(_ruleset);
                // SelectRuleset can refuse. The choice's type, map and settings are applied only
                // to the ruleset that actually took.
                if (_choice == null || selectedRuleset != _ruleset) return;

                int _type = types.FindIndex(d => d.type.ToString() == _choice.type);
                // Index 0 is already selected by FillRuleset. A type that is not found (-1) keeps
                // it.
                if (_type > 0)
                {
                    typeSelect.Index = _type;
                    SelectType(types[_type]);
                }

                // Looked up after the type is applied. A map saved under another type is simply
                // not found.
                var _map = selectedType?.maps.Find(m => m.sceneName == _choice.map);
                if (_map != null)
                {
                    selectedMap = _map;
                    mapSelect.SelectedMap = _map;
                }

                // The two lists are read pairwise. If their lengths differ, only the common prefix
                // is used. For example, 3 ids with 2 values gives 2 settings.
                int _count = Math.Min(
                    _choice.settingIds?.Count ?? 0, _choice.settingValues?.Count ?? 0);
                for (int i = 0; i < _count; i++)
                {
                    // Ids no longer in the ruleset are dropped, as are values the setting no
                    // longer offers.
                    var _setting = selectedRuleset.settings.Find(s => s.id == _choice.settingIds[i]);
                    // Locked settings hold their only value; a remembered one
                    // that the picker can't show is the same not-shown, not wrong.
                    if (_setting != null && !_setting.locked
                        && _setting.valueLabels.ContainsKey(_choice.settingValues[i]))
                        selectedSettings[_setting.id] = _choice.settingValues[i];
                }

                // The selects are pushed to match the restored values, since they were built
                // showing the defaults.
                ShowSettings();
                UpdateSessions();
                host.SetEnabled(CanHost());
            }
            finally
            {
                quiet--;
            }
        }

        LobbyPlayChoice Capture()
        {
            // reading back first: a slider's thumb only finishes moving on
            // pointer-up, so what it is resting on can lag what it shows.
            ReadSettings();
            // Enums and maps are stored as names, so the saved choice outlives reordering.
            var _choice = new LobbyPlayChoice
            {
                ruleset = selectedRuleset?.type.ToString(),
                type = selectedType?.type.ToString(),
                map = selectedMap?.sceneName,
            };
            // Ids and values are written as two parallel lists in the same order. Restore relies
            // on index i pairing them.
            foreach (var _pair in selectedSettings)
            {
                _choice.settingIds.Add(_pair.Key);
                _choice.settingValues.Add(_pair.Value);
            }
            return _choice;
        }

        LobbyPlayChoice LoadChoice()
        {
            if (Memory == null) return null;
            // A failing store is logged and treated as "nothing saved", so Open() never throws
            // from here.
            try { return Memory.Load(family); }
            catch (Exception _e) { Debug.LogException(_e); return null; }
        }

        void Remember()
        {
            // Inside the building, ruleset and type restore one after the other
            // - every interim state need not be remembered.
            if (quiet > 0 || selectedRuleset == null) return;

            // Once there is something to write, the remembered choice is spent.
            pending = null;
            if (Memory == null) return;

            // A save that throws is only logged. The selection on screen stands either way.
            try { Memory.Save(family, Capture()); }
            catch (Exception _e) { Debug.LogException(_e); }
        }

        void OnSeasonsChanged()
        {
            if (seasonVersion != SeasonAvailability.Version) RebuildRulesets();
        }

        void BuildRulesets()
        {
            // Records which season list this build reflects. Open() and OnSeasonsChanged compare
            // against it.
            seasonVersion = SeasonAvailability.Version;
            rulesets.Clear();
            familyRulesets.Clear();
            // Cleared along with the cards. Callers that want a ruleset back must select one
            // again.
            selectedRuleset = null;

            if (!string.IsNullOrEmpty(family))
                familyRulesets.AddRange(MatchRulesetDescription.ForFamily(family));

            // One ruleset is no choice to make. Shown when there is one to
            // choose from, whether or not that choice can be played yet.
            rulesets.style.display = familyRulesets.Count > 1
                ? DisplayStyle.Flex : DisplayStyle.None;

            foreach (var _ruleset in familyRulesets)
                rulesets.Add(MakeRulesetCard(_ruleset));
        }

        VisualElement MakeRulesetCard(MatchRulesetDescription _ruleset)
        {
            VisualElement _card;

            // Only playable rulesets get a clickable button. A locked one is a plain element that
            // cannot take focus.
            if (_ruleset.selectable)
            {
                // A button: it fires on release, where a press that drifts off
                // must not pick a card nobody meant.
                var _button = new UnityEngine.UIElements.Button();
                _button.text = string.Empty;
                _button.clicked += () => OnRulesetClicked(_ruleset);
                _button.AddToClassList("lobbyPlay_ruleset--open");
                _card = _button;
            }
            else
            {
                _card = new VisualElement() { focusable = false };
                _card.AddToClassList("lobbyPlay_ruleset--locked");
            }

            _card.name = $"Ruleset_{_ruleset.type}";
            // The card keeps its ruleset so FillRuleset can mark the selected card by identity.
            _card.userData = _ruleset;
            _card.AddToClassList("lobbyPlay_ruleset");

            var _name = new Label()
            {
                LabelText = _ruleset.name,
                Uppercase = true,
            };
            _name.AddToClassList("lobbyPlay_rulesetName");
            _card.Add(_name);

            var _description = new Label()
            {
                LabelText = _ruleset.description,
            };
            _description.AddToClassList("lobbyPlay_rulesetDescription");
            _card.Add(_description);

            if (!_ruleset.selectable)
                _card.Add(MakeBadge("lobbyPlay_badge"));

            return _card;
        }

        static ComingLaterBadge MakeBadge(string _hostClass)
        {
            var _badge = new ComingLaterBadge();
            if (!string.IsNullOrEmpty(_hostClass)) _badge.AddToClassList(_hostClass);
            return _badge;
        }

        void SelectRuleset(MatchRulesetDescription _ruleset)
        {
            // A card that can't be chosen is not "chosen". Its settings and
            // Host would then describe a ruleset the body cannot build.
            if (_ruleset == null || !_ruleset.selectable) return;

            // Reselecting the current ruleset is a no-op, so clicking its card again keeps the
            // chosen settings.
            if (_ruleset == selectedRuleset) return;

            quiet++;
            // Filling selects a type and map along the way. Quiet keeps those from being saved one
            // by one, and a single Remember follows.
            try { FillRuleset(_ruleset); }
            finally { quiet--; }

            Remember();
        }

        void FillRuleset(MatchRulesetDescription _ruleset)
        {
            selectedRuleset = _ruleset;

            foreach (var _card in rulesets.Children())
                _card.EnableInClassList(SELECTED_CLASS, _card.userData == (object)_ruleset);

            // Settings are rebuilt before the types, so SelectType's UpdateSessions reads this
            // ruleset's settings.
            BuildSettings();
            UpdateRaceCard();

            types.Clear();
            foreach (var _gameType in _ruleset.gameTypes)
            {
                GameModeDescription _mode;
                // Game types with no description are skipped. An empty result leaves the type and
                // map null, and Host disabled.
                if (GameModeDescription.modes.TryGetValue(_gameType, out _mode)) types.Add(_mode);
            }

            typeSelect.Choices = types.ConvertAll(d => d.name);
            if (types.Count > 0) typeSelect.Index = 0;

            SelectType(types.Count > 0 ? types[0] : null);

            UpdateQueue();
        }

        void BuildSettings()
        {
            settings.Clear();
            selectedSettings.Clear();
            settingSelects.Clear();

            foreach (var _setting in selectedRuleset.settings)
            {
                var _group = new VisualElement() { name = "Setting_" + _setting.id };
                _group.AddToClassList("lobbyPlay_setting");

                var _label = new Label()
                {
                    LabelText = _setting.name,
                    Uppercase = true,
                };
                _label.AddToClassList("lobbyPlay_fieldLabel");
                _group.Add(_label);

                // Every setting gets its default first, locked or not. The host dictionary
                // therefore always carries a value for each id.
                selectedSettings[_setting.id] = _setting.defaultValue;

                if (_setting.locked)
                {
                    string _locked;
                    // A locked default without a label shows no value text. Its value is still
                    // sent.
                    if (_setting.valueLabels.TryGetValue(_setting.defaultValue, out _locked))
                    {
                        var _value = new Label()
                        {
                            name = "Setting_" + _setting.id + "_Value",
                            LabelText = _locked,
                            Uppercase = true,
                        };
                        _value.AddToClassList("lobbyPlay_settingValue");
                        _group.Add(_value);
                    }
                }
                else
                {
                    // Ascending by value, so "Off" is at the left edge.
                    var _values = SettingValues(_setting);

                    var _select = new SelectBox
                    {
                        name = "Setting_" + _setting.id + "_Select",
                    };
                    _select.AddToClassList("lobbyPlay_settingSelect");
                    // Choice i is the label of the i-th smallest value. ReadSelect maps index i
                    // back through the same ordering.
                    _select.Choices = _values.ConvertAll(v => _setting.valueLabels[v]);
                    // A default missing from the labels gives index -1.
                    _select.Index = _values.IndexOf(_setting.defaultValue);
                    _select.onValueChanged += OnSettingChanged;

                    settingSelects[_setting.id] = _select;
                    _group.Add(_select);
                }

                settings.Add(_group);
            }

            BuildTierSelect();
        }

        void BuildTierSelect()
        {
            var _tier = StartTierSetting();
            if (_tier == null)
            {
                tierSelect.style.display = DisplayStyle.None;
                return;
            }

            // Uses the same ascending order as the settings selects, so a tier index means the
            // same value in both.
            tierSelect.Choices = SettingValues(_tier).ConvertAll(v => _tier.valueLabels[v]);
            tierSelect.style.display = DisplayStyle.Flex;
            // The ruleset it lives on can already have it set. ShowSettings()
            // shows the other half of the UI - the two must not diverge.
            ShowSettings();
        }

        MatchRulesetSetting StartTierSetting()
        {
            return selectedRuleset?.settings.Find(
                s => s.id == START_TIER_ID);
        }

        /// <summary>
        /// The values offered, ascending - so "Off" is at the left.
        /// </summary>
        static List<int> SettingValues(MatchRulesetSetting _setting)
        {
            // For example, labels keyed {2, 0, 1} give [0, 1, 2], so select index 1 means value 1.
            return _setting.valueLabels.Keys.OrderBy(k => k).ToList();
        }

        void ReadSettings()
        {
            if (selectedRuleset == null) return;

            // Join narrows by tier alone; switching here must not wipe
            // what was chosen under Host.
            if (mode == LobbyPlayMode.Join)
            {
                var _join = StartTierSetting();
                if (_join != null) ReadSelect(_join, tierSelect);
                return;
            }

            // Only the unlocked settings have selects. Locked ones keep the default set in
            // BuildSettings.
            foreach (var _pair in settingSelects)
            {
                var _setting = selectedRuleset.settings.Find(s => s.id == _pair.Key);
                if (_setting != null) ReadSelect(_setting, _pair.Value);
            }
        }

        void ReadSelect(MatchRulesetSetting _setting, SelectBox _select)
        {
            var _values = SettingValues(_setting);
            int _index = _select.Index;
            // An out-of-range index (nothing chosen, or choices shorter than values) leaves the
            // stored value as it was.
            if (_index >= 0 && _index < _values.Count) selectedSettings[_setting.id] = _values[_index];
        }

        // #29. Host opens with every setting at its default, and the mode tab
        // rebuilds the settings on every switch - the selects showed one thing
        // while the choice behind them was another.
        void ShowSettings()
        {
            if (selectedRuleset == null) return;

            foreach (var _pair in settingSelects)
            {
                var _setting = selectedRuleset.settings.Find(s => s.id == _pair.Key);
                if (_setting != null) ShowSelect(_setting, _pair.Value);
            }

            var _tier = StartTierSetting();
            if (_tier != null) ShowSelect(_tier, tierSelect);
        }

        void ShowSelect(MatchRulesetSetting _setting, SelectBox _select)
        {
            int _value;
            // A setting with no stored value leaves its select alone.
            if (!selectedSettings.TryGetValue(_setting.id, out _value)) return;

            int _index = SettingValues(_setting).IndexOf(_value);
            // Assigned only on a real change, so setting the index does not needlessly re-raise
            // onValueChanged.
            if (_index >= 0 && _select.Index != _index) _select.Index = _index;
        }

        void SelectType(GameModeDescription _type)
        {
            selectedType = _type;
            // Each type change resets the map to its first. Restore sets the saved map after this.
            selectedMap = _type != null && _type.maps.Count > 0 ? _type.maps[0] : null;
            mapSelect.Maps = _type?.maps ?? new List<GameModeMap>();
            mapSelect.SelectedMap = selectedMap;

            host.SetEnabled(CanHost());
            UpdateSessions();
        }

        RankedHostPolicy CurrentPolicy => Policy ?? RankedHostPolicy.Current;

        bool CanHost()
        {
            return !hosting
                && selectedRuleset != null
                && CurrentPolicy.CanHost(selectedRuleset.type)
                && selectedType != null
                && selectedMap != null;
        }

        void UpdateSessions()
        {
            // Reads back first: the slider's thumb can still be mid-drag, so
            // what it is resting on and what it shows are allowed to differ.
            ReadSettings();

            // Filters by tier only when the ruleset has a start tier. The stored int is narrowed
            // through byte, so a value of 2 becomes tier 2.
            SwiftStartingTier? _tier = StartTierSetting() != null
                && selectedSettings.TryGetValue(START_TIER_ID, out int _value)
                ? (SwiftStartingTier)(byte)_value
                : (SwiftStartingTier?)null;

            // Queue rulesets show no sessions in Join, and neither does a half-made selection.
            List<SessionInfo> _shown = selectedType == null || selectedRuleset == null || IsQueue
                ? new List<SessionInfo>()
                : sessions.FindAll(s =>
                    SessionFilter.Matches(s.Properties, selectedType.type, selectedRuleset.type, _tier)
                    && CurrentPolicy.ShowsInJoin(s.Properties));

            sessionList.SessionInfos = _shown;
            joinEmpty.style.display = _shown.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Each call claims the ticket it started with; Open() voids any run
        // still going.
        int hostEpoch;

        async Task HostMatch()
        {
            // Claims a fresh ticket. Any later click or Open() moves hostEpoch past it.
            int _epoch = ++hostEpoch;
            ReadSettings();

            // Copied, so later slider moves cannot change what is being hosted.
            var _settings = new Dictionary<string, int>(selectedSettings);

            bool _hosted;
            try
            {
                _hosted = await HostWith(
                    Guid.NewGuid().ToString(),
                    selectedMap.sceneName,
                    selectedType.type,
                    selectedRuleset.type,
                    _settings);
            }
            catch (Exception _e)
            {
                Debug.LogException(_e);
                _hosted = false;
            }

            // On success, hosting stays true and Host stays disabled until the next Open() resets
            // it.
            if (_hosted) return;

            // The ticket is what separates "that run lost" from "this one".
            if (_epoch != hostEpoch) return;
            hosting = false;
            host.SetEnabled(CanHost());
        }

        void UpdateRaceCard()
        {
            raceCard.Show(lookPicker.Race, selectedRuleset?.type);
        }

        void UpdateQueue()
        {
            bool _queue = IsQueue;
            bool _host = mode == LobbyPlayMode.Host;

            modeHost.Label = _queue ? "menu.multiplayer.switch.search" : "menu.multiplayer.switch.host";
            // The host and queue pages are mutually exclusive, and both are hidden in Join.
            hostContent.style.display = _host && !_queue ? DisplayStyle.Flex : DisplayStyle.None;
            queueContent.style.display = _host && _queue ? DisplayStyle.Flex : DisplayStyle.None;

            if (_queue)
            {
                BuildQueuePicker();
                return;
            }
            // Forgets the queue ruleset, so coming back to a queue always picks its first mode
            // again.
            queueRuleset = null;
        }

        PlaylistData QueuePlaylist()
        {
            if (!IsQueue) return null;
            return MatchmakingLobby.PlaylistFor(selectedRuleset.type);
        }

        List<string> QueueModes(PlaylistData _playlist)
        {
            var _modes = new List<string>();
            if (_playlist == null) return _modes;

            // Only Progression gets the extra "any" entry, always first, so it is the default
            // there.
            if (selectedRuleset.type == MatchRulesetType.Progression) _modes.Add(QUEUE_ANY);

            foreach (var _entry in _playlist.modes)
            {
                // Blank, null and repeated modes are dropped, so each card name is unique.
                if (_entry != null && !string.IsNullOrEmpty(_entry.mode) && !_modes.Contains(_entry.mode))
                    _modes.Add(_entry.mode);
            }
            return _modes;
        }

        void BuildQueuePicker()
        {
            MatchRulesetType _ruleset = selectedRuleset.type;
            PlaylistData _playlist = QueuePlaylist();
            List<string> _modes = QueueModes(_playlist);
            PlaylistsData.Season _season = MatchmakingLobby.Playlists?.season;
            bool _showSeason = _ruleset == MatchRulesetType.Season && _season != null;

            queueSeason.style.display = _showSeason ? DisplayStyle.Flex : DisplayStyle.None;
            // Always set, so a caller reading SeasonEnds never sees a stale season.
            SeasonEnds = _showSeason
                ? new UiLine("general.matchmaking.picker.seasonEnds",
                    MatchmakingLobby.SeasonEndsValues(_season.endsAt, DateTimeOffset.UtcNow))
                : new UiLine(null, null);
            if (_showSeason)
            {
                queueSeasonName.SetText(UiText.FromServer(_season.name ?? ""));
                queueSeasonEnds.TranslateLabel = false;
                queueSeasonEnds.LabelText = MatchmakingLobby.Text(SeasonEnds.key, SeasonEnds.values);
                seasonInfo.SetEnabled(!string.IsNullOrEmpty(_season.seasonId));
            }

            // A mode picked under another ruleset, or one the playlist no
            // longer has, falls back to the first.
            if (queueRuleset != _ruleset || !_modes.Contains(selectedQueueMode))
                selectedQueueMode = _modes.Count > 0 ? _modes[0] : null;
            queueRuleset = _ruleset;

            bool _hasPlaylist = _playlist != null;

            Availability = RankedAvailability.Of(
                CurrentPolicy,
                _ruleset,
                MatchmakingLobby.Playlists,
                MatchmakingLobby.Playlists?.served,
                MatchmakingLobby.Refusal,
                PoolLightOf?.Invoke() ?? default(PoolLight));

            // The policy's reason wins. With no reason and no playlist, the generic empty message
            // is shown.
            string _reason = Availability.reasonKey ?? (_hasPlaylist ? null : "general.matchmaking.picker.empty");
            queueEmpty.style.display = _reason != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (_reason != null) queueEmpty.LabelText = _reason;

            queueModeTitle.style.display = _hasPlaylist ? DisplayStyle.Flex : DisplayStyle.None;
            queueMapsTitle.style.display = _hasPlaylist ? DisplayStyle.Flex : DisplayStyle.None;
            queueMoreModes.style.display = _hasPlaylist && _ruleset == MatchRulesetType.Season
                ? DisplayStyle.Flex : DisplayStyle.None;
            // Search needs both a playlist and an enabled availability. OnSearchClicked checks the
            // same again.
            search.SetEnabled(_hasPlaylist && Availability.enabled);

            queueModes.Clear();
            foreach (var _mode in _modes)
                queueModes.Add(MakeQueueModeCard(_mode, _playlist));

            MarkQueueModes();
            RenderQueueMaps(_playlist);

            // Only the first region is shown and sent. The "only" note appears when exactly one
            // region exists.
            string _region = _playlist?.regions != null && _playlist.regions.Count > 0 ? _playlist.regions[0] : null;
            queueRegionRow.style.display = _region != null ? DisplayStyle.Flex : DisplayStyle.None;
            queueRegion.TranslateLabel = false;
            queueRegion.LabelText = MatchmakingLobby.RegionText(_region);
            queueRegionOnly.style.display = _playlist?.regions != null && _playlist.regions.Count == 1
                ? DisplayStyle.Flex : DisplayStyle.None;
        }

        VisualElement MakeQueueModeCard(string _mode, PlaylistData _playlist)
        {
            var _card = new UnityEngine.UIElements.Button();
            _card.text = string.Empty;
            _card.name = "QueueMode_" + _mode;
            _card.AddToClassList(QUEUE_MODE);
            _card.clicked += () => OnQueueModeClicked(_mode);

            var _head = new VisualElement() { pickingMode = PickingMode.Ignore };
            _head.AddToClassList("lobbyPlay_queueModeHead");
            _card.Add(_head);

            string _nameKey = _mode == QUEUE_ANY ? "general.matchmaking.quickJoin" : MatchmakingLobby.ModeNameKey(_mode);
            var _name = new Label()
            {
                LabelText = _nameKey ?? _mode,
                TranslateLabel = _nameKey != null,
                Uppercase = true,
            };
            _name.AddToClassList("lobbyPlay_queueModeName");
            _head.Add(_name);

            var _tag = new Label()
            {
                name = "Selected",
                LabelText = "general.matchmaking.picker.selected",
                Uppercase = true,
            };
            _tag.AddToClassList("lobbyPlay_queueModeTag");
            _head.Add(_tag);

            var _detail = new Label() { name = "Detail" };
            _detail.AddToClassList("lobbyPlay_queueModeDetail");
            if (_mode == QUEUE_ANY)
            {
                _detail.LabelText = "general.matchmaking.quickJoinHint";
            }
            else
            {
                // Modes here came from this playlist. A mode with no rules gets an empty detail
                // rather than failing.
                var _rules = _playlist.modes.Find(x => x?.mode == _mode)?.rules;
                _detail.TranslateLabel = false;
                _detail.LabelText = _rules != null
                    ? MatchmakingLobby.Text("general.matchmaking.picker.modeDetail", new Dictionary<string, string>
                    {
                        { "min", ((int)_rules.minPlayers).ToString(CultureInfo.InvariantCulture) },
                        { "max", ((int)_rules.capacity).ToString(CultureInfo.InvariantCulture) },
                        { "minutes", ((int)Math.Round(_rules.matchSeconds / 60d)).ToString(CultureInfo.InvariantCulture) },
                    })
                    : "";
            }
            _card.Add(_detail);

            return _card;
        }

        void MarkQueueModes()
        {
            foreach (var _card in queueModes.Children())
            {
                // Cards are matched by their name prefix, which has to stay the same as in
                // MakeQueueModeCard.
                bool _selected = _card.name == "QueueMode_" + selectedQueueMode;
                _card.EnableInClassList(QUEUE_MODE_SELECTED, _selected);

                var _tag = _card.Q("Selected");
                if (_tag != null)
                    _tag.style.visibility = _selected ? UnityEngine.UIElements.Visibility.Visible : UnityEngine.UIElements.Visibility.Hidden;
            }
        }

        void RenderQueueMaps(PlaylistData _playlist)
        {
            queueMaps.Clear();
            if (_playlist == null || selectedQueueMode == null) return;

            var _maps = new List<string>();
            foreach (var _entry in _playlist.modes)
            {
                if (_entry?.maps == null) continue;
                // "any" gathers maps from every mode. Duplicates are dropped, keeping the
                // first-seen order.
                if (selectedQueueMode != QUEUE_ANY && _entry.mode != selectedQueueMode) continue;

                foreach (var _map in _entry.maps)
                {
                    if (!string.IsNullOrEmpty(_map) && !_maps.Contains(_map)) _maps.Add(_map);
                }
            }

            foreach (var _map in _maps)
            {
                var _item = new VisualElement() { name = "QueueMap_" + _map, pickingMode = PickingMode.Ignore };
                _item.AddToClassList(QUEUE_MAP);

                var _thumb = new VisualElement() { pickingMode = PickingMode.Ignore };
                _thumb.AddToClassList(QUEUE_MAP_THUMB);
                Texture2D _preview = MatchmakingLobby.MapPreview(_map);
                if (_preview != null) _thumb.style.backgroundImage = new StyleBackground(_preview);
                _item.Add(_thumb);

                // Unknown maps show their raw name untranslated.
                bool _known = MatchmakingLobby.MapKnown(_map);
                var _name = new Label()
                {
                    LabelText = _known ? MatchmakingLobby.MapNameKey(_map) : _map,
                    TranslateLabel = _known,
                };
                _name.AddToClassList("lobbyPlay_queueMapName");
                _item.Add(_name);

                queueMaps.Add(_item);
            }
        }

        void OnMatchmakingChanged()
        {
            UpdateQueue();
            UpdateSessions();
            host.SetEnabled(CanHost());
        }

        void OnQueueModeClicked(string _mode)
        {
            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
            SelectQueueMode(_mode);
        }

        void OnSeasonInfoClicked()
        {
            string _seasonId = MatchmakingLobby.Playlists?.season?.seasonId;
            // Acts only while the Season queue is showing and a season id exists. This matches
            // when the button was enabled.
            if (!IsQueue || selectedRuleset.type != MatchRulesetType.Season || string.IsNullOrEmpty(_seasonId))
                return;

            onSeasonInfo?.Invoke(_seasonId);
        }

        void OnSearchClicked()
        {
            var _playlist = QueuePlaylist();
            // Checked again at press time, because matchmaking state can change after the picker
            // was built.
            if (_playlist == null || selectedQueueMode == null || !Availability.enabled) return;

            string _region = _playlist.regions != null && _playlist.regions.Count > 0 ? _playlist.regions[0] : null;
            onSearch?.Invoke(new QueueChoice(ApiRuleset.Of(selectedRuleset.type), selectedQueueMode, _region));
        }

        void OnRaceCardOpened(CustomizableRace _race)
        {
            onOpenRace?.Invoke(_race, selectedRuleset?.type);
        }

        void OnModeClicked_host()
        {
            SelectMode(LobbyPlayMode.Host);
        }

        void OnModeClicked_join()
        {
            SelectMode(LobbyPlayMode.Join);
        }

        void OnRulesetClicked(MatchRulesetDescription _ruleset)
        {
            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
            SelectRuleset(_ruleset);
        }

        void OnSettingChanged(int _index)
        {
            // A restore pushing its values into the selects is not read back while it runs.
            if (quiet == 0) ReadSettings();
            // Pushes the value back, so the tier select and the host select show the same value.
            ShowSettings();
            UpdateSessions();
            Remember();
        }

        void OnTypeChanged(int _index)
        {
            // Out-of-range indices, such as -1 while the choices change, are ignored.
            if (_index < 0 || _index >= types.Count) return;

            SelectType(types[_index]);
            Remember();
        }

        void OnMapChanged(GameModeMap _map)
        {
            selectedMap = _map;
            host.SetEnabled(CanHost());
            Remember();
        }

        void OnHostClicked()
        {
            if (!CanHost()) return;

            // Set before starting the task, so a second click can't host twice. CanHost now
            // returns false.
            hosting = true;
            host.SetEnabled(CanHost());
            TaskObserver.Observe(HostMatch(), "HostMultiplayer");
        }

        bool opened;
        bool hosting;
        int seasonVersion;

        // > 0 while the bar is being rebuilt around a choice: every ruleset
        // the family holds, and every setting inside one body - none of those
        // is what the host just picked.
        int quiet;

        // Whether the remembered choice has been read yet - once per run, at
        // the first Open().
        bool memoryRead;

        // The remembered choice, held until a ruleset it names can be selected.
        LobbyPlayChoice pending;
    }
}
