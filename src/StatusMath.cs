using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Status math as pure static functions: lifetime expiry, DoT pulse scheduling
    /// (never at application time), remaining-fraction, the slot decision,
    /// slow composition, and refresh. All times are ticks.
    /// </summary>
    public static class StatusMath
    {
        // Empty slots (StatusID.None) read as inactive
        public static bool IsEmpty(StatusNetworked _e) => _e.defId == (byte)StatusID.None;

        /// <summary>Expiry at tick time: <c>endTick = startTick + duration</c>,
        /// expired when <c>tick >= endTick</c>. durationTicks == 0 is permanent.</summary>
        public static bool IsExpired(StatusNetworked _e, int _tick)
        {
            // Zero duration marks a permanent status that never expires.
            if (_e.durationTicks == 0)
                return false;

            return _tick >= _e.startTick + _e.durationTicks;
        }

        public static bool IsLive(StatusNetworked _e, int _tick)
            => !IsEmpty(_e) && !IsExpired(_e, _tick);

        /// <summary>
        /// DoT pulse schedule: the first pulse fires at <c>elapsed >= pulse</c>
        /// after startTick — never at the moment of application — then
        /// every <paramref name="_pulseTicks"/>. On a tick whose <see cref="RemainingTicks"/>
        /// is <c>&lt;= 1</c> the damage instead covers the elapsed-since-last-pulse
        /// partial so no damage is skipped. Returns the elapsed-tick count to damage
        /// for this tick, or 0 when nothing should fire.
        /// </summary>
        public static int DotPulseTicks(StatusNetworked _e, int _tick, int _pulseTicks)
        {
            int _elapsed = _tick - _e.startTick;

            // Nothing fires at or before startTick, so application itself never deals damage.
            if (_elapsed <= 0 || _pulseTicks <= 0)
                return 0;

            if (_elapsed % _pulseTicks == 0)
                return _pulseTicks;

            // Final-tick partial: only for statuses with a real duration.
            if (_e.durationTicks > 0 && RemainingTicks(_e, _tick) <= 1)
                return _elapsed % _pulseTicks;

            return 0;
        }

        /// <summary>Ticks left: <c>durationTicks - (tick - startTick)</c>; permanent
        /// statuses read as effectively infinite, expired as 0.</summary>
        public static int RemainingTicks(StatusNetworked _e, int _tick)
        {
            if (_e.durationTicks == 0)
                return int.MaxValue;

            int _left = _e.startTick + _e.durationTicks - _tick;
            if (_left <= 0)
                return 0;
            return _left;
        }

        public static float RemainingFraction(StatusNetworked _e, int _tick)
        {
            if (_e.durationTicks <= 0)
                return 0f;
            // E.g. 60 of 240 ticks left gives 0.25; permanent and non-positive durations read 0,
            // not 1.
            float _f = (float)RemainingTicks(_e, _tick) / _e.durationTicks;
            return _f < 0f ? 0f : _f;
        }

        /// <summary>
        /// Deterministic slot choice for a NEW instance: first empty slot (negative
        /// remaining) wins; otherwise the instance with the least remaining ticks is
        /// replaced — but only when the incoming one has more remaining; returns -1
        /// (no-op) otherwise.
        /// </summary>
        public static int ChooseSlot(int[] _remaining, int _incomingRemaining)
        {
            for (int _i = 0; _i < _remaining.Length; _i++)
            {
                // Callers mark empty slots with a negative remaining count; the first one wins.
                if (_remaining[_i] < 0)
                    return _i;
            }

            int _lowest = 0;
            for (int _i = 1; _i < _remaining.Length; _i++)
            {
                if (_remaining[_i] < _remaining[_lowest])
                    _lowest = _i;
            }

            // Ties keep the existing instance, so an equal-length newcomer is dropped.
            if (_incomingRemaining <= _remaining[_lowest])
                return -1;

            return _lowest;
        }

        /// <summary>Speed composition: the speed reduced by the share,
        /// clamped upward at the floor.</summary>
        public static float ComposeSlow(float _speed, float _share, float _floor)
        {
            // A share above 1 gives negative speed, which the floor clamps.
            float _slowed = _speed * (1f - _share);
            return _slowed < _floor ? _floor : _slowed;
        }

        /// <summary>
        /// True on every pulsed tick of the given cadence since startTick —
        /// <c>elapsed > 0 &amp;&amp; elapsed % cadence == 0</c>; false for a
        /// non-positive cadence.
        /// </summary>
        public static bool IsCadenceTick(int _tick, int _startTick, int _cadenceTicks)
        {
            if (_cadenceTicks <= 0)
                return false;

            int _elapsed = _tick - _startTick;
            return _elapsed > 0 && _elapsed % _cadenceTicks == 0;
        }

        /// <summary>The live slot a NEW instance folds into when its source already
        /// owns one — same defId+source, live by tick — else -1.</summary>
        public static int FindRefreshSlot(StatusNetworked[] _effects, byte _defId, Fusion.PlayerRef _source, int _tick)
        {
            for (int _i = 0; _i < _effects.Length; _i++)
            {
                var _e = _effects[_i];
                if (_e.defId == _defId && _e.source == _source && IsLive(_e, _tick))
                    return _i;
            }

            return -1;
        }

        /// <summary>The folded instance: incoming v-fields and the newer duration,
        /// keeping the slot's startTick phase.</summary>
        public static StatusNetworked Refresh(StatusNetworked _old, float _v0, float _v1, float _v2, int _durationTicks, int _tick)
        {
            var _e = _old;
            _e.v0 = _v0;
            _e.v1 = _v1;
            _e.v2 = _v2;
            // Duration is stretched from the old start so startTick and pulse phase stay fixed:
            // start 100, tick 160, new 240 gives 300, ending at 400.
            _e.durationTicks = _durationTicks == 0 ? 0 : _tick - _old.startTick + _durationTicks;
            return _e;
        }
    }
}
