/*
 * Opens a ConfirmDialog before quitting. A callback given to the dialog hands focus back to an
 * element, retrying every 16 ms until the focus takes or ten tries have passed.
 */
using UnityEngine.UIElements;

namespace chronicle
{
    public static class QuitConfirm
    {
        public const string TITLE_KEY = "menu.main.quitConfirm.title";
        public const string TEXT_KEY = "menu.main.quitConfirm.text";
        public const string CONFIRM_KEY = "menu.main.quitConfirm.confirm";

        const long FOCUS_RETRY_MS = 16;
        const int FOCUS_TRIES = 10;

        public static void Ask(UI.ConfirmDialog _dialog, VisualElement _returnFocusTo, System.Action _quit)
        {
            if (_dialog == null)
            {
                // With no dialog, nothing quits and only an error is logged.
                UnityEngine.Debug.LogError("[QuitConfirm] no ConfirmDialog wired - Quit does nothing rather than quit unasked");
                return;
            }

            _dialog.Ask(
                TITLE_KEY,
                TEXT_KEY,
                _quit,
                null,
                CONFIRM_KEY,
                "general.dialog.cancel",
                true,
                () => FocusSoon(_returnFocusTo));
        }

        static void FocusSoon(VisualElement _target)
        {
            if (_target == null)
            {
                return;
            }

            // Focus goes to the first Button found by the query, or to the element itself when
            // there is none.
            VisualElement target = _target.Q<Button>() ?? _target;
            int tries = 0;
            target.schedule.Execute(() =>
            {
                tries++;

                if (target.canGrabFocus)
                {
                    target.Focus();
                }
            }).Every(FOCUS_RETRY_MS).Until(() =>
            {
                // The retries stop after ten ticks, roughly 160 ms, or as soon as the focus is
                // confirmed. A tick counts even when the element cannot take focus yet.
                return tries >= FOCUS_TRIES || target.focusController?.focusedElement == target;
            });
        }
    }
}
