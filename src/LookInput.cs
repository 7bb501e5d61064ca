using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Accumulated camera look: pitch and yaw summed from the per-frame deltas, sent with the
    /// input as absolute state.
    /// </summary>
    public class LookInput
    {
        public const float MAX_PITCH = 85f;
        public const float MIN_PITCH = -85f;

        // False until Seed gave the angle a starting point; deltas are ignored before it
        public bool seeded { get; private set; }

        public float pitch { get; private set; }
        public float yaw { get; private set; }

        // The input epoch the accumulation belongs to
        public byte epoch { get; private set; }

        // The controller this accumulation belongs to
        public uint owner { get; private set; }

        // The camera rotation to write: x = pitch, y = yaw
        public Vector2 rotation => new Vector2(pitch, yaw);

        /// <summary>Rebases the accumulated angle onto the holder's current rotation.</summary>
        public void Seed(Vector2 _rotation, byte _epoch, uint _owner)
        {
            pitch = ClampPitch(_rotation.x);
            // Seeding also normalises the angle, so an out-of-range source rotation is clamped or
            // wrapped right away.
            yaw = WrapYaw(_rotation.y);
            epoch = _epoch;
            owner = _owner;
            seeded = true;
        }

        /// <summary>Drops the seed when it belongs to the given owner.</summary>
        public void Clear(uint _owner)
        {
            // Only the owner's own clear takes effect, so a stale owner cannot unseed a newer one.
            if (seeded && owner == _owner)
                seeded = false;
        }

        /// <summary>True when the local angle no longer describes the holder (a new ownership pair).</summary>
        public bool NeedsSeed(byte _epoch, uint _owner)
        {
            return !seeded || epoch != _epoch || owner != _owner;
        }

        /// <summary>Adds a delta; ignored until the angle is seeded.</summary>
        public void Add(Vector2 _delta)
        {
            if (!seeded)
                return;

            // The stored x is pitch, so FrameDelta must already have swapped the axes.
            pitch = ClampPitch(pitch + _delta.x);
            yaw = WrapYaw(yaw + _delta.y);
        }

        /// <summary>
        /// One frame's look delta in camera degrees. Pointer deltas are scaled by the
        /// sensitivity; controller deltas scale by the frame's share of a tick.
        /// </summary>
        public static Vector2 FrameDelta(Vector2 _raw, bool _pointer, float _sensitivity, float _frameTime, float _tickTime)
        {
            Vector2 _scaled = _pointer
                ? LookSensitivity.Scale(_raw, _sensitivity, true)
                : _raw * (_tickTime > 0f ? _frameTime / _tickTime : 1f);

            // The swap turns mouse y into pitch and mouse x into yaw, and the sign is inverted so
            // that moving up pitches up. For example, a raw delta of (3, 2) becomes (-2, 3).
            return new Vector2(-_scaled.y, _scaled.x);
        }

        /// <summary>True when a received look may rebase this state.</summary>
        public static bool Accepts(bool _hasLook, byte _inputEpoch, byte _currentEpoch, Vector2 _rotation)
        {
            // A look from an earlier epoch, or one holding NaN or infinity, must never rebase the
            // state.
            return _hasLook && _inputEpoch == _currentEpoch && float.IsFinite(_rotation.x) && float.IsFinite(_rotation.y);
        }

        public static float ClampPitch(float _pitch)
        {
            return Mathf.Clamp(_pitch, MIN_PITCH, MAX_PITCH);
        }

        public static float WrapYaw(float _yaw)
        {
            if (!float.IsFinite(_yaw))
                return 0f;

            if (_yaw > 180f || _yaw < -180f)
                _yaw = Mathf.Repeat(_yaw + 180f, 360f) - 180f;

            return _yaw;
        }
    }
}
