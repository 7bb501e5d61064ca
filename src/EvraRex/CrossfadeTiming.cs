using System;

namespace EvraRex
{
    /// <summary>
    /// Timing and gain shape for AudioMix loop crossfades: an overlap sized from the decoded
    /// clip length, a short seam when crossfading is off, and the equal power gain curve
    /// applied over the overlap.
    /// </summary>
    public static class CrossfadeTiming
    {
        public const double LoopSeamSec = 0.075;
        public const double LongFadeSec = 3.0;
        public const double LongClipThresholdSec = 6.1;
        private const double ShortFadeMarginMs = 100.0;
        private const double FloorGuardMs = 0.000001;

        public static double Duration(double _clipSec, bool _crossfade)
        {
            // Even without a crossfade a short overlap hides the loop seam.
            if ( ! _crossfade) { return LoopSeamSec; }
            if (_clipSec > LongClipThresholdSec) { return LongFadeSec; }
            // Short clips fade over half their length minus 100 ms, floored to whole ms, so a 4 s
            // clip gets 1.9 s. The guard keeps an exact value from flooring one ms low after float
            // error. Clips of 0.2 s or less get no fade.
            double ms = Math.Floor(_clipSec * 1000.0 / 2.0 - ShortFadeMarginMs + FloorGuardMs);
            return Math.Max(0.0, ms) / 1000.0;
        }

        /// <summary>
        /// Equal power (fadeOut, fadeIn) at _progress, clamped into 0..1 outside the overlap.
        /// </summary>
        public static (float fadeOut, float fadeIn) Gains(double _progress)
        {
            double t = Math.Max(0.0, Math.Min(1.0, _progress));
            // The cosine pair keeps summed power constant. At progress 0.5 both gains are about
            // 0.707.
            return ((float)Math.Cos(t * Math.PI / 2.0), (float)Math.Cos((1.0 - t) * Math.PI / 2.0));
        }
    }
}
