using UnityEngine;
using chronicle.UI;

namespace chronicle {
/// <summary>
/// The telekinesis mark HUD's math: time left on a mark from its deadline tick, the drained fraction of the 6 second
/// mark, the text, and whether to show it.
/// </summary>
public static class TelekinesisMarkView {
    // Seconds from _tick until the deadline; zero when there is no deadline
    public static float RemainingSeconds(int _untilTick, int _tick, float _tickSeconds) {
        // A deadline of zero or below means no mark, so zero seconds are shown rather than a
        // negative count.
        if (_untilTick <= 0) return 0f;
        return HudSeconds.TicksToSeconds(_untilTick - _tick, _tickSeconds);
    }

    // The remaining share of the 6 second mark, clamped to 0..1
    public static float RemainingFraction(int _untilTick, int _tick, float _tickSeconds) {
        float span = 6f;
        if (span <= 0f) return 0f;

        // At 60 Hz, 180 ticks left is 3 seconds, giving a fraction of 0.5; an overrun below zero
        // clamps to 0.
        return Mathf.Clamp01(RemainingSeconds(_untilTick, _tick, _tickSeconds) / span);
    }

    public static string RemainingText(int _untilTick, int _tick, float _tickSeconds)
        => HudSeconds.Format(RemainingSeconds(_untilTick, _tick, _tickSeconds));

    // Only on the marked unit's own screen, while the deadline is still ahead
    public static bool ShouldShow(bool _isTheMarkedUnit, int _untilTick, int _tick)
        => _isTheMarkedUnit && _untilTick > 0 && _tick < _untilTick;
}
}
