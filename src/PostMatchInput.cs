/*
 * Static post-match state, a flag and a Back callback. Reset clears both, and it also runs at
 * subsystem registration so values do not carry over between play sessions.
 */
using UnityEngine;

namespace chronicle
{
    public static class PostMatchInput
    {
        public static bool Active;

        public static System.Action Back;

        public static void Reset()
        {
            Active = false;
            Back = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Reset();
        }
    }
}
