using System;
using System.Collections.Generic;

namespace chronicle
{
	/// <summary>
	/// Turns successive level and XP readings per perk into XP gained since the last reading.
	/// </summary>
	public sealed class ClientXpGainTracker
	{
		// Level and XP are tracked together, so the pair is what has to be remembered
		// between two readings.
		private readonly Dictionary<int, (int level, float currentXP)> baseline = new Dictionary<int, (int, float)>();

		public float Observe(int _perk, int _level, float _currentXP, Func<int, float> _xpToLeave)
		{
			if (!baseline.TryGetValue(_perk, out (int level, float currentXP) _from))
			{
				// The first reading only sets the baseline and reports no gain.
				baseline[_perk] = (_level, _currentXP);
				return 0f;
			}

			baseline[_perk] = (_level, _currentXP);

			float _gain = Gain(_from.level, _from.currentXP, _level, _currentXP, _xpToLeave);

			// A drop within a level gives a negative value, reported as zero.
			return _gain > 0f ? _gain : 0f;
		}

		// Every level a gain passes uses its own cost to get out. That is the
		// level it left, not the level it reached.
		public static float Gain(int _fromLevel, float _fromXP, int _toLevel, float _toXP, Func<int, float> _xpToLeave)
		{
			if (_toLevel < _fromLevel)
				return 0f;

			float _cost = 0f;

			// From level 2 with 30 XP to level 4 with 10, costs of 100 and 150 give 10 + 250 - 30
			// = 230.
			for (int _level = _fromLevel; _level < _toLevel; _level++)
				_cost += _xpToLeave != null ? _xpToLeave(_level) : 0f;

			return _toXP + _cost - _fromXP;
		}

		public void Reset()
		{
			baseline.Clear();
		}
	}
}
