using UnityEngine;

namespace chronicle
{
    // The server-vs-client build decision, isolated so the editor and the
    // network-code tests hold the one answer.
    public static class ServerMode
    {
#if UNITY_SERVER
        const bool BUILT_AS_SERVER = true;
#else
        const bool BUILT_AS_SERVER = false;
#endif
        static bool? overrideActive;

        // The build's UNITY_SERVER constant, overridable for offline checks of
        // the host path.
        public static bool IsActive => overrideActive ?? BUILT_AS_SERVER;

        public static void SetOverride(bool? _active)
        {
            overrideActive = _active;
        }

        // Clear the override at load so it never carries over between runs.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOverride()
        {
            overrideActive = null;
        }
    }

    // The match a pool server is assigned: session, ruleset, mode, map and the
    // population rules.
    public sealed class ServerAssignment
    {
        public string sessionName;
        public MatchRulesetType ruleset;
        public GameModeType mode;
        public string map;
        public int minPlayers;
        public int capacity;
        public int fillSeconds;
        public int matchSeconds;
    }
}
