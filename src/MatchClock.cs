using UnityEngine;

namespace chronicle
{
/// <summary>
/// Pure match-time clock math, shared by the local compute path and the
/// replayed one. All inputs and outputs are to be derived from the match's
/// fixed tick rate (passed in as the length of one tick) so a replay with a
/// different deltaTime still yields the identical clock.
/// </summary>
public static class MatchClock
{
    // Tolerance against floating-point error when a countdown rounds up,
    // kept below one tick.
    private const float CEIL_SLACK = 0.001f;

    // The match length in ticks, rounded to the nearest whole tick.
    public static int DurationTicks(float _seconds, float _deltaTime)
    {
        if (_seconds <= 0f || _deltaTime <= 0f) {
            return 0;
        }
        // For example 180 s at 1/60 s per tick is 10800 ticks; a non-positive length or tick
        // yields 0, which reads as untimed.
        return Mathf.RoundToInt(_seconds / _deltaTime);
    }

    // Seconds left of a clock whose last tick is _endTick, given tick now;
    // an end tick of 0 is an untimed match.
    public static float RemainingSeconds(int _startTick, int _endTick, int _nowTick, float _deltaTime)
    {
        if (_endTick == 0) {
            return 0f;
        }
        // A start tick in the future counts from the start, so a clock not yet running shows its
        // full length; past the end it clamps to 0.
        return Mathf.Max(0, _endTick - Mathf.Max(_nowTick, _startTick)) * _deltaTime;
    }

    public static float ElapsedSeconds(int _startTick, int _nowTick, float _deltaTime)
    {
        // Zero before the start tick, never negative.
        return Mathf.Max(0, _nowTick - _startTick) * _deltaTime;
    }

    // An end tick of 0 is an untimed match, which never runs out.
    public static bool IsOver(int _endTick, int _nowTick)
    {
        return _endTick != 0 && _nowTick >= _endTick;
    }

    // Both endpoints move together so the remaining time holds across a freeze.
    public static (int, int) Shift(int _startTick, int _endTick, int _ticks)
    {
        // The untimed marker 0 is kept as is, so shifting never turns an untimed match into a
        // timed one.
        return (_startTick + _ticks, _endTick == 0 ? 0 : _endTick + _ticks);
    }

    // HUD text: mm:ss, clamped at zero. A countdown rounds up, so it shows
    // 00:00 only once the time is out; elapsed time rounds down.
    public static string Format(float _seconds, bool _countdown)
    {
        // The slack keeps 59.9995 from showing as 01:00 through float error; 59.2 still shows
        // 01:00.
        int whole = _countdown
            ? Mathf.CeilToInt(_seconds - CEIL_SLACK)
            : Mathf.FloorToInt(_seconds);
        if (whole < 0) {
            whole = 0;
        }
        return string.Format("{0:00}:{1:00}", whole / 60, whole % 60);
    }
}
}
