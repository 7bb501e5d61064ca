/*
 * A singleton that relays door open and close signals, keyed by a uint id, to any subscribers.
 * Instance logs an error but still returns null before Awake runs or after the kept instance is
 * destroyed. The first instance to wake is kept, and later copies remove themselves.
 */
using System;
using UnityEngine;

namespace chronicle
{
    // ──────────────────────────────────────────────────────────────────
    //  A singleton that centralises event dispatch
    //
    //  - Handles stuff that effect multiple objects
    // ──────────────────────────────────────────────────────────────────
    public class EventManager : MonoBehaviour
    {
        private static EventManager _instance;
        public static EventManager Instance
        {
            get
            {
                if (_instance == null)
                    Debug.LogError("EventManager instance is null!");

                return _instance;
            }
        }

        // ==========================================================
        //  Door Events
        // ==========================================================
        public event Action<uint> onOpenDoor;
        public event Action<uint> onCloseDoor;


        // ==========================================================
        //  Invoke Events
        // ==========================================================

        public void TriggerEvent_OpenDoor(uint _id)
        {
            // The null-conditional skips the call when nobody has subscribed, so raising an
            // unheard event does nothing.
            onOpenDoor?.Invoke(_id);
        }

        public void TriggerEvent_CloseDoor(uint _id)
        {
            onCloseDoor?.Invoke(_id);
        }


        // ==========================================================
        //  Defined Awake/Destroy
        // ==========================================================

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[EventManager]", EvraRex.Debug.blue) + " loaded");

            // A duplicate destroys its whole game object, not just this component, and returns
            // before it can replace the first.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        private void OnDestroy()
        {
            // Without this check, a destroyed duplicate would clear the live instance's reference.
            if (_instance == this)
                _instance = null;
        }
    }
}
