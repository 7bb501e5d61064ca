/*
 * Keeps the look sensitivity as one clamped float, read from PlayerPrefs on first use and cached
 * in a static after that. The setter writes the cache and the prefs together. The slider helpers
 * turn the value into whole steps of 0.1 and back, and Scale applies it to pointer deltas only.
 */
using UnityEngine;
using System.Globalization;

namespace chronicle
{
    public static class LookSensitivity
    {
        public const string PREFS_KEY = "Controls_Mouse_Sensitivity";

        public const float MIN = 0.1f;
        public const float MAX = 3f;
        public const float DEFAULT = 1f;

        public const float BASE_MOUSE_SCALE = 0.5f;

        public const int SLIDER_STEPS = 10;
        /// <summary>
        /// In steps of 0.1, the slider runs from 1 to 30.
        /// </summary>
        public const int SLIDER_MIN = (int)(MIN * SLIDER_STEPS);
        public const int SLIDER_MAX = (int)(MAX * SLIDER_STEPS);

        static float? current;

        public static float Value
        {
            get
            {
                if (!current.HasValue)
                {
                    // A missing key reads as DEFAULT. A stored value outside the range is clamped
                    // here but not written back.
                    current = Clamp(PlayerPrefs.GetFloat(PREFS_KEY, DEFAULT));
                }

                return current.Value;
            }

            set
            {
                current = Clamp(value);
                PlayerPrefs.SetFloat(PREFS_KEY, current.Value);
            }
        }

        public static float Clamp(float _value)
        {
            // NaN needs its own case: Mathf.Clamp only compares, so NaN would pass through it
            // unchanged.
            return float.IsNaN(_value) ? DEFAULT : Mathf.Clamp(_value, MIN, MAX);
        }

        public static Vector2 Scale(Vector2 _delta, float _sensitivity, bool _pointer)
        {
            // At sensitivity 1, a mouse delta of (4, 2) becomes (2, 1). Deltas from other devices
            // are returned as they are.
            return _pointer ? _delta * Clamp(_sensitivity) * BASE_MOUSE_SCALE : _delta;
        }

        public static int ToSlider(float _value)
        {
            // For example, 1.26 becomes 12.6 and rounds to step 13.
            return Mathf.RoundToInt(Clamp(_value) * SLIDER_STEPS);
        }

        public static float FromSlider(int _step)
        {
            // Step 0 gives 0, which clamps up to 0.1.
            return Clamp(_step / (float)SLIDER_STEPS);
        }

        public static string Describe(float _value)
        {
            // The invariant culture always gives a dot as the separator, so 2 reads "2.0".
            return Clamp(_value).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
