using UnityEngine;

namespace chronicle{
    /* Cooldown readouts, kept in one place so the HUD and the skill bar agree on
     * them. The two activate independently - global when a cast ran, category
     * when the skill did - so the block lasts until the later of the two. */
    public static class CooldownMath {
        /// <summary>
        /// Number of category cooldown slots.
        /// </summary>
        public const int CATEGORY_COUNT = 3;

        /// <summary>
        /// Strictly greater, so a window ending exactly now is already open.
        /// </summary>
        public static bool IsBlocked(float _now, float _until){
            return _until > _now;
        }

        /* Seconds until both windows have opened. Zero once they have. */
        public static float Remaining(float _now, float _globalUntil, float _categoryUntil){
            // Takes the later end time; e.g. now 10, global until 11, category until 13 gives 3
            // seconds.
            float blockedUntil = _categoryUntil > _globalUntil ? _categoryUntil : _globalUntil;
            return blockedUntil > _now ? blockedUntil - _now : 0f;
        }

        /* How much of the cooldown that is actually in force is left, 0..1, for
         * the sweep on the skill icon.
         *
         * It measures against the duration the window was given when it opened,
         * which is what "full" has to mean: a sweep that filled against a shorter
         * figure would sit empty for the first stretch of a blocked skill, then
         * snap to nearly full the moment the window actually closed.
         *
         * Only the window the skill is really held in counts. A global cooldown
         * shorter than the category one leaves the skill blocked on the category
         * for longer, and measuring against it alone would have the sweep finish
         * while the icon was still greyed. */
        public static float Progress(float _now, float _globalUntil, float _globalDuration, float _categoryUntil, float _categoryDuration){
            // On a tie the global window and its duration are used.
            bool categoryHeld = _categoryUntil > _globalUntil;
            float blockedUntil = categoryHeld ? _categoryUntil : _globalUntil;
            float duration = categoryHeld ? _categoryDuration : _globalDuration;

            // A zero or negative duration reads as no sweep rather than dividing by zero.
            if(duration <= 0f)
                return 0f;

            float left = blockedUntil - _now;
            if(left <= 0f)
                return 0f;

            // E.g. 1.5 s left of a 3 s window gives 0.5; clamped in case the time left exceeds the
            // stored duration.
            return Mathf.Clamp01(left / duration);
        }
    }
}
