using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Pure decision for which log the combat log input should drive. Kept apart from the
    /// player's input handling so the decision can be unit tested without a player object.
    /// </summary>
    public static class CombatLogInput
    {
        /// <summary>
        /// Action names are looked up by string; renaming one here must match the input bindings.
        /// </summary>
        public const string ACTION_LOG = "UI/CombatLog";
        public const string ACTION_WINDOW = "UI/CombatLogWindow";

        /// <summary>
        /// Window wins when both commands edge on the same frame, and a compact press with Shift
        /// held does nothing.
        /// </summary>
        public static CombatLogToggle Decide(bool _logPressed, bool _windowPressed, bool _shiftHeld)
        {
            // Checked first, so a frame with both edges opens the window and never the compact
            // log.
            if (_windowPressed) return CombatLogToggle.Window;
            // Shift suppresses only the compact press; the window action ignores Shift.
            if (_logPressed && !_shiftHeld) return CombatLogToggle.Compact;
            return CombatLogToggle.None;
        }
    }
}
