using System.Globalization;
using UnityEngine;

namespace chronicle.UI
{
    /// <summary>Countdown text from game seconds the caller already converted: whole seconds from one second
    /// up, tenths below.</summary>
	public static class HudSeconds
	{
		/// <summary>Absorbs float error at exact tick boundaries so 15.0000s reads "15", not "14.999"-"15".</summary>
		private const float EPSILON = 0.0001f;

		public static string Format(float _seconds)
		{
			// Written as !(x > EPSILON) so NaN, zero and negatives all return empty; infinity is
			// also empty.
			if (!(_seconds > EPSILON) || float.IsInfinity(_seconds)) return string.Empty;

			if (_seconds >= 1f - EPSILON)
            {
                // Ceiling means 14.2 s reads "15", so the shown number reaches 0 only when time is
                // up; Max keeps at least "1".
                int _value = Mathf.CeilToInt(_seconds - EPSILON);
                return Mathf.Max(1, _value).ToString(CultureInfo.InvariantCulture);
            }
            
			// Round UP at tenths (a 0.04s remainder reads 0.1, not 0.0); anything that rounds up to a whole
			// second reads "1".
			var _tenths = Mathf.Ceil(_seconds * 10f - EPSILON) / 10f;
			// Example: 0.96 s gives ceil(9.6) / 10 = 1.0, shown as "1" instead of "1.0".
			if (_tenths >= 1f) return "1";
			return _tenths.ToString("0.0", CultureInfo.InvariantCulture);
		}

		/// <summary>Ticks -> seconds, treating int.MaxValue ticks (a sentinel) and any non-positive value as
		/// "nothing to show".</summary>
		public static float TicksToSeconds(int _ticks, float _tickSeconds)
		{
			// Zero is returned for every "nothing to show" case, and Format turns zero into an
			// empty string.
			if (_ticks == int.MaxValue || _ticks <= 0 || _tickSeconds <= 0f) return 0f;
			return _ticks * _tickSeconds;
		}
	}
}
