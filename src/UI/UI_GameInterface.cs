using EvraRex;

using Fusion;
using Fusion.Statistics;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace chronicle.UI
{
    public class UI_GameInterface : MonoBehaviour
    {
        // label key of the "Respawn in N" dialog; also its fallback text
        public const string RESPAWN_KEY = "gameMode.match.respawn.countdown";

        private VisualElement ui;

        private StatsBar stats_health;
        private StatsBar stats_mana;
        private ActionBar actionBar;

        private BuffBar buffBar;
        private TargetCursor targetCursor;
        private StaminaRing staminaRing;
        private Label respawnCountdown;
        private int shownRespawnSeconds;

        // the weapon HUD's gun model; assigned in the inspector to the prefab's WeaponViewerModel
        [SerializeField] private WeaponViewerModel weaponViewer;

        // the Character window's paper-doll model; assigned in the inspector to the prefab's CharacterViewer
        [SerializeField] private CharacterViewer characterViewer;

        // caches the drawn weapon, so the card is only redrawn on a change
        private WeaponView weaponView;
        private WeaponInfo shownWeapon;

        // caches the drawn weapon buff: its element and temperature levels
        private WeaponBuffNetworked shownBuff;

        /// buttons under the weapon HUD that step through the player's unlocked weapons
        private Button weaponUpButton;
        private Button weaponDownButton;

        // keyboard binds of the Weapon Next / Weapon Previous actions
        private InputAction weaponNextAction;
        private InputAction weaponPreviousAction;

        // the windows
        private PerkWindow window_perk;
        private CharacterWindow window_char;
        private SkillBookWindow window_skillBook;
        private SkillForgeWindow window_skillForge;
        private ResearchWindow window_research;
        private CombatLogWindow window_combatLog;
        private CombatLogCompact combatLogCompact;

        // the combat log buffer shared by the combat log window and the compact log, and the feed that fills it
        private CombatLog combatLog;
        private CombatLogFeed combatLogFeed;

        public PerkWindow     PerkWindow => window_perk;
        public CharacterWindow CharacterWindow => window_char;
        public SkillBookWindow SkillBookWindow => window_skillBook;
        public SkillForgeWindow SkillForgeWindow => window_skillForge;
        public ResearchWindow ResearchWindow => window_research;
        public CombatLogWindow CombatLogWindow => window_combatLog;

        /// <summary>
        /// Ping counter and traffic readout; LateUpdate refreshes it once a second
        /// </summary>
        private PingInfo ping;

        /// <summary>
        /// The runner the traffic totals are counted for - a new one starts them over
        /// </summary>
        private NetworkRunner meteredRunner;

        /// <summary>
        /// The connection kind the readout is resolved for
        /// </summary>
        private NetPeer netPeer;

        /// <summary>
        /// Whether the runner's Fusion statistics were available this frame
        /// </summary>
        private bool netStatistics;

        public bool isInMenu { get; private set; }
        public event System.Action onIsInMenuChanged;

        /// <summary>
        /// Pick the visible parts of the ping counter - the ping row, the traffic readout - and fill them
        /// </summary>
        private void ShowNetReadout()
        {
            NetReadoutView _view = NetReadout.Resolve(netPeer, InterfaceSettings.ShowPing, InterfaceSettings.ShowBandwidth, netStatistics);

            ping.Show(_view);

            if ( _view.PingRow )
            {
                ping.Ping = NetworkManager.GetPing();
            }

            if ( _view.Traffic )
            {
                ping.SetTraffic(bandwidth.Up, bandwidth.Down, bandwidth.Count);
            }
        }

        /// <summary>
        /// The settings menu's toggles: re-resolve the readout the moment a switch flips
        /// </summary>
        private void OnInterfaceSettingsChanged()
        {
            ShowNetReadout();
        }

        // while the skill book or forge is open, action bar clicks open the clicked skill in the forge
        private ActionBarForgeClick actionBarForgeClick;

        private float nextPingUpdate = 0f;

        /// <summary>
        /// The profile the Research Tree race tab's stored progress was last read from; the store is rebuilt only when it changes
        /// </summary>
        private ProfileData raceProfile;

        /// the stored race progress read off the profile's perk progression
        private System.Collections.Generic.Dictionary<int, PerkSave> raceStore;

        /// lifetime counters read off the profile's totals
        private LifetimeCounters raceProfileCounters;

        private readonly BandwidthMeter bandwidth = new BandwidthMeter();

        private void OnEnable()
        {
            ui = GetComponent<UIDocument>().rootVisualElement;

            buffBar = ui.Q<BuffBar>("BuffBar");
            targetCursor = ui.Q<TargetCursor>("TargetCursor");
            staminaRing = ui.Q<StaminaRing>("StaminaRing");
            respawnCountdown = ui.Q<Label>("RespawnCountdown");

            stats_health = ui.Q<StatsBar>("Health");
            stats_mana   = ui.Q<StatsBar>("Mana");
            actionBar    = ui.Q<ActionBar>("ActionBar");

            window_perk       = ui.Q<PerkWindow>("PerkWindow");
            window_char       = ui.Q<CharacterWindow>("CharacterWindow");
            window_skillBook  = ui.Q<SkillBookWindow>("SkillBookWindow");
            window_skillForge = ui.Q<SkillForgeWindow>("SkillForgeWindow");
            window_research   = ui.Q<ResearchWindow>("ResearchWindow");
            window_combatLog  = ui.Q<CombatLogWindow>("CombatLogWindow");
            combatLogCompact  = ui.Q<CombatLogCompact>("CombatLogCompact");

            // Created only once per component and kept across disable and enable, so the log keeps
            // its entries when the interface is switched off and on.
            if ( combatLog == null )
            {
                combatLog     = new CombatLog();
                combatLogFeed = new CombatLogFeed(combatLog, CombatLogSources.Default());
            }

            CombatLog.Local   = combatLog;

            // Attached on every enable but only detached in OnDestroy, so repeated enables attach
            // again without a matching detach.
            DamageLogFeed.Attach(this);

            window_combatLog.Log = combatLog;
            combatLogCompact.Log = combatLog;

            // A missing viewer is only warned about; the Character window still gets the null.
            if ( characterViewer == null )
            {
                Debug.LogWarning("UI_GameInterface: characterViewer is not assigned - the Character window's portrait keeps the prefab's default look");
            }

            window_char.Viewer = characterViewer;

            weaponView   = ui.Q<WeaponView>("WeaponView");
            ping         = ui.Q<PingInfo>("Ping");
            bandwidth.Rebase();
            
            weaponUpButton   = ui.Q<Button>("WeaponUp");
            weaponDownButton = ui.Q<Button>("WeaponDown");

            weaponUpButton.clicked   += OnWeaponUpClicked;
            weaponDownButton.clicked += OnWeaponDownClicked;

            weaponNextAction     = InputSystem.actions?.FindAction("Player/WeaponNext");
            weaponPreviousAction = InputSystem.actions?.FindAction("Player/WeaponPrevious");

            if ( weaponNextAction != null )
            {
                weaponNextAction.performed += OnWeaponNextPerformed;
            }

            if ( weaponPreviousAction != null )
            {
                weaponPreviousAction.performed += OnWeaponPreviousPerformed;
            }

            this.PerkWindow.onClose           += OnCloseWindow;
            this.CharacterWindow.onClose      += OnCloseWindow;
            this.SkillBookWindow.onClose      += OnCloseWindow;
            this.SkillBookWindow.onOpenSkillForge += ToggleSkillForgeWindow;
            this.SkillForgeWindow.onClose     += ToggleSkillBookWindow;
            this.ResearchWindow.onClose       += OnCloseWindow;
            this.CombatLogWindow.onClose      += OnCloseWindow;
            this.PerkWindow.onOpenResearch    += OpenResearchFromPerks;

            InterfaceSettings.onChanged += OnInterfaceSettingsChanged;

            actionBarForgeClick = new ActionBarForgeClick(
                actionBar,
                () => SkillBookWindow.ShowWindow,
                () => SkillForgeWindow.ShowWindow,
                OpenSkillInForge);
            actionBarForgeClick.Attach();
        }

        private void OnDisable()
        {
            weaponUpButton.clicked   -= OnWeaponUpClicked;
            weaponDownButton.clicked -= OnWeaponDownClicked;
            
            if ( weaponNextAction != null )
            {
                weaponNextAction.performed -= OnWeaponNextPerformed;
            }
            
            if ( weaponPreviousAction != null )
            {
                weaponPreviousAction.performed -= OnWeaponPreviousPerformed;
            }

            this.PerkWindow.onClose           -= OnCloseWindow;
            this.CharacterWindow.onClose      -= OnCloseWindow;
            this.SkillBookWindow.onClose      -= OnCloseWindow;
            this.SkillBookWindow.onOpenSkillForge -= ToggleSkillForgeWindow;
            this.SkillForgeWindow.onClose     -= ToggleSkillBookWindow;
            this.ResearchWindow.onClose       -= OnCloseWindow;
            this.CombatLogWindow.onClose      -= OnCloseWindow;
            this.PerkWindow.onOpenResearch    -= OpenResearchFromPerks;

            InterfaceSettings.onChanged -= OnInterfaceSettingsChanged;
            actionBarForgeClick?.Detach();
            // Clears the outline so no object stays highlighted while the interface is off.
            OutlineHighlighter.SetTarget(null);
        }

        private void OnDestroy()
        {
            window_perk.PlayerPerks = null;
            window_char.Character = null;
            window_char.Viewer = null;
            window_skillBook.Player = null;
            window_skillForge.Player = null;
            window_research.PlayerPerks = null;
            // A last poll with no player lets the feed close out its state before the log is
            // unhooked.
            combatLogFeed?.Poll(null, 0f);
            window_combatLog.Log = null;
            combatLogCompact.Log = null;
            // Only clears the shared log if it is still this interface's one, so another instance
            // that took over keeps its log.
            if ( CombatLog.Local == combatLog )
            {
                CombatLog.Local = null;
            }
            DamageLogFeed.Detach(this);
        }

        private void LateUpdate()
        {
            // a new runner is a fresh connection, so the traffic totals start over
            NetworkRunner _runner = NetworkManager.ActiveRunner();

            // Reference comparison: a null runner after a live one also counts as a change, so the
            // totals start over when the connection drops as well as when a new one begins.
            if ( _runner != meteredRunner )
            {
                bandwidth.Reset();
                meteredRunner = _runner;
            }

            // Cleared every frame so the readout only offers traffic while this frame's runner
            // actually delivered a complete statistics snapshot.
            netStatistics = false;

            if ( _runner != null && _runner.TryGetFusionStatistics(out FusionStatisticsManager _manager) )
            {
                if ( _manager?.CompleteSnapshot != null )
                {
                    netStatistics = true;
                    bandwidth.Accumulate(_manager.CompleteSnapshot.InBandwidth, _manager.CompleteSnapshot.OutBandwidth);
                }
            }

            // the readout is refreshed once a second
            if ( Time.time > nextPingUpdate )
            {
                // Resolved once a second together with the readout, so a host, a client and a
                // single-player session each get their own set of visible parts.
                netPeer = NetReadout.PeerOf(_runner != null, _runner != null && _runner.GameMode == Fusion.GameMode.Single, _runner != null && _runner.IsServer);
                // Unscaled time keeps the traffic sampling on wall-clock seconds even when the
                // game's time scale is slowed or paused.
                bandwidth.Sample(Time.unscaledTime);
                ShowNetReadout();
                // Time.time is scaled, so while the time scale is zero the readout stops
                // refreshing until time runs again.
                nextPingUpdate = Time.time + 1f;
            }

            // The net readout above keeps refreshing in every state; everything below only runs
            // during a running match.
            if ( GameModeManager.GetGameModeState() != GameModeState.Running )
            {
                return;
            }

            UnitPlayer _player = (GameModeManager.Instance.gameMode as IGameMode_withPlayer)?.player;

            if ( _player != null )
            {
                // A player whose network object is gone or no longer valid is treated exactly like
                // no player, so the windows, bars and weapon card below never read a despawned
                // unit.
                if ( _player.Object == null || !_player.Object.IsValid )
                {
                    _player = null;
                }
            }

            // the combat log's events of this frame
            combatLogFeed?.Poll(_player, Time.time);

            // the damage number popups
            DamageLogFeed.Poll(Time.time);

            if ( _player != null )
            {
                // Reassigned every frame rather than once, so a respawned or replaced player
                // object is picked up without any extra event.
                window_perk.PlayerPerks = _player.perksDict;
                window_research.PlayerPerks = _player.perksDict;
                FeedRaceTab(_player);
                window_char.Character = _player;
                window_skillBook.Player = _player;
                window_skillForge.Player = _player;

                actionBar.Settings = _player.GetActionBar();
                actionBar.ActionBarID = _player.activeActionBar;
                actionBar.Player = _player;

                buffBar.Player = _player;

                // the crosshair and the interaction outline only show while the cursor is locked
                bool _locked = UnityEngine.Cursor.lockState == CursorLockMode.Locked;

                // the look-at target: the cursor shows whether one is aimed at, the highlighter outlines it
                Interactable _interactionTarget = _locked ? TelekinesisTargeting.Pick(_player) : null;
                targetCursor.SetState(TargetCursor.StateFor(_locked, _interactionTarget != null));
                OutlineHighlighter.SetTarget(_locked && _interactionTarget != null ? _interactionTarget.gameObject : null);

                // the stamina ring rides the same lock state
                IStatResource _stamina = _player.GetUnitStat<IStatResource>(5);
                float _staminaCurrent = _stamina != null ? _stamina.current : 0f;
                float _staminaMax     = _stamina != null ? _stamina.max : 0f;
                staminaRing.Set(StaminaRing.ShouldShow(_locked, _staminaCurrent, _staminaMax), StaminaRing.FractionFor(_staminaCurrent, _staminaMax));

                // the current weapon's card and its buff
                WeaponInfo _weapon = _player.GetCurrentWeapon();

                // The empty state is only entered once: IsEmpty guards against clearing the gun
                // model on every frame.
                if ( _weapon == null )
                {
                    if ( !weaponView.IsEmpty )
                    {
                        weaponViewer.Clear();
                        weaponView.ShowEmpty(true);
                        shownWeapon = null;
                        shownBuff = default;
                    }
                }
                else
                {
                    if ( weaponView.IsEmpty )
                    {
                        weaponView.ShowEmpty(false);
                        // Cleared so the first weapon after an empty card always redraws, even if
                        // it is the one that was shown before.
                        shownWeapon = null;
                    }

                    // rebuilt only on a new weapon or on a buff change
                    WeaponBuffNetworked _buff = _player.GetWeaponBuff(_weapon.axisStep);

                    // Only the element and temperature levels are compared, so a buff change in
                    // any other field does not redraw the card.
                    if ( _weapon != shownWeapon || _buff.elementLevel != shownBuff.elementLevel || _buff.temperatureLevel != shownBuff.temperatureLevel )
                    {
                        // the gun model with the buff's element for its glow
                        weaponViewer.Show(_weapon, WeaponBuffResolver.Element(_buff));

                        Skill _buffSkill = BuildBuffSkill(_player, _buff);
                        weaponView.ShowBuff(_buffSkill);
                        shownWeapon = _weapon;

                        // a buff whose skill could not be built is retried next frame
                        if ( _buff.IsEmpty || _buffSkill != null )
                        {
                            shownBuff = _buff;
                        }
                    }
                }

                // Read a second time here instead of reusing the action bar settings fetched
                // above, so the null case is checked on its own.
                ActionBarSettings _actionBar = _player.GetActionBar();

                if ( _actionBar == null )
                {
                    weaponUpButton.SetEnabled(false);
                    weaponDownButton.SetEnabled(false);
                }
                else
                {
                    System.Collections.Generic.List<int> _unlockedSteps = _player.GetUnlockedWeaponSteps();
                    int _current = _actionBar.weaponAxisStep;

                    // dimmed only where pressing would land back on the same weapon
                    weaponUpButton.SetEnabled(WeaponCatalog.NextStep(_unlockedSteps, _current, 1) != _current);
                    weaponDownButton.SetEnabled(WeaponCatalog.NextStep(_unlockedSteps, _current, -1) != _current);
                }
            }
            else if ( !shownBuff.IsEmpty )
            {
                // no player: the weapon stays up, its buff is taken off
                if ( shownWeapon != null )
                {
                    weaponViewer.Show(shownWeapon, ElementType.None);
                }

                weaponView.ShowBuff(null);
                shownBuff = default;
            }
            else
            {
                targetCursor.SetState(TargetCursorState.Hidden);
                OutlineHighlighter.SetTarget(null);
            }

            // without a local player the stamina ring hides
            if ( _player == null )
            {
                staminaRing.Set(false, 0f);
            }

            ShowRespawnCountdown();

            UnitBase _selectedUnit = (GameModeManager.Instance.gameMode as IGameMode_withSelectedUnit)?.selectedUnit;

            // The bars show the local player's health and mana even though the gate is on a
            // selected unit with stats; stat ids 1 and 3 are assumed to be present whenever that
            // holds.
            if ( _selectedUnit != null && _player != null )
            {
                if ( _selectedUnit.statsDict?.Count > 0 )
                {
                    IStatResource _health = _player.GetUnitStat<IStatResource>(1);
                    IStatResource _mana   = _player.GetUnitStat<IStatResource>(3);

                    // The max and current values are truncated to whole numbers, so 99.9 shows as
                    // 99.
                    stats_health.MaxValue = (int)_health.max;
                    stats_health.Current = (int)_health.current;

                    stats_mana.MaxValue = (int)_mana.max;
                    stats_mana.Current = (int)_mana.current;
                }
            }
            else
            {
                // Only the current values are zeroed; the max values keep their last number.
                stats_health.Current = 0;
                stats_mana.Current   = 0;
            }
        }

        /// <summary>
        /// Closes one window per call, in this fixed priority order; the combat log is last and its
        /// close is not followed by a return.
        /// </summary>
        public void CloseCurrentWindow()
        {
            if ( window_char.ShowWindow )
            {
                window_char.Close();
                return;
            }

            if ( window_perk.ShowWindow )
            {
                window_perk.Close();
                return;
            }

            if ( window_skillBook.ShowWindow )
            {
                window_skillBook.Close();
                return;
            }

            if ( window_skillForge.ShowWindow )
            {
                window_skillForge.Close();
                return;
            }

            if ( window_research.ShowWindow )
            {
                // The research window decides its own escape step: closing outright or going back
                // to the perk window, which ToggleWindow opens after closing everything else.
                switch ( window_research.Escape() )
                {
                    case ResearchEscapeStep.Close:
                        window_research.Close();
                        break;
                    case ResearchEscapeStep.ReturnToPerks:
                        ToggleWindow(window_perk);
                        break;
                }
                return;
            }

            if ( window_combatLog.ShowWindow )
            {
                window_combatLog.Close();
            }
        }

        public void ToggleWindow(UIWindow _window)
        {
            // Read before CloseAllWindows, which hides this window too; toggling on the saved
            // value is what lets the same call both open and close it.
            bool _wasShown = _window.ShowWindow;

            CloseAllWindows();

            _window.ShowWindow = !_wasShown;

            // a window that opens is refreshed
            if ( !_wasShown )
            {
                // Only a window that opens is refreshed; closing does not refresh.
                _window.Refresh();
            }

            PlayMenuSound(!_wasShown);
            // Called after every toggle so the cursor mode and listeners follow the shown windows.
            CheckMenuState();
        }

        /// <summary>
        /// Shows the Research Tree window on the given perk, opening the window if needed.
        /// </summary>
        public void OpenResearch(int _perkID, bool _viaKeyboard = false, ResearchOrigin _origin = ResearchOrigin.Notification)
        {
            // Opened only when shut, since ToggleWindow on an open window would close it.
            if ( !window_research.ShowWindow )
            {
                ToggleWindow(window_research);
            }

            window_research.ShowPerk(_perkID, _viaKeyboard, _origin);
        }

        private void OpenResearchFromPerks(int _perkID, bool _viaKeyboard)
        {
            OpenResearch(_perkID, _viaKeyboard, ResearchOrigin.Perks);
        }

        /// <summary>
        /// Show/hide the compact combat log
        /// </summary>
        public void ToggleCombatLogCompact()
        {
            combatLogCompact.Shown = !combatLogCompact.Shown;
        }

        /// <summary>
        /// Fill the "Respawn in N" dialog for the local dead player's body during a running match; the seconds come off the simulation tick, a frozen match reading its view tick.
        /// </summary>
        private void ShowRespawnCountdown()
        {
            if ( respawnCountdown == null )
            {
                return;
            }

            var _body = LocalBody();

            var _match = GameModeManager.Instance.gameMode as GameMode_Multiplayer;

            // Zero means hidden: no dead local body, no multiplayer match, or an ended match.
            // While the match is frozen the view tick stands in for the live tick, so the
            // countdown holds still.
            int _seconds = _body != null && _match != null && _match.Phase != MatchPhase.Ended
                ? MatchFreeze.IsFrozen
                    ? DeathSequence.RespawnCountdown(_body.diedAtTick, MatchFreeze.ViewTick(_body.Runner.Tick.Raw), _body.Runner.DeltaTime)
                    : DeathSequence.RespawnCountdown(_body.diedAtTick, _body.Runner.Tick.Raw, _body.Runner.DeltaTime)
                : 0;

            // Display is set every frame, but the label text is only re-translated when the whole
            // seconds change.
            respawnCountdown.style.display = _seconds > 0 ? DisplayStyle.Flex : DisplayStyle.None;

            if ( _seconds == shownRespawnSeconds )
            {
                return;
            }

            shownRespawnSeconds = _seconds;

            // The cached value is updated even for zero, so counting down to the same number again
            // after a hide still redraws the text.
            if ( _seconds <= 0 )
            {
                return;
            }

            respawnCountdown.LabelText = LabelManager.Translate(RESPAWN_KEY, new System.Collections.Generic.Dictionary<string, string>()
            {
                { "seconds", _seconds.ToString() }
            }, RESPAWN_KEY);
        }

        /// <summary>
        /// The local player's dead body in the world, null if there is none
        /// </summary>
        private static UnitBase LocalBody()
        {
            // Returns the first matching unit; with more than one dead input-authority player body
            // only the first in AllUnits is used.
            foreach ( UnitBase _unit in UnitBase.AllUnits )
            {
                if ( _unit is UnitPlayer && _unit.Object != null && _unit.Object.IsValid && _unit.InWorld && _unit.Object.HasInputAuthority && _unit.isDead )
                {
                    return _unit;
                }
            }

            return null;
        }

        /// <summary>
        /// Feed the Research Tree's race tab: the session's ruleset, the stored progress read off the active profile
        /// (rebuilt only when the profile changes) and the lifetime counters
        /// </summary>
        private void FeedRaceTab(UnitPlayer _player)
        {
            var _mode = GameModeManager.Instance.gameMode;

            // races show in the multiplayer mode only
            window_research.ShowsRaces = _mode is GameMode_Multiplayer;
            window_research.Ruleset = _mode != null ? SessionFilter.RulesetOf(_mode.Runner?.SessionInfo?.Properties) : null;

            ProfileData _profile = AccountManager.Instance != null ? AccountManager.Instance.Profile : null;

            // ReferenceEquals means a changed profile object rebuilds the store even if its
            // content is equal, and edits inside the same object are not picked up.
            if ( !ReferenceEquals(_profile, raceProfile) )
            {
                raceProfile = _profile;
                raceStore = RaceProgressModel.StoredFrom(_profile?.progression?.perks);
                raceProfileCounters = _profile?.counters != null ? LifetimeCounters.FromTotals(_profile.counters) : null;
            }

            window_research.StoredRaceProgress = raceStore;
            // The live player's counters win; the profile's lifetime totals are only the fallback
            // when those give null.
            window_research.RaceCounters       = LifetimeCounters.Of(_player.perksDict) ?? raceProfileCounters;
        }

        /// <summary>
        /// Opens (or toggles closed) the skill book window
        /// </summary>
        private void ToggleSkillBookWindow()
        {
            ToggleWindow(this.SkillBookWindow);
        }

        /// <summary>
        /// Shows the given skill in the forge and opens the forge if it is not open yet.
        /// </summary>
        private void OpenSkillInForge(Skill _skill)
        {
            // The forge window is only opened after it accepted the skill, so a rejected skill
            // never opens an empty forge.
            if ( !this.SkillForgeWindow.ShowSkill(_skill) )
            {
                return; // the forge cannot show the skill: it stays shut
            }

            if ( !this.SkillForgeWindow.ShowWindow )
            {
                ToggleWindow(this.SkillForgeWindow);
            }
        }

        /// <summary>
        /// Opens (or toggles closed) the skill forge window on the given skill definition
        /// </summary>
        private void ToggleSkillForgeWindow(SkillDefinition _definition)
        {
            // Set before the toggle, so the forge opens on this definition; if it was already open
            // the toggle closes it instead.
            this.SkillForgeWindow.SkillDefinition = _definition;

            ToggleWindow(this.SkillForgeWindow);
        }

        private void CloseAllWindows()
        {
            this.PerkWindow.ShowWindow = false;
            this.CharacterWindow.ShowWindow = false;
            this.SkillBookWindow.ShowWindow = false;
            this.SkillForgeWindow.ShowWindow = false;
            this.ResearchWindow.ShowWindow = false;
            this.CombatLogWindow.ShowWindow = false;
        }

        private void OnCloseWindow()
        {
            CheckMenuState();
        }
        
        private void OnWeaponUpClicked()
        {
            SwitchWeapon(1);
        }
        
        private void OnWeaponDownClicked()
        {
            SwitchWeapon(-1);
        }
        
        private void OnWeaponNextPerformed(InputAction.CallbackContext _context)
        {
            SwitchWeapon(1);
        }
        
        private void OnWeaponPreviousPerformed(InputAction.CallbackContext _context)
        {
            SwitchWeapon(-1);
        }

        private void SwitchWeapon(int _direction)
        {
            UnitPlayer _player = (GameModeManager.Instance.gameMode as IGameMode_withPlayer)?.player;

            if ( _player == null || _player.Object == null || !_player.Object.IsValid )
            {
                return;
            }

            ActionBarSettings _actionBar = _player.GetActionBar();

            if ( _actionBar == null )
            {
                return;
            }

            System.Collections.Generic.List<int> _unlockedSteps = _player.GetUnlockedWeaponSteps();
            int _current = _actionBar.weaponAxisStep;

            int _next = WeaponCatalog.NextStep(_unlockedSteps, _current, _direction);

            if ( _next == _current )
            {
                return;
            }

            _player.SetActionBarWeapon(_player.activeActionBar, (sbyte)_next);

            // the multiplayer mode saves the switch right away
            if ( SavesWeaponSwitch(GameModeManager.Instance.gameMode) )
            {
                // Saved right after the switch in multiplayer; other modes keep the switch without
                // saving here.
                GameModeManager.Instance.SafePlayerData();
            }
        }

        /// <summary>
        /// Whether a weapon switch is saved right away: only in the multiplayer mode
        /// </summary>
        public static bool SavesWeaponSwitch(GameMode _mode)
        {
            return _mode is GameMode_Multiplayer;
        }

        /// <summary>
        /// Builds the weapon buff's skill for the weapon card from the buff's element and temperature levels;
        /// null for an empty buff or when the skill cannot be built
        /// </summary>
        private static Skill BuildBuffSkill(UnitPlayer _player, WeaponBuffNetworked _buff)
        {
            if ( _buff.IsEmpty )
            {
                return null;
            }

            // The weapon buff's definition supplies the buff skill; parameter keys 1 and 2 carry the
            // element and temperature levels.
            if ( !SkillDefinition.gameSkillDefintions.TryGetValue((int)GameMode_withChronicle.SkillID.WeaponBuff, out SkillDefinition _definition) )
            {
                return null;
            }

            try
            {
                return _definition.CreateSkill(_player.perksDict, new System.Collections.Generic.Dictionary<int, int>()
                {
                    { 1, (int)_buff.elementLevel },
                    { 2, (int)_buff.temperatureLevel }
                }, null);
            }
            catch (System.Exception _exception)
            {
                // A skill that throws while building is logged and drawn as no buff, so the
                // interface keeps running.
                Debug.LogWarning($"GameInterface: cannot draw the weapon buff - {_exception.Message}");
                return null;
            }
        }
        
        private void PlayMenuSound(bool _open)
        {
            AudioManager.PlayUISound(_open ? SfxManager.Instance?.menuSelect : SfxManager.Instance?.menuBack, 1f);
        }

        private void CheckMenuState()
        {
            var _wasInMenu = isInMenu;

            isInMenu = this.PerkWindow.ShowWindow || this.CharacterWindow.ShowWindow || this.SkillBookWindow.ShowWindow || this.SkillForgeWindow.ShowWindow || this.ResearchWindow.ShowWindow || this.CombatLogWindow.ShowWindow;

            // Cursor and listeners are only notified on an actual change, so repeated toggles that
            // keep a window open fire nothing.
            if ( _wasInMenu != isInMenu )
            {
                CursorManager.SetMenuActive(isInMenu);
                onIsInMenuChanged?.Invoke();
            }
        }
    }
}
