using System.Collections.Generic;

namespace chronicle
{
	//What race gating does: a perk whose race is neither the one played nor awakened is switched off for
	//that match, and all race perks are off under the excluded rulesets.
		public static class RaceGating
		{
			//Whether a race is awakened: its home race is at level 10 or above.
			public static bool IsAwakened(CustomizableRace _race, IReadOnlyDictionary<int, int> _levels)
			{
				// The home level is looked up by the race's root, and an absent entry counts as
				// not awakened.
				return _levels != null && _levels.TryGetValue(RaceRules.RootOf(_race), out int _home) && _home >= 10;
			}
		
			public static bool IsActive(PerkDefinition _perk, CustomizableRace _playing, IReadOnlyDictionary<int, int> _levels, bool _isExcludedRuleset)
			{
				// A perk with no home race is always active, even under excluded rulesets.
				if(_perk is null || _perk.homeRace is null) return true;
				if(_isExcludedRuleset) return false;
				CustomizableRace _race = _perk.homeRace.Value;
				return _race == _playing || IsAwakened(_race, _levels);
			}
		
			/// <summary>
			/// A null ruleset does not count as excluded.
			/// </summary>
			public static bool IsExcludedRuleset(MatchRulesetType? _ruleset) => _ruleset == MatchRulesetType.Fun || _ruleset == MatchRulesetType.Swift;
		
			public static Dictionary<int, int> LevelSnapshot(Dictionary<int, PerkState> _perks)
			{
				Dictionary<int, int> _snapshot = new Dictionary<int, int>();
				if(_perks is null) return _snapshot;
				foreach(KeyValuePair<int, PerkState> _pair in _perks) _snapshot[_pair.Key] = _pair.Value.level;
				return _snapshot;
			}
		
			public static Dictionary<int, PerkSave> Enforce(Dictionary<int, PerkState> _perks, CustomizableRace _playing, IReadOnlyDictionary<int, int> _raceLevels, bool _isExcludedRuleset)
			{
				Dictionary<int, PerkSave> _suppressed = new Dictionary<int, PerkSave>();
				if(_perks is null) return _suppressed;
				foreach(PerkDefinition _def in PerkDefinition.gamePerkDefinitions)
				{
					// Only race perks that are inactive in this match are considered.
					if(_def.homeRace is null || IsActive(_def, _playing, _raceLevels, _isExcludedRuleset)) continue;
					// Perks the player does not hold, or holds at level 0, are left out of the
					// returned saves.
					if(!_perks.TryGetValue(_def.id, out PerkState _state) || _state.level == 0) continue;
					// The level and XP are saved before zeroing, so the caller can restore them
					// later.
					_suppressed[_def.id] = new PerkSave(_state.level, _state.currentXP);
					// The perk is zeroed without firing events, so switching it off does not count
					// as a level change.
					_state.SetLevel(0, _perks, false);
				}
				return _suppressed;
			}
		}
}
