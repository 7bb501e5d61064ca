using UnityEngine;

namespace chronicle.UI
{
    /// <summary>
    /// The second <b>white</b> fill behind the bar's fill. A hit holds it at its old level for
    /// 0.4s before the gap starts closing at a constant 0.8 of the bar per second instead of
    /// decaying exponentially. Value is the width the trail is drawn at: 1 flush to the end,
    /// the fill's fraction once the gap has closed.
    /// </summary>
    public sealed class DamageTrail
    {
        /// <summary>How long a hit is held against the fill before the trail moves at all.</summary>
        public const float HOLD_SECONDS = 0.4f;

        /// <summary>Linear drain rate in bar-fractions per second once the hold has elapsed: a whole
        /// bar drains in 1.25s. Constant speed, not exponential decay, so a large
        /// gap still closes in a bounded time.
        /// </summary>
        public const float SHRINK_PER_SECOND = 0.8f;

        private float hold;

        /// <summary>The width the white trail should currently be drawn at, from 1 (flush to
        /// the end) down to the fill's fraction while a gap closes.</summary>
        public float Value { get; private set; } = 1f;

        /// <summary>The fraction the fill has committed to, for sizing <see cref="Value"/>.</summary>
        public float Fill { get; private set; } = 1f;

        /// <summary>Whether <see cref="Value"/> is above the fill, i.e. there is actually a trail
        /// showing at all.</summary>
        public bool Active => Value > Fill;

        /// <summary>Starts the trail at a given level with no gap and no hold.</summary>
        public void Reset(float _fill)
        {
            Fill = Value = Mathf.Clamp01(_fill);
            hold = 0f;
        }

        /// <summary>Records where the fill is set to now. A <i>fall</i> opens the hold; a rise
        /// above the trail just meets it at once.</summary>
        public void SetFill(float _fill)
        {
            _fill = Mathf.Clamp01(_fill);

            // A fall restarts the hold even mid-drain, so repeated hits keep the trail pinned at
            // its level until 0.4s pass without a further fall.
            if (_fill < Fill)
            {
                // Every fall restarts the hold.
                hold = HOLD_SECONDS;
            }

            Fill = _fill;

            // A rise past the trail leaves no gap to show.
            if (Value < Fill)
            {
                Value = Fill;
            }
        }

        /// <summary>Advances the trail by <paramref name="_seconds"/>: holds against the fill,
        /// then drains linearly until it lands on it.</summary>
        public void Step(float _seconds)
        {
            // With no gap this also snaps Value down onto the fill, so a trail is never left below
            // it.
            if (Value <= Fill)
            {
                Value = Fill;
                return;
            }

            if (_seconds <= 0f)
                return;

            float _remaining = _seconds;

            if (hold > 0f)
            {
                // Time left over after the hold runs out drains the trail in the same step.
                float _held = Mathf.Min(hold, _remaining);
                hold -= _held;
                _remaining -= _held;

                if (_remaining <= 0f)
                    return;
            }

            // Overshoot is clamped to the fill: a 0.5 gap with 1s to spend drains 0.8 and stops at
            // the fill.
            Value = Mathf.Max(Fill, Value - SHRINK_PER_SECOND * _remaining);
        }

    }
}
