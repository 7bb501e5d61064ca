using System;
using UnityEngine;

namespace chronicle
{
    // A one-shot "the dedicated server has quit" notice: a plain event.
    //
    // First raise sticks and any later one is dropped, so a forced and a
    // deferred quit cannot notify twice.
    public static class QuitNotice
    {
        /// <summary>
        /// This is static, so it lasts across scene loads. ResetStatics clears it at each play
        /// start so a previous run's raise does not silence this one.
        /// </summary>
        static bool raised;

        public static event Action Raised;

        // Idempotent. Subscribers are invoked after the flag is up, once each;
        // a throwing one is logged rather than allowed to stop the rest.
        public static void Raise()
        {
            if (raised) { return; }
            raised = true;
            // The list is taken once. Handlers that subscribe or unsubscribe during the loop do
            // not change who is called this time.
            Action handlers = Raised;
            if (handlers == null) { return; }
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action)handler)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Tests carry raise state from one to the next otherwise.
        public static void ResetForTests()
        {
            ResetStatics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            raised = false;
            Raised = null;
        }
    }
}
