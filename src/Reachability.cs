using System;
using System.Collections.Generic;

namespace chronicle
{
	//The most each perk and skill can reach starting from an empty set of perks.
	//A perk's level can open another perk, so every perk is raised as far as its conditions allow, then
	//the whole pass runs again until nothing new unlocks. Skills are checked against the result.
	public class Reachability
	{
		public Act act { get; private set; }
		readonly Dictionary<int, PerkState> maxPerks; //where every perk reaches, raised without firing unlock events
		readonly Dictionary<int, int> maxLevels = new Dictionary<int, int>();
		readonly HashSet<int> reachableSkills = new HashSet<int>();

		//_perkLevelCap limits every perk, 0 is no limit. _perkCaps are the per-perk ceilings, where 0 or a missing entry is no limit.
		public static Reachability Compute(List<PerkDefinition> _perks, List<SkillDefinition> _skills, Act _act, int _perkLevelCap, IReadOnlyDictionary<int, int> _perkCaps = null)
		{
			return new Reachability(_perks, _skills, _act, _perkLevelCap, _perkCaps);
		}

		Reachability(List<PerkDefinition> _perks, List<SkillDefinition> _skills, Act _act, int _perkLevelCap, IReadOnlyDictionary<int, int> _perkCaps)
		{
			act = _act;
			maxPerks = PerkState.MakePerkStateDictionary(_perks);
			ConditionContext _ctx = new ConditionContext(maxPerks, _act);
			// The outer pass repeats because raising a later perk can satisfy an earlier perk's
			// conditions, which were checked before it rose.
			bool _changed = true;
			while(_changed)
			{
				_changed = false;
				foreach(PerkDefinition _def in _perks)
				{
					PerkState _state = maxPerks[_def.id];
					int _softcap = CapOf(_perkCaps, _def.id);
					// A level is raised only while below the definition's max, the global cap and
					// the per-perk cap, and while the next level's conditions can be met.
					while(_state.level < _def.maxLevel && (_perkLevelCap <= 0 || _state.level < _perkLevelCap) && (_softcap <= 0 || _state.level < _softcap) && UnlockCondition.AllReachable(_def.levelInfos[_state.level].conditions, _ctx))
					{
						// Passing false raises the level without firing unlock events, so this dry
						// run leaves listeners untouched.
						_state.SetLevel(_state.level + 1, maxPerks, false);
						_changed = true;
					}
				}
			}

			// The levels are copied out once the loop settles, so MaxLevel answers from a fixed
			// snapshot.
			foreach(PerkDefinition _def in _perks)
			{
				maxLevels[_def.id] = maxPerks[_def.id].level;
			}

			// Skills are checked only after every perk has settled, so they see the highest
			// levels.
			foreach(SkillDefinition _def in _skills)
			{
				if(UnlockCondition.AllReachable(_def.unlockRequirements, _ctx))
				{
					reachableSkills.Add(_def.id);
				}
			}
		}

		static int CapOf(IReadOnlyDictionary<int, int> _caps, int _perkID)
		{
			// A null dictionary or a missing entry yields 0, which the loop reads as no cap.
			return _caps != null && _caps.TryGetValue(_perkID, out int _cap) ? _cap : 0;
		}

		// The highest level a perk can reach.
		public int MaxLevel(int _perkID)
		{
			return maxLevels.TryGetValue(_perkID, out int _level) ? _level : 0;
		}

		// Whether a skill can ever be reached, ignoring its slots.
		public bool IsSkillReachable(int _skillID)
		{
			return reachableSkills.Contains(_skillID);
		}

		//Whether a set of conditions can ever be met against the highest reachable perk levels.
		public bool IsReachable(List<UnlockCondition> _conditions)
		{
			// This uses the settled reachable levels, not the player's current ones.
			ConditionContext _ctx = new ConditionContext(maxPerks, act);
			return UnlockCondition.AllReachable(_conditions, _ctx);
		}
	}
}
