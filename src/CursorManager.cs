using UnityEngine;

namespace chronicle
{
    // ──────────────────────────────────────────────────────────────────
    //  A singleton that centralises control of the cursor
    //
    //  - The cursor is locked and hidden while gameplay runs and no menu is open.
    //    Otherwise it is free and visible.
    // ──────────────────────────────────────────────────────────────────
    public class CursorManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null before the first manager wakes and
        /// after it is destroyed.
        /// </summary>
        private static CursorManager _instance;

        private bool gameplayActive = false; // singleplayer or multiplayer session (checked)
        private bool menuActive = false;     // menu over gameplay (checked)




        public static CursorManager Instance
        {
            get
            {
                if (_instance == null)
                    Debug.LogError("CursorManager instance is null!");

                return _instance;
            }
        }


        // ─── Public API ───────────────────────────────────────────────

        public static void SetGameplayActive(bool _active)
        {
            // Calls made while no manager exists are dropped, and the flag is not remembered for a
            // later manager.
            if (_instance != null)
            {
                _instance.gameplayActive = _active;
                _instance.Check();
            }
        }

        public static void SetMenuActive(bool _active)
        {
            if (_instance != null)
            {
                _instance.menuActive = _active;
                _instance.Check();
            }
        }



        /// <summary>
        /// Recomputes the cursor from both flags together, so setting one flag never overrides the
        /// other.
        /// </summary>
        private void Check()
        {
            // Einfache Logic
            // Lock only while gameplay runs and no menu is open
            if (gameplayActive == true && menuActive == false)
            {
                Lock();
            }
            else
            {
                Unlock();
            }
        }


        private void Lock()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void Unlock()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }


        // ──────────────────────── Singleton ────────────────────────

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[CursorManager]", EvraRex.Debug.blue) + " loaded");

            // A second manager destroys its whole GameObject and keeps the first one as the
            // instance.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        private void OnDestroy()
        {
            // Frees the cursor so it is not left locked and hidden once the manager is gone.
            if (_instance == this)
            {
                Unlock();
                _instance = null;
            }
        }
    }
}
