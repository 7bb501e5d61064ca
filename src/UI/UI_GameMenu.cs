/*
 * Runs the in-game menu's buttons: Settings swaps this menu for the settings menu, Back leaves the
 * running game, and Quit asks for confirmation before leaving the game and closing the
 * application. The two menus take turns being active, and the settings menu's onDisable event
 * reactivates this one.
 */
using EvraRex;
using chronicle;

using Fusion;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    public class UI_GameMenu : MonoBehaviour
    {
        public UI_Settings settingsMenu;
        
        private VisualElement ui;

        private Button      button_settings;
        private Button      button_back;
        private Button      button_quit;
        private ConfirmDialog dialog_quit;
        
        private void Awake()
        {
            // Subscribed in Awake, not OnEnable, so switching this menu on and off does not add
            // the lambda again.
            settingsMenu.onDisable += () => { gameObject.SetActive(true); };
        }

        private void OnEnable()
        {
            ui = GetComponent<UIDocument>().rootVisualElement;

            button_settings = ui.Q<Button>("Settings");
            button_back     = ui.Q<Button>("Back");
            button_quit     = ui.Q<Button>("Quit");
            dialog_quit     = ui.Q<ConfirmDialog>("QuitConfirm");
            
            // OnEnable runs on every activation, so these are paired with the removals in
            // OnDisable to keep one handler per button.
            button_settings.clicked += OnButtonClicked_settings;
            button_back.clicked     += OnButtonClicked_back;
            button_quit.clicked     += OnButtonClicked_quit;
        }

        private void OnDisable()
        {
            button_settings.clicked -= OnButtonClicked_settings;
            button_back.clicked     -= OnButtonClicked_back;
            button_quit.clicked     -= OnButtonClicked_quit;
        }

        private void OnButtonClicked_settings()
        {
            gameObject.SetActive(false);

            settingsMenu.gameObject.SetActive(true);
        }

        /// <summary>
        /// Leaves the running game.
        /// </summary>
        private void OnButtonClicked_back()
        {
            MenuReturn.LeaveGame(this, GameModeManager.Instance?.gameMode);
        }
        
        private void OnButtonClicked_quit()
        {
            // LeaveAndQuit is passed as the action to run on confirmation, not called here.
            QuitConfirm.Ask(dialog_quit, button_quit, LeaveAndQuit);
        }

        private void LeaveAndQuit()
        {
            // The game is left before the application quits.
            GameModeManager.LeaveGame();
            EvraRex.Unity.Quit();
        }
    }
}
