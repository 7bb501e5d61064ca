using UnityEngine;

namespace chronicle
{
    // The ground for a dash: with no input it runs the way the caster is looking
    // (flattened) and with input it moves across its flat gaze by that input. Pure, so
    // the mapping is testable without the view and the animation hooks.
    public static class DashDirection
    {
        // Input below this length counts as no input.
        public const float MOVE_DEADZONE = 0.1f;

        private const float MIN_SQR = 1e-4f;

        public static Vector3 Ground(Vector2 _moveInput, Vector3 _lookForward)
        {
            Vector3 look = new Vector3(_lookForward.x, 0f, _lookForward.z);
            // A look straight up or down leaves no flat heading (squared length under 1e-4), so
            // the dash gets no direction at all.
            if (look.sqrMagnitude < MIN_SQR) return Vector3.zero;
            look.Normalize();
            // Compared squared: an input length under 0.1 is treated as no input.
            if (_moveInput.sqrMagnitude < MOVE_DEADZONE * MOVE_DEADZONE) return look;

            // The input is turned into the flat gaze frame: y of the stick is forward, x is to the
            // right.
            Vector3 move = Quaternion.LookRotation(look, Vector3.up) * new Vector3(_moveInput.x, 0f, _moveInput.y);
            move.y = 0f;
            return move.normalized;
        }
    }
}
