/*
 * The in-game UI singleton. In server mode its object is switched off before it registers, so
 * Exists stays false there. It routes the menu key and window toggles to gameMenu and
 * gameInterface, and gates the perk and research windows on GameRules flags. After a menu toggle
 * it recomputes the combined menu state and passes it to CursorManager.
 */
using UnityEngine;

namespace chronicle
{
    public class UIManager : MonoBehaviour
    {
        private static UIManager _instance;

        /// <summary>
        /// Lets callers check for an instance without the error that Instance logs.
        /// </summary>
        public static bool Exists => _instance != null;

        public static UIManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.LogError("UIManager instance is null!");
                }

                return _instance;
            }
        }

        [Header("Core Settings")]
        public UI.UI_GameMenu gameMenu;
        public UI.UI_Settings settings;
        public UI.UI_GameInterface gameInterface;

        private bool isInMenu;

        private void Awake()
        {
            if (ServerMode.IsActive)
            {
                gameObject.SetActive(false);
                return;
            }

            Debug.Log($"- {"[UIManager]".Colorize(EvraRex.Debug.blue)} loaded");

            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        public void ToggleMenu()
        {
            // While an interface window is open, the menu key closes that window instead of
            // opening the game menu. Each press closes only one window.
            if (gameInterface.isInMenu)
            {
                gameInterface.CloseCurrentWindow();
                return;
            }

            // Only the game menu's own active state flips here; the settings object is left alone.
            bool next = !gameMenu.gameObject.activeSelf;

            gameMenu.gameObject.SetActive(next);
            PlayMenuSound(next);
            // Runs after the toggle so the cursor reflects the new state. Window toggles do not
            // update the cursor here; only ToggleMenu calls this.
            CheckMenuState();
        }

        public void TogglePerkWindow()
        {
            // When the rules hide perks, the toggle does nothing; research is gated the same way
            // below.
            if (!GameRules.showsPerks)
            {
                return;
            }

            ToggleWindow(gameInterface.PerkWindow);
        }

        public void ToggleCharacterWindow()
        {
            ToggleWindow(gameInterface.CharacterWindow);
        }

        public void ToggleSkillBookWindow()
        {
            ToggleWindow(gameInterface.SkillBookWindow);
        }

        public void ToggleResearchWindow()
        {
            if (!GameRules.showsResearch)
            {
                return;
            }

            ToggleWindow(gameInterface.ResearchWindow);
        }

        public void OpenResearch(int _perkID)
        {
            if (!GameRules.showsResearch)
            {
                return;
            }

            gameInterface.OpenResearch(_perkID, false, UI.ResearchOrigin.Notification);
        }

        public void ToggleCombatLog()
        {
            gameInterface.ToggleCombatLogCompact();
        }

        public void ToggleCombatLogWindow()
        {
            ToggleWindow(gameInterface.CombatLogWindow);
        }

        public bool IsInSettings()
        {
            return settings.gameObject.activeSelf;
        }

        public bool IsInMenu()
        {
            // Counts the settings view as a menu but not interface windows. CheckMenuState adds
            // those.
            return gameMenu.gameObject.activeSelf || settings.gameObject.activeSelf;
        }

        private void ToggleWindow(UI.UIWindow _window)
        {
            gameInterface.ToggleWindow(_window);
        }

        #region Utility

        private void PlayMenuSound(bool _open)
        {
            // If there is no SfxManager, a null clip is passed on.
            AudioManager.PlayUISound(_open ? SfxManager.Instance?.menuSelect : SfxManager.Instance?.menuBack);
        }

        private void CheckMenuState()
        {
            // Combines the game menu, the settings view and any open interface window.
            isInMenu = IsInMenu() || gameInterface.isInMenu;
            CursorManager.SetMenuActive(isInMenu);
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying a duplicate leaves the
            // original registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #endregion
    }
}
