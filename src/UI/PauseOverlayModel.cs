using System;

namespace chronicle.UI {
    /// <summary>
    /// The scene-free state the overlay view is drawn from, and the rules that
    /// decide it, so none of it needs a running match to be tested.
    /// </summary>
    public readonly struct PauseOverlayModel {
        /// <summary>Whether anything is paused and the overlay should be showing at all.</summary>
        public readonly bool visible;
        /// <summary>Whole seconds left of the pause.</summary>
        public readonly int secondsLeft;
        /// <summary>True once the resume count has begun.</summary>
        public readonly bool resuming;
        /// <summary>Whole seconds left of the resume count, at least 1 while resuming.</summary>
        public readonly int resumeSecondsLeft;

        private PauseOverlayModel(bool _visible, int _secondsLeft, bool _resuming, int _resumeSecondsLeft) {
            visible = _visible;
            secondsLeft = _secondsLeft;
            resuming = _resuming;
            resumeSecondsLeft = _resumeSecondsLeft;
        }

        /// <summary>
        /// The model for the replicated match the client can see.
        /// </summary>
        /// <remarks>
        /// Re-derived on every tick, in both directions: anything but a paused
        /// phase yields the hidden model.
        /// </remarks>
        public static PauseOverlayModel From(MatchPhase _phase, int _tick, int _deadlineTick, int _resumeTick, int _tps) {
            // Any phase other than Paused gives the default model, which has visible false and all
            // counts zero.
            if (_phase != MatchPhase.Paused) return default;
            int secondsLeft = SecondsUntil(_deadlineTick, _tick, _tps);
            bool resuming = _resumeTick > 0;
            // The count never reads 0.
            int resumeSecondsLeft = resuming ? Math.Max(1, SecondsUntil(_resumeTick, _tick, _tps)) : 0;
            return new PauseOverlayModel(true, secondsLeft, resuming, resumeSecondsLeft);
        }

        /// <summary>
        /// Whole seconds from _tick to _until, rounding any part second UP.
        /// </summary>
        /// <remarks>
        /// A deadline on a tick boundary must read as that many seconds, so only a
        /// non-zero remainder adds one.
        /// </remarks>
        internal static int SecondsUntil(int _until, int _tick, int _tps) {
            // A zero or negative tick rate, or a moment already past, reads as 0 seconds, never a
            // negative value or a divide by zero.
            if (_tps <= 0 || _until <= _tick) return 0;
            // Ceiling division: 61 ticks at 60 per second gives 2, and 60 ticks gives exactly 1.
            return (_until - _tick + _tps - 1) / _tps;
        }
    }
}
