/*
 * Runs the single-player menu. On enable it hooks up the save slots and the level selector, lists
 * the build scenes and moves focus into the slots. A start from either control goes through
 * StartLevel. StartLevel locks both controls with the starting flag and awaits StartLevelWith. If
 * the start fails, it closes the active save, refreshes the slots, unlocks input and calls
 * NotifyWith. startEpoch rises on every enable and every start, so a start that finishes after the
 * menu was reopened, or after a newer start, can tell its result is stale.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
namespace chronicle.UI
{
    public class UI_SingleplayerMenu : MonoBehaviour
    {
        /// <summary>
        /// Focus is retried every 16 ms for up to 10 ticks, about 160 ms in all.
        /// </summary>
        private const long FOCUS_RETRY_MS = 16;
        private const int FOCUS_TRIES = 10;
        private VisualElement ui;
        private Button back;
        private SingleplayerSlots slots;
        private LevelSelect levelSelect;
        private bool starting;
        private int startEpoch;
        private IVisualElementScheduledItem focusing;
        public System.Action onDisable;
        /// <summary>
        /// Settable, so a different start routine or notifier can be used; the defaults start
        /// through NetworkManager and queue a notification.
        /// </summary>
        public System.Func<string, Task<bool>> StartLevelWith { get; set; } = NetworkManager.StartSingleplayer;
        public System.Action<string, string> NotifyWith { get; set; } = delegate (string _title, string _text)
            {
                NotificationList.QueueNotification(null, _title, _text);
            };
        private void OnEnable()
        {
            ui = GetComponent<UIDocument>().rootVisualElement;
            back = ui.Q<Button>("Back");
            slots = ui.Q<SingleplayerSlots>("Slots");
            levelSelect = ui.Q<LevelSelect>("LevelSelect");

            back.clicked += OnButtonClicked_back;
            slots.onStartLevel += OnStartLevel;
            levelSelect.onPlay += OnPlayWithoutSlot;
            // A start still pending when the menu was disabled would leave starting true; it is
            // cleared here, and the epoch bump marks that start as stale.
            starting = false;
            startEpoch++;

            slots.Saves = SingleplayerSaves.Current;
            slots.Refresh();
            SetStartControlsEnabled(true);

            // The level selector is hidden when single player is unavailable, but its scene list
            // is still filled.
            levelSelect.style.display = UI_StartMenu.SingleplayerAvailable ? DisplayStyle.Flex : DisplayStyle.None;
            levelSelect.SetScenes(BuildScenePaths());

            FocusInto(slots.DefaultFocus);
        }
        private void OnDisable()
        {
            back.clicked -= OnButtonClicked_back;
            slots.onStartLevel -= OnStartLevel;
            levelSelect.onPlay -= OnPlayWithoutSlot;

            focusing?.Pause();
            focusing = null;
            slots.StopFocusRetry();
            onDisable?.Invoke();
        }

        private void OnButtonClicked_back()
        {
            // Back first closes an open slot dialog; only a press with no dialog open leaves the
            // menu.
            if (slots.Dialog.IsOpen)
            {
                slots.Dialog.Cancel();
                return;
            }

            gameObject.SetActive(false);
        }

        private void OnStartLevel(string _level)
        {
            TaskObserver.Observe(StartLevel(_level), "Singleplayer start");
        }

        private void OnPlayWithoutSlot(string _scene)
        {
            // Ignored while a start is running or a dialog is open.
            if (starting || slots.Dialog.IsOpen)
            {
                return;
            }

            // Closes any active save, so the scene starts without a slot.
            SingleplayerSaves.Current.CloseActive();
            TaskObserver.Observe(StartLevel(_scene), "Singleplayer level select start");
        }

        private async Task StartLevel(string _level)
        {
            if (starting)
            {
                return;
            }

            starting = true;

            // This start's epoch, compared again after the await.
            int _epoch = ++startEpoch;
            SaveGame _opened = SingleplayerSaves.Current.Active;

            SetStartControlsEnabled(false);

            bool _started;

            try
            {
                _started = await StartLevelWith(_level);
            }
            catch (System.Exception _e)
            {
                Debug.LogException(_e);
                _started = false;
            }

            // On success the controls stay locked. If the component was destroyed during the
            // await, Unity's null comparison is true and nothing else is touched.
            if (_started || this == null)
            {
                return;
            }

            // The menu was reopened or a newer start began during the await. Only the save this
            // start opened is closed, and the newer state keeps control of the UI.
            if (_epoch != startEpoch)
            {
                if (SingleplayerSaves.Current.Active == _opened)
                {
                    SingleplayerSaves.Current.CloseActive();
                }

                return;
            }

            // A failed, current start unlocks the menu and returns focus before the notification.
            starting = false;
            SingleplayerSaves.Current.CloseActive();
            slots.Refresh();
            SetStartControlsEnabled(true);
            FocusInto(slots.DefaultFocus);

            NotifyWith(LabelManager.Translate("menu.singleplayer.startFailed.title", "menu.singleplayer.startFailed.title"), LabelManager.Translate("menu.singleplayer.startFailed.text", "menu.singleplayer.startFailed.text"));
        }

        private void SetStartControlsEnabled(bool _enabled)
        {
            slots.SetEnabled(_enabled);
            levelSelect.SetEnabled(_enabled);
        }

        private static IEnumerable<string> BuildScenePaths()
        {
            int _count = UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings;

            for (int _index = 0; _index < _count; _index++)
            {
                // Yields scene paths lazily in build index order.
                yield return SceneUtility.GetScenePathByBuildIndex(_index);
            }
        }

        private void FocusInto(VisualElement _target)
        {
            // Pauses any earlier retry, so only one focus schedule runs at a time.
            focusing?.Pause();

            int _tries = 0;

            // The target may not be able to take focus right after enable, so focus is retried
            // until FOCUS_TRIES ticks have run or the target holds focus.
            focusing = _target.schedule.Execute(() =>
            {
                _tries++;

                if (_target.canGrabFocus)
                {
                    _target.Focus();
                }
            })
                .Every(FOCUS_RETRY_MS)
                .Until(() => _tries >= FOCUS_TRIES || _target.focusController?.focusedElement == _target);
        }
    }
}
