/*
 * Reads soul level from the perk dictionary and raises it only upward, clamped to the perk's
 * effective max, then runs PerkState.CheckAll over the dictionary.
 */
using System;
using System.Collections.Generic;

namespace chronicle
{
	//Soul level, held as the level of perk 20.
	public static class SoulLevel
	{
		public static int Of(Dictionary<int, PerkState> _perks)
		{
			return _perks != null && _perks.TryGetValue(20, out PerkState _state) ? _state.level : 0;
		}
		public static bool Raise(Dictionary<int, PerkState> _perks, int _level, bool _triggerEvents = true)
		{
			if(_perks is null || !_perks.TryGetValue(20, out PerkState _state)) return false;
			// Asking for 12 with a max of 10 targets 10; a perk already at 10 makes the call
			// return false.
			int _target = Math.Min(_level, _state.effectiveMaxLevel);
			if(_target <= _state.level) return false;
			_state.SetLevel(_target, _perks, _triggerEvents);
			PerkState.CheckAll(_perks);
			return true;
		}
	}
}
