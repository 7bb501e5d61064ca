using UnityEngine;

namespace chronicle
{
    // Where the free camera goes when a body falls. It looks across from
    // the side the body was moving toward.
    public static class DeathCamera
    {
        public const float DISTANCE = 3.5f;  // from the body
        public const float HEIGHT = 2f;  // above the body
        public const float FOCUS_HEIGHT = 0.4f; // torso, not the feet
        public const float WALL_MARGIN = 0.2f; // gap to leave between the camera and a wall it hit

        public static Vector3 Focus(Vector3 _body)
        {
            return _body + Vector3.up * FOCUS_HEIGHT;
        }

        public static Vector3 Position(Vector3 _body, Vector3 _facing)
        {
            Vector3 face = new Vector3(_facing.x, 0f, _facing.z);
            // A near-vertical or zero facing has no usable horizontal direction, so the camera
            // falls back to world forward.
            if (face.sqrMagnitude < 0.000001f)
                face = Vector3.forward;

            // Out along the way the body was moving, and raised.
            return _body + face.normalized * DISTANCE + Vector3.up * HEIGHT;
        }

        // Pulls the camera in along the line from the focus so that it
        // stops a margin short of a wall hit at the given distance.
        public static Vector3 StopShort(Vector3 _focus, Vector3 _wanted, float _hitDistance)
        {
            Vector3 to = _wanted - _focus;
            float distance = to.magnitude;
            // Wanted and focus coincide, so there is no direction to pull along.
            if (distance <= 0f)
                return _focus;

            // With a hit at 1.0 the camera sits 0.8 from the focus. A hit closer than the margin
            // puts it on the focus.
            return _focus + (to / distance) * Mathf.Max(0f, _hitDistance - WALL_MARGIN);
        }

        // 0 right on the death, 1 once the camera holds its distance.
        public static float Blend(float _secondsSinceStart)
        {
            // Reaches 1 after 0.75 seconds, eases at both ends, and holds at 0 for negative times.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_secondsSinceStart / 0.75f));
        }
    }
}
