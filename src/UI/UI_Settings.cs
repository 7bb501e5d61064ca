/*
 * Drives the settings screen. On enable it looks up the named elements, fills them from the
 * current interface, audio, display and look-sensitivity values, shows the last chosen page and
 * subscribes its handlers. On disable it writes volumes and sensitivity once more, removes the
 * same handlers and raises onDisable. Toggles, volumes and sensitivity take effect as each control
 * changes. Display changes go through ApplyDisplay, which records the last mode and size sent to
 * the screen. The Controls page only lists bindings read from the input system.
 */
using chronicle.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
namespace chronicle.UI
{
    public class UI_Settings : MonoBehaviour
    {
        /// <summary>
        /// PAGES and TABS hold element names in page order and are indexed by the PAGE_ constants;
        /// SelectPage builds its own arrays in that same order, so all three must agree.
        /// </summary>
        public static readonly string[] PAGES = new string[] { "Interface", "Controls", "Graphics", "Audio" };
        public static readonly string[] TABS = new string[] { "TabInterface", "TabControls", "TabGraphics", "TabAudio" };
        private const int PAGE_INTERFACE = 0;
        private const int PAGE_CONTROLS = 1;
        private const int PAGE_GRAPHICS = 2;
        private const int PAGE_AUDIO = 3;
        private VisualElement ui;
        private Button button_back;
        private Button tab_interface;
        private Button tab_audio;
        private Button tab_graphics;
        private Button tab_controls;
        private VisualElement page_interface;
        private VisualElement page_audio;
        private VisualElement page_graphics;
        private VisualElement page_controls;
        private FormToggle interface_showPing;
        private FormToggle interface_showBandwidth;
        private Slider audio_master;
        private Slider audio_music;
        private Slider audio_env;
        private Slider audio_sfx;
        private Slider audio_ui;
        private SelectBox graphics_mode;
        private SelectBox graphics_resolution;
        private CategoryBox controls_movement;
        private CategoryBox controls_actions;
        private CategoryBox controls_interface;
        private Slider controls_sensitivity;
        private Label controls_sensitivityValue;
        /// <summary>
        /// Not reset on enable, so reopening the screen shows the page last chosen; it starts at 0,
        /// the Interface page.
        /// </summary>
        private int selectedPage;
        /// <summary>
        /// The last mode and size read from or sent to Screen; used to skip repeated requests and
        /// to keep one setting when the other one changes.
        /// </summary>
        private FullScreenMode appliedMode;
        private Vector2Int appliedSize;
        /// <summary>
        /// Kept in the same order as the resolution box's entries, so a selected index maps
        /// straight to a size.
        /// </summary>
        private List<Vector2Int> sizes = new List<Vector2Int>();
        /// <summary>
        /// Raised at the end of OnDisable, after values have been saved and handlers removed.
        /// </summary>
        public Action onDisable;
        public void Back()
        {
            // Deactivating the object runs OnDisable, which saves and unsubscribes.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Repeats what the change handlers already applied. Slider values are whole percents
        /// scaled to a fraction, so 75 becomes 0.75.
        /// </summary>
        private void Save()
        {
            AudioManager.SetMixerVolume(AudioMixerType.Master, audio_master.Value / 100.0f);
            AudioManager.SetMixerVolume(AudioMixerType.Music, audio_music.Value / 100.0f);
            AudioManager.SetMixerVolume(AudioMixerType.Environment, audio_env.Value / 100.0f);
            AudioManager.SetMixerVolume(AudioMixerType.SoundEffects, audio_sfx.Value / 100.0f);
            AudioManager.SetMixerVolume(AudioMixerType.UI, audio_ui.Value / 100.0f);

            LookSensitivity.Value = LookSensitivity.FromSlider(controls_sensitivity.Value);
        }

        private void SelectPage(int _page)
        {
            selectedPage = _page;

            // Each page is shown only when its index equals _page, and the matching tab gets the
            // selected class, so exactly one page is visible at a time.
            VisualElement[] _pages = new VisualElement[] { page_interface, page_controls, page_graphics, page_audio };
            Button[] _tabs = new Button[] { tab_interface, tab_controls, tab_graphics, tab_audio };

            for (int _index = 0; _index < _pages.Length; _index++)
            {
                _pages[_index].style.display = _index == _page ? DisplayStyle.Flex : DisplayStyle.None;
                _tabs[_index].EnableInClassList("settings_tab--selected", _index == _page);
            }
        }

        private void LoadGraphics()
        {
            // Reads the live screen state, so the boxes start at what is actually in effect.
            appliedMode = Screen.fullScreenMode;
            appliedSize = new Vector2Int(Screen.width, Screen.height);

            graphics_mode.Choices = new List<string>(DisplayOptions.ModeLabels);
            graphics_mode.Index = DisplayOptions.ModeIndex(appliedMode);

            List<Vector2Int> _available = new List<Vector2Int>();

            // Screen.resolutions can list the same width and height more than once, at different
            // refresh rates; Sizes drops the repeats.
            foreach (Resolution _resolution in Screen.resolutions)
            {
                _available.Add(new Vector2Int(_resolution.width, _resolution.height));
            }

            sizes = DisplayOptions.Sizes(_available, appliedSize);
            graphics_resolution.Choices = sizes.ConvertAll(DisplayOptions.Describe);
            // Sizes has added appliedSize, so IndexOf finds it unless the screen reported a zero
            // width or height, which gives -1.
            graphics_resolution.Index = sizes.IndexOf(appliedSize);
        }

        private void ApplyDisplay(FullScreenMode _mode, Vector2Int _size)
        {
            // Nothing is sent when the request equals what was last applied.
            if (_mode == appliedMode && _size == appliedSize)
            {
                return;
            }

            // Recorded before the call, so a later mode change keeps this size and a later size
            // change keeps this mode.
            appliedMode = _mode;
            appliedSize = _size;

            Screen.SetResolution(_size.x, _size.y, _mode);
        }

        private void LoadControls()
        {
            // If the action asset is missing, the ?. in each lookup passes null to
            // KeyBindings.Keys, which returns no keys, and the row shows "-".
            InputActionAsset _actions = InputSystem.actions;

            // Each group is cleared before filling, so enabling the screen again does not
            // duplicate rows.
            controls_movement.Clear();
            // Forward, backward, left and right read the up, down, left and right parts of the
            // UI/Move composite.
            AddBinding(controls_movement, "menu.settings.controls.bindings.forward", _actions, "UI/Move", "up");
            AddBinding(controls_movement, "menu.settings.controls.bindings.backward", _actions, "UI/Move", "down");
            AddBinding(controls_movement, "menu.settings.controls.bindings.left", _actions, "UI/Move", "left");
            AddBinding(controls_movement, "menu.settings.controls.bindings.right", _actions, "UI/Move", "right");
            AddBinding(controls_movement, "menu.settings.controls.bindings.sprint", _actions, "Player/Sprint", null);
            AddBinding(controls_movement, "menu.settings.controls.bindings.jump", _actions, "Player/Jump", null);

            controls_actions.Clear();

            // The slot label is translated once and then numbered, as in "Action Slot 3"; AddRow
            // gets false so it does not translate that text again.
            string _slot = LabelManager.Translate("menu.settings.controls.bindings.slot", "Action Slot");

            // Eight rows, for Player/Action_1 to Player/Action_8.
            for (int _step = 1; _step <= 8; _step++)
            {
                AddRow(controls_actions, _slot + " " + _step, false, KeyBindings.Keys(_actions?.FindAction($"Player/Action_{_step}")));
            }

            AddBinding(controls_actions, "menu.settings.controls.bindings.barScroll", _actions, "Player/ActionBarScroll");
            AddBinding(controls_actions, "menu.settings.controls.bindings.weaponNext", _actions, "Player/WeaponNext");
            AddBinding(controls_actions, "menu.settings.controls.bindings.weaponPrevious", _actions, "Player/WeaponPrevious");

            controls_interface.Clear();
            AddBinding(controls_interface, "menu.settings.controls.bindings.menu", _actions, "UI/Menu");
            AddBinding(controls_interface, "menu.settings.controls.bindings.character", _actions, "UI/Character");
            AddBinding(controls_interface, "menu.settings.controls.bindings.skills", _actions, "UI/SkillBook");

            bool _hasManager = UIManager.Exists;

            // With no UIManager, the perks and research rows are always listed; with one,
            // GameRules decides whether each is shown.
            if (!_hasManager || GameRules.showsPerks)
            {
                AddBinding(controls_interface, "menu.settings.controls.bindings.perks", _actions, "UI/Perks");
            }

            if (!_hasManager || GameRules.showsResearch)
            {
                AddBinding(controls_interface, "menu.settings.controls.bindings.research", _actions, "UI/Research");
            }

            AddBinding(controls_interface, "menu.settings.controls.bindings.matchStats", _actions, "UI/MatchStats");

            controls_sensitivity.LowValue = 1;
            controls_sensitivity.HighValue = 30;
            controls_sensitivity.Value = LookSensitivity.ToSlider(LookSensitivity.Value);

            // LoadControls runs before OnEnable subscribes OnSensitivityChanged, so the label is
            // set here directly.
            ShowSensitivity(controls_sensitivity.Value);
        }

        /// <summary>
        /// A null _part reads plain bindings; otherwise only the composite part of that name is
        /// read.
        /// </summary>
        private static void AddBinding(VisualElement _group, string _label, InputActionAsset _actions, string _action, string _part = null)
        {
            AddRow(_group, _label, true, KeyBindings.Keys(_actions?.FindAction(_action), _part));
        }

        /// <summary>
        /// _translate tells the Label whether LabelText is a key to translate or text that is
        /// already final.
        /// </summary>
        private static void AddRow(VisualElement _group, string _label, bool _translate, List<string> _keys)
        {
            VisualElement _row = new VisualElement();

            _row.AddToClassList("settings_row");

            Label _labelElement = new Label() { TranslateLabel = _translate, LabelText = _label };

            _labelElement.AddToClassList("settings_rowLabel");
            _row.Add(_labelElement);

            VisualElement _keysBox = new VisualElement();

            _keysBox.AddToClassList("settings_keys");

            // With no keys the row shows a single "-" with the none class; the loop below then
            // adds nothing.
            if (_keys.Count == 0)
            {
                UnityEngine.UIElements.Label _none = new UnityEngine.UIElements.Label("-");

                _none.AddToClassList("settings_key");
                _none.AddToClassList("settings_key--none");
                _keysBox.Add(_none);
            }

            foreach (string _key in _keys)
            {
                UnityEngine.UIElements.Label _keyElement = new UnityEngine.UIElements.Label(_key);

                _keyElement.AddToClassList("settings_key");
                _keysBox.Add(_keyElement);
            }

            _row.Add(_keysBox);

            _group.Add(_row);
        }

        private void ShowSensitivity(int _step)
        {
            // Shows the converted sensitivity value, not the raw slider step.
            controls_sensitivityValue.LabelText = LookSensitivity.Describe(LookSensitivity.FromSlider(_step));
        }

        private void OnEnable()
        {
            // Elements are looked up by name in the document tree; the subscriptions below use
            // them without null checks, so every named element must exist.
            ui = GetComponent<UIDocument>().rootVisualElement;

            button_back = ui.Q<Button>("Back");
            tab_interface = ui.Q<Button>(TABS[PAGE_INTERFACE]);
            tab_controls = ui.Q<Button>(TABS[PAGE_CONTROLS]);
            tab_graphics = ui.Q<Button>(TABS[PAGE_GRAPHICS]);
            tab_audio = ui.Q<Button>(TABS[PAGE_AUDIO]);
            page_interface = ui.Q<VisualElement>(PAGES[PAGE_INTERFACE]);
            page_controls = ui.Q<VisualElement>(PAGES[PAGE_CONTROLS]);
            page_graphics = ui.Q<VisualElement>(PAGES[PAGE_GRAPHICS]);
            page_audio = ui.Q<VisualElement>(PAGES[PAGE_AUDIO]);
            interface_showPing = ui.Q<FormToggle>("Toggle_ShowPing");
            interface_showBandwidth = ui.Q<FormToggle>("Toggle_ShowBandwidth");
            audio_master = ui.Q<Slider>("Slider_Master");
            audio_music = ui.Q<Slider>("Slider_Music");
            audio_env = ui.Q<Slider>("Slider_Environment");
            audio_sfx = ui.Q<Slider>("Slider_SFX");
            audio_ui = ui.Q<Slider>("Slider_UI");
            graphics_mode = ui.Q<SelectBox>("Select_WindowMode");
            graphics_resolution = ui.Q<SelectBox>("Select_Resolution");
            controls_movement = ui.Q<CategoryBox>("Controls_Movement");
            controls_actions = ui.Q<CategoryBox>("Controls_Actions");
            controls_interface = ui.Q<CategoryBox>("Controls_Interface");
            controls_sensitivity = ui.Q<Slider>("Slider_Sensitivity");
            controls_sensitivityValue = ui.Q<Label>("Value_Sensitivity");

            // Values are filled before any handler is subscribed, so filling them cannot trigger
            // the handlers.
            interface_showPing.Value = InterfaceSettings.ShowPing;
            interface_showBandwidth.Value = InterfaceSettings.ShowBandwidth;
            // The mixer fraction becomes a whole percent, truncated: 0.756 becomes 75.
            audio_master.Value = (int)(AudioManager.GetMixerVolume(AudioMixerType.Master) * 100);
            audio_music.Value = (int)(AudioManager.GetMixerVolume(AudioMixerType.Music) * 100);
            audio_env.Value = (int)(AudioManager.GetMixerVolume(AudioMixerType.Environment) * 100);
            audio_sfx.Value = (int)(AudioManager.GetMixerVolume(AudioMixerType.SoundEffects) * 100);
            audio_ui.Value = (int)(AudioManager.GetMixerVolume(AudioMixerType.UI) * 100);

            LoadGraphics();
            LoadControls();
            SelectPage(selectedPage);

            // Every subscription here has a matching removal in OnDisable; adding one without the
            // other leaves handlers attached across enables.
            button_back.clicked += OnButtonClicked_back;
            tab_interface.clicked += OnTabClicked_interface;
            tab_audio.clicked += OnTabClicked_audio;
            tab_graphics.clicked += OnTabClicked_graphics;
            tab_controls.clicked += OnTabClicked_controls;
            audio_master.onValueChanged += OnVolumeChange_Master;
            audio_music.onValueChanged += OnVolumeChange_Music;
            audio_env.onValueChanged += OnVolumeChange_Env;
            audio_sfx.onValueChanged += OnVolumeChange_SFX;
            audio_ui.onValueChanged += OnVolumeChange_UI;
            graphics_mode.onValueChanged += OnWindowModeChanged;
            graphics_resolution.onValueChanged += OnResolutionChanged;
            controls_sensitivity.onValueChanged += OnSensitivityChanged;
            interface_showPing.onValueChanged += OnShowPingChanged;
            interface_showBandwidth.onValueChanged += OnShowBandwidthChanged;
            ui.RegisterCallback<NavigationCancelEvent>(OnNavigationCancel);
        }

        private void OnDisable()
        {
            // Saving comes before onDisable, so its listeners see the final values.
            Save();

            button_back.clicked -= OnButtonClicked_back;
            tab_interface.clicked -= OnTabClicked_interface;
            tab_audio.clicked -= OnTabClicked_audio;
            tab_graphics.clicked -= OnTabClicked_graphics;
            tab_controls.clicked -= OnTabClicked_controls;
            audio_master.onValueChanged -= OnVolumeChange_Master;
            audio_music.onValueChanged -= OnVolumeChange_Music;
            audio_env.onValueChanged -= OnVolumeChange_Env;
            audio_sfx.onValueChanged -= OnVolumeChange_SFX;
            audio_ui.onValueChanged -= OnVolumeChange_UI;
            graphics_mode.onValueChanged -= OnWindowModeChanged;
            graphics_resolution.onValueChanged -= OnResolutionChanged;
            controls_sensitivity.onValueChanged -= OnSensitivityChanged;
            interface_showPing.onValueChanged -= OnShowPingChanged;
            interface_showBandwidth.onValueChanged -= OnShowBandwidthChanged;
            ui.UnregisterCallback<NavigationCancelEvent>(OnNavigationCancel);
            onDisable?.Invoke();
        }

        private void OnButtonClicked_back()
        {
            Back();
        }

        private void OnNavigationCancel(NavigationCancelEvent _event)
        {
            Back();
            // Stops the cancel event from going on to other handlers once the screen has closed.
            _event.StopPropagation();
        }

        private void OnTabClicked_interface()
        {
            SelectPage(PAGE_INTERFACE);
        }

        private void OnTabClicked_audio()
        {
            SelectPage(PAGE_AUDIO);
        }

        private void OnTabClicked_graphics()
        {
            SelectPage(PAGE_GRAPHICS);
        }

        private void OnTabClicked_controls()
        {
            SelectPage(PAGE_CONTROLS);
        }

        private void OnShowPingChanged(bool _value)
        {
            InterfaceSettings.ShowPing = _value;
        }

        private void OnShowBandwidthChanged(bool _value)
        {
            InterfaceSettings.ShowBandwidth = _value;
        }

        private void OnVolumeChange_Master(int value)
        {
            AudioManager.SetMixerVolume(AudioMixerType.Master, value / 100.0f);
        }

        private void OnVolumeChange_Music(int value)
        {
            AudioManager.SetMixerVolume(AudioMixerType.Music, value / 100.0f);
        }

        private void OnVolumeChange_Env(int value)
        {
            AudioManager.SetMixerVolume(AudioMixerType.Environment, value / 100.0f);
        }

        private void OnVolumeChange_SFX(int value)
        {
            AudioManager.SetMixerVolume(AudioMixerType.SoundEffects, value / 100.0f);
        }

        private void OnVolumeChange_UI(int value)
        {
            AudioManager.SetMixerVolume(AudioMixerType.UI, value / 100.0f);
        }

        private void OnWindowModeChanged(int _index)
        {
            // Any index outside Modes, such as -1, is ignored.
            if (_index < 0 || _index >= DisplayOptions.Modes.Length)
            {
                return;
            }

            // A mode change keeps the size last applied.
            ApplyDisplay(DisplayOptions.Modes[_index], appliedSize);
        }

        private void OnResolutionChanged(int _index)
        {
            // Checked against sizes, the list the resolution choices were built from.
            if (_index < 0 || _index >= sizes.Count)
            {
                return;
            }

            // A size change keeps the mode last applied.
            ApplyDisplay(appliedMode, sizes[_index]);
        }

        private void OnSensitivityChanged(int _step)
        {
            // Applied at once, not only when Save runs on disable.
            LookSensitivity.Value = LookSensitivity.FromSlider(_step);
            ShowSensitivity(_step);
        }
    }
}
