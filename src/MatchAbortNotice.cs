using UnityEngine.SceneManagement;
using chronicle.UI;

namespace chronicle
{
    // A match that ends before its result screen otherwise leaves no trace. The notice is
    // raised when that happens and shown on the lobby's dialog - at once when one is free,
    // else after the lobby scene has loaded.
    public static class MatchAbortNotice
    {
        public const string TITLE_KEY = "general.matchmaking.abort.title";
        public const string TEXT_KEY = "general.matchmaking.aborted";
        public const string OK_KEY = "general.matchmaking.abort.ok";
        public const string DETAIL_KEY = "general.matchmaking.abort.detail";
        public const string LOBBY_SCENE = "Start";

        static bool pending;
        static bool listening;

        public static bool Pending => pending;

        // The overlay is closing back to the lobby now: hold the notice until the lobby stands.
        public static void Raise()
        {
            pending = true;
            // The scene hook is added once however often Raise runs; repeated raises only keep the
            // flag set.
            if (listening)
                return;

            listening = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // True when it was shown; the notice stays pending without a dialog to show it on.
        public static bool TryShow(ConfirmDialog _dialog)
        {
            // An open dialog is not interrupted; the notice stays pending until a free one is
            // offered.
            if (!pending || _dialog == null || _dialog.IsOpen)
                return false;

            pending = false;
            CursorManager.SetMenuActive(true);
            _dialog.Notice(TITLE_KEY, TEXT_KEY, DETAIL_KEY, OK_KEY, null);
            return true;
        }

        public static void Reset()
        {
            pending = false;
            if (listening)
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            listening = false;
        }

        // Once the lobby scene stands, show the held notice on its dialog.
        static void OnSceneLoaded(Scene _scene, LoadSceneMode _mode)
        {
            // Loads of other scenes leave the hook in place, so the notice waits through them
            // until the lobby loads.
            if (_scene.name != LOBBY_SCENE)
                return;

            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            listening = false;

            if (!pending)
                return;

            // The notice is tried once after the lobby loads; if no free dialog exists it is
            // dropped rather than kept.
            if (!TryShow(HostLeftDialog.Find()))
            {
                UnityEngine.Debug.LogWarning("[MatchAbortNotice] no free dialog in the overlay - the abort is not shown");
                pending = false;
            }
        }

        /// <summary>
        /// Runs before scenes load on each play start, so statics and the scene hook left from an
        /// earlier run (e.g. with domain reload off) are cleared.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Reset();
        }
    }
}
