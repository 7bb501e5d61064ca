using UnityEngine;

namespace chronicle
{
    // While the match holds still, the views are held still too: presentation
    // readers take their tick and time from here instead of the live clock.
    public static class MatchFreeze
    {
        /// <summary>
        /// Aborted holds the views still as well as the frozen phases, so an aborted match never
        /// animates on.
        /// </summary>
        public static bool ShouldSkipTick(MatchPhase _phase)
        {
            return MatchPhases.IsFrozen(_phase) || _phase == MatchPhase.Aborted;
        }

        /// <summary>
        /// Null when no multiplayer mode runs or its match is not readable yet; every reader then
        /// falls back to the live value.
        /// </summary>
        private static GameMode_Multiplayer Running
        {
            get
            {
                if (!GameMode.Exists || GameMode.Instance is not GameMode_Multiplayer mode || !mode.MatchReadable) return null;
                return mode;
            }
        }

        public static bool IsFrozen
        {
            get
            {
                GameMode_Multiplayer mode = Running;
                return mode != null && ShouldSkipTick(mode.Phase);
            }
        }

        // The cameras and other presentation readers of the tick counter. Frozen
        // answers are ticks the match already had, so a view that reads it for a
        // screen position holds still rather than swimming.
        public static int ViewTick(int _liveTick)
        {
            GameMode_Multiplayer mode = Running;
            return mode == null ? _liveTick : ViewTickOf(ShouldSkipTick(mode.Phase), mode.ViewTick, _liveTick);
        }

        // ViewTick's counterpart for time: while frozen, the live time is set back
        // by the ticks the view holds.
        public static float ViewTime(float _liveTime, float _deltaTime)
        {
            GameMode_Multiplayer mode = Running;
            return mode == null
                ? _liveTime
                : ViewTimeOf(ShouldSkipTick(mode.Phase), mode.ViewTick, mode.Runner.Tick, _liveTime, _deltaTime);
        }

        // One tick counter for everything a view animates by.
        public static int OrbitTick(int _liveTick)
        {
            GameMode_Multiplayer mode = Running;
            return mode == null ? _liveTick : HeldClock.LiveTick(_liveTick, ShouldSkipTick(mode.Phase), mode.ViewTick, mode.FrozenTicks);
        }

        // OrbitTick's counterpart for anything that spins with a time in seconds.
        public static double OrbitTime(double _liveTime, float _deltaTime)
        {
            GameMode_Multiplayer mode = Running;
            return mode == null ? _liveTime : OrbitSecondsOf(ShouldSkipTick(mode.Phase), mode.ViewTick, mode.FrozenTicks, _liveTime, _deltaTime);
        }

        /// <summary>
        /// Frozen gives the held tick, otherwise the live one; for example, frozen at view tick 500
        /// with live tick 530 gives 500.
        /// </summary>
        public static int ViewTickOf(bool _frozen, int _viewTick, int _liveTick)
        {
            return _frozen ? _viewTick : _liveTick;
        }

        /// <summary>
        /// Frozen sets the live time back by the ticks the view holds: live time 10.5s at tick 530,
        /// view tick 500 and 1/60s per tick gives 10.5 - 30/60 = 10.0s.
        /// </summary>
        public static float ViewTimeOf(bool _frozen, int _viewTick, int _liveTick, float _liveTime, float _deltaTime)
        {
            return _frozen ? _liveTime - (_liveTick - _viewTick) * _deltaTime : _liveTime;
        }

        /// <summary>
        /// Unlike ViewTimeOf this always subtracts the frozen ticks, so a spin never jumps forward
        /// when the freeze ends. With 60 frozen ticks at 1/60s, 12.0s live becomes 11.0s.
        /// </summary>
        public static double OrbitSecondsOf(bool _frozen, int _viewTick, int _frozenTicks, double _liveTime, float _deltaTime)
        {
            // The double cast keeps precision once the tick count grows large.
            double seconds = _frozen ? _viewTick * (double)_deltaTime : _liveTime;
            return seconds - _frozenTicks * (double)_deltaTime;
        }
    }
}
