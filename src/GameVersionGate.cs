using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Whether the version check applies to this run: never in the editor and never in a debug build.
    /// </summary>
    public static class GameVersionGate
    {
        /// <summary>
        /// The decision, separated from the platform calls that feed it so it is testable without a player
        /// build existing to ask.
        /// </summary>
        public static bool Applies(bool _isEditor, bool _isDebugBuild) => !_isEditor && !_isDebugBuild;

        /// <summary>
        /// Read from the platform each time; evaluated by callers at construction.
        /// </summary>
        public static bool AppliesNow => Applies(Application.isEditor, Debug.isDebugBuild);
    }
}
