using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    public class UI_StartMenu : MonoBehaviour
    {
        public const string COPYRIGHT_KEY = "menu.start.copyright";
        public const string VERSION_KEY = "menu.start.version";
        public const string SINGLEPLAYER_MENU_PATH = "2D/UI/Interfaces/SingleplayerMenu/UI_SingleplayerMenu";
        public const string VERSION_GATE_TITLE_KEY = "menu.main.versionGate.title";
        public const string VERSION_GATE_TEXT_KEY = "menu.main.versionGate.text";
        public const string VERSION_GATE_DETAIL_KEY = "menu.main.versionGate.detail";
        public const string VERSION_GATE_BUTTON_KEY = "menu.main.versionGate.button";
        public const string VERSION_GATE_CHECKING_KEY = "menu.main.versionGate.checking";

        // Dev gate - chronicles is multiplayer-only; the singleplayer button stays in the UI but
        // is hidden while this is false.
        public static bool SingleplayerAvailable => false;

        public UI_MultiplayerMenu multiplayerMenu;

        public UI_Settings settingsMenu;

        private UnityEngine.UIElements.VisualElement ui; // The root VisualElement of the UI_Document

        private Button button_singleplayer;  // A reference to the 'Singleplayer' Button element within the GUI
        private Button button_multiplayer;  // A reference to the 'Multiplayer' Button element within the GUI
        private Button button_settings;
        private Button button_quit;   // A reference to the 'Quit' Button element within the GUI
        private ConfirmDialog dialog_quit;   // A reference to the 'QuitConfirm' dialog within the GUI

        // Dev gate - hide buttons that lead nowhere yet (chronicles: singleplayer).
        public static void ApplyDevGate(VisualElement _button, bool _available)
        {
            _button.style.display = _available ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private UI_SingleplayerMenu singleplayerMenu;

        private UnityEngine.UIElements.Label label_copyright; // A reference to the 'Copyright' label element within the GUI
        private UnityEngine.UIElements.Label label_version; // A reference to the 'Version' label element within the GUI

        // Version gate - chronicles is multiplayer-only; the client build must
        // match the server. The multiplayer entry point holds a "…" spinner
        // until the gate clears.
        private VisualElement version_spinner; // A reference to the "VersionSpinner" element
        private UnityEngine.UIElements.Label label_versionChecking;   // A reference to the "VersionChecking" label element
        MultiplayerVersionGate versionGate;

        // Factory the version gate is built from. Static so it can be swapped
        // before the menu starts.
        public static System.Func<MultiplayerVersionGate> GateFactory = () => new MultiplayerVersionGate(
            GameVersionGate.AppliesNow,
            GameVersion.Own,
            API.GetInfo,
            () => Time.realtimeSinceStartupAsDouble);

        // Opens a URL (outdated: the store). Static so it can be swapped (build: Application.OpenURL).
        public static System.Action<string> OpenUrl = Application.OpenURL;
        // Application quit. Static so it can be swapped beside OpenUrl (build: EvraRex.Unity.Quit).
        public static System.Action Quit = EvraRex.Unity.Quit;

        private void Awake()
        {
            // Each submenu hands control back by re-enabling this menu when it disables itself;
            // OnEnable then rebinds the buttons and restarts the version gate.
            multiplayerMenu.onDisable += () => gameObject.SetActive(true);
            settingsMenu.onDisable += () => gameObject.SetActive(true);

            // The singleplayer menu is only instantiated when the gate is open, so
            // singleplayerMenu stays null otherwise and OnButtonClicked_singleplayer returns
            // early.
            if (SingleplayerAvailable)
            {
                UI_SingleplayerMenu singleplayerMenuPrefab = Resources.Load<UI_SingleplayerMenu>(SINGLEPLAYER_MENU_PATH);
                // Parented beside this menu (same parent), not under it, so deactivating this
                // GameObject does not also hide the singleplayer menu.
                singleplayerMenu = Instantiate(singleplayerMenuPrefab, transform.parent);
                // Instantiate names the copy "<prefab>(Clone)"; the prefab name is restored here.
                singleplayerMenu.name = singleplayerMenuPrefab.name;
                singleplayerMenu.onDisable += () => gameObject.SetActive(true);
            }
        }

        private void OnEnable()
        {
            ui = GetComponent<UIDocument>().rootVisualElement;

            button_singleplayer = ui.Q<Button>("Singleplayer");
            button_multiplayer = ui.Q<Button>("Multiplayer");
            button_settings = ui.Q<Button>("Settings");
            button_quit = ui.Q<Button>("Quit");
            dialog_quit = ui.Q<ConfirmDialog>("QuitConfirm");

            label_copyright = ui.Q<UnityEngine.UIElements.Label>("Copyright");
            label_version = ui.Q<UnityEngine.UIElements.Label>("Version");

            version_spinner = ui.Q<VisualElement>("VersionSpinner");
            label_versionChecking = ui.Q<UnityEngine.UIElements.Label>("VersionChecking");

            // Runs on every enable, because the query results are refreshed each time the menu
            // comes back.
            ApplyDevGate(button_singleplayer, SingleplayerAvailable);
            // The user-click wrappers are bound, not the plain handlers, so a manual click drops
            // any pending MenuReturn target.
            button_settings.clicked += OnUserClicked_settings;
            button_multiplayer.clicked += OnUserClicked_multiplayer;
            button_singleplayer.clicked += OnUserClicked_singleplayer;
            button_quit.clicked += OnButtonClicked_quit;

            UpdateFooter();
            // The checking label is set before the first ApplyVersionGate so the spinner never
            // shows empty text.
            label_versionChecking.text = LabelManager.Translate(VERSION_GATE_CHECKING_KEY, "Checking game version…");
            // The gate is built once and kept across disable/enable; later enables reuse the same
            // object and only Begin it again.
            versionGate ??= GateFactory();
            versionGate.Changed += ApplyVersionGate;
            // Applied once right away so the button and spinner match the current verdict before
            // any Changed event fires.
            ApplyVersionGate();
            // Begin comes after the Changed subscription, so a verdict raised during Begin is not
            // missed.
            versionGate.Begin();
        }

        private void OnDisable()
        {
            // Every += in OnEnable is undone here; without it each return to this menu would add
            // another handler and one click would fire several times.
            button_settings.clicked -= OnUserClicked_settings;
            button_multiplayer.clicked -= OnUserClicked_multiplayer;
            button_singleplayer.clicked -= OnUserClicked_singleplayer;
            button_quit.clicked -= OnButtonClicked_quit;

            if (versionGate != null)
            {
                versionGate.Changed -= ApplyVersionGate;
                // End pairs with the Begin in OnEnable; the gate object itself is kept for the
                // next enable.
                versionGate.End();
            }
        }

        private void Update()
        {
            // The gate is ticked from here, so it only advances while this menu is active.
            versionGate?.Tick();
            // Checked every frame because the pending target can only be applied once the verdict
            // is no longer Checking.
            TryApplyPendingReturnTarget();
        }

        // Sets the copyright year and the running build version in the footer labels.
        private void UpdateFooter()
        {
            string year = System.DateTime.Now.Year.ToString();
            // The year comes from the local clock at each enable; the English text is the fallback
            // when the key has no translation.
            label_copyright.text = LabelManager.Translate(COPYRIGHT_KEY, new Dictionary<string, string> { { "year", year } }, "Copyright " + year + " - EvraRex UG");
            string version = Application.version;
            label_version.text = LabelManager.Translate(VERSION_KEY, new Dictionary<string, string> { { "version", version } }, "v" + version);
        }

        // Resumes the menu stack the session arrived through (MenuReturn).
        private void TryApplyPendingReturnTarget()
        {
            // Nothing to resume: the menu stays as is.
            if (!MenuReturn.HasPendingTarget)
            {
                return;
            }
            // The gate's verdict must already be decided.
            if (MultiplayerVerdict == VersionVerdict.Checking)
            {
                // Waiting here instead of consuming keeps the target for a later frame; consuming
                // it now would have OnButtonClicked_multiplayer drop it silently.
                return;
            }
            // ConsumeTarget is only reached with a decided verdict, so an Outdated one routes into
            // the notice rather than the multiplayer menu.
            switch (MenuReturn.ConsumeTarget())
            {
                case MenuReturn.Target.Multiplayer:
                    // The plain handlers are called, not the OnUserClicked wrappers, so the resume
                    // does not Discard the state it is applying.
                    OnButtonClicked_multiplayer();
                    break;
                case MenuReturn.Target.Singleplayer:
                    OnButtonClicked_singleplayer();
                    break;
            }
        }

        /// <summary>
        /// A missing gate reads as Ok, which leaves multiplayer open.
        /// </summary>
        private VersionVerdict MultiplayerVerdict => versionGate?.Verdict ?? VersionVerdict.Ok;

        private void ApplyVersionGate()
        {
            // No gate object - nothing to deny. A non-Checking verdict releases the button.
            var holding = MultiplayerVerdict == VersionVerdict.Checking;
            // Only Checking disables the button; Outdated keeps it clickable so the click can show
            // the update notice.
            button_multiplayer.SetEnabled(!holding);

            var display = holding ? DisplayStyle.Flex : DisplayStyle.None;
            // Spinner and checking label share one display value so they always appear and
            // disappear together.
            version_spinner.style.display = display;
            label_versionChecking.style.display = display;
        }

        // The notice is the shared ConfirmDialog - one mechanism for every confirmation.
        // Here it tells that an update exists; its button opens the website and quits.
        private void ShowOutdated()
        {
            if (dialog_quit == null)
            {
                Debug.LogError("[StartMenu] no ConfirmDialog wired - the version notice cannot show");
                return;
            }

            // The notice reuses the quit dialog instance; its confirm action opens the website and
            // then quits.
            dialog_quit.Notice(VERSION_GATE_TITLE_KEY, VERSION_GATE_TEXT_KEY, VERSION_GATE_DETAIL_KEY, VERSION_GATE_BUTTON_KEY,
                OpenWebsiteAndQuit,
                VersionGateValues(versionGate.Required, versionGate.Own));
        }

        // Token values for the version-gate keys. Never null (an unresolved gate binds "").
        public static Dictionary<string, string> VersionGateValues(string _required, string _own)
        {
            // Null versions become "" so the token dictionary never carries a null value.
            return new Dictionary<string, string> { { "required", _required ?? "" }, { "own", _own ?? "" } };
        }

        private static void OpenWebsiteAndQuit()
        {
            // The URL is opened before Quit; in the other order the application could exit before
            // the browser is asked to open.
            OpenUrl(ApiConfig.Current.WebsiteUrl);
            Quit();
        }

        // Every user navigation forgets a pending continue-back;
        // only the resume itself routes through TryApplyPendingReturnTarget.
        private void OnUserClicked_settings() { MenuReturn.Discard(); OnButtonClicked_settings(); }
        private void OnUserClicked_multiplayer() { MenuReturn.Discard(); OnButtonClicked_multiplayer(); }
        private void OnUserClicked_singleplayer() { MenuReturn.Discard(); OnButtonClicked_singleplayer(); }

        private void OnButtonClicked_singleplayer()
        {
            // Null whenever SingleplayerAvailable is false, as Awake then never creates the menu.
            if (singleplayerMenu == null)
                return;

            this.gameObject.SetActive(false);
            singleplayerMenu.gameObject.SetActive(true);
        }

        private void OnButtonClicked_multiplayer()
        {
            // Block a pending verdict AND a negative one - undecided or outdated client.
            // The outdated branch shows the notice instead of entering.
            var verdict = MultiplayerVerdict;
            // Returns silently while Checking; the disabled button normally keeps a click from
            // getting here, but the resume path can.
            if (verdict == VersionVerdict.Checking) return;
            if (verdict == VersionVerdict.Outdated)
            {
                ShowOutdated();
                return;
            }

            this.gameObject.SetActive(false);
            multiplayerMenu.gameObject.SetActive(true);
        }

        private void OnButtonClicked_settings()
        {
            this.gameObject.SetActive(false);
            settingsMenu.gameObject.SetActive(true);
        }

        // QuitConfirm.Ask decides how the quit is confirmed.
        private void OnButtonClicked_quit()
        {
            // The callback is QuitNow, which calls EvraRex.Unity.Quit directly, not the swappable
            // Quit field.
            QuitConfirm.Ask(dialog_quit, button_quit, QuitNow);
        }

        private void QuitNow()
        {
            EvraRex.Unity.Quit();
        }
    }
}
