using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	//What the research dialog shows for one unlock as it stands: taken, one step away, hidden, or not in
	//reach at all.
	public static class Visibility
	{
		//Taken at level 1 or above; unreachable where the reachability says it never gets a level; hidden
		//where none of its parents is taken.
		public static NodeState OfPerk(PerkDefinition _perk, Dictionary<int, PerkState> _perks, Reachability _r)
		{
			// A perk missing from the dictionary counts as not taken.
			bool _taken = _perks.TryGetValue(_perk.id, out PerkState _state) && _state.level >= 1;
			if(_taken) return NodeState.Unlocked;
			// MaxLevel gives 0 for an unknown perk, so such a perk is reported unreachable.
			if(_r != null && _r.MaxLevel(_perk.id) == 0) return NodeState.Unreachable;
			return !AnyUnlocked(_perk.parents, _perks) ? NodeState.Hidden : NodeState.Next;
		}

		//One level of a perk: taken, the next one, or further away.
		public static NodeState OfPerkLevel(PerkDefinition _perk, int _level, Dictionary<int, PerkState> _perks, Reachability _r)
		{
			bool _found = _perks.TryGetValue(_perk.id, out PerkState _state);
			int _held = _found ? _state.level : 0;
			if(_level <= _held) return NodeState.Unlocked;
			if(_r != null && _level > _r.MaxLevel(_perk.id)) return NodeState.Unreachable;
			// Only the very next level can be Next; any level further on is hidden.
			if(_level != _held + 1) return NodeState.Hidden;
			// Level 1 of a perk not yet held depends on whether its parents are taken.
			return _held != 0 ? NodeState.Next : OfPerk(_perk, _perks, _r);
		}
		public static NodeState OfSkill(SkillDefinition _skill, Dictionary<int, PerkState> _perks, Reachability _r)
		{
			if(_skill.CheckUnlocked(_perks)) return NodeState.Unlocked;
			if(_r != null && !_r.IsSkillReachable(_skill.id)) return NodeState.Unreachable;
			//The parents are the perks named by the skill's unlock requirements.
			return AnyUnlocked(PerkGraph.ParentsOf(_skill.unlockRequirements), _perks) ? NodeState.Next : NodeState.Hidden;
		}

		//A slot follows its skill unless it is unlocked or cannot be reached itself.
		public static NodeState OfSlot(SkillDefinition _skill, SkillParameter _slot, Dictionary<int, PerkState> _perks, Reachability _r)
		{
			if(_slot.IsUnlocked(_perks)) return NodeState.Unlocked;
			if(_r != null && !_r.IsReachable(_slot.unlockConditions)) return NodeState.Unreachable;
			NodeState _skillState = OfSkill(_skill, _perks, _r);
			// A slot that can be reached is hidden while its skill is hidden, and Next otherwise.
			return _skillState == NodeState.Unreachable ? NodeState.Unreachable : _skillState != NodeState.Hidden ? NodeState.Next : NodeState.Hidden;
		}

		public static bool ShowsInForge(SkillParameter _slot, Dictionary<int, PerkState> _perks)
		{
			return _slot != null && _perks != null && _slot.IsUnlocked(_perks);
		}

		//Unlocked is always drawn; next and hidden only when the tree shows more than the default; unreachable never.
		public static bool IsShown(NodeState _state, TreeVisibility _tree)
		{
			if(_state == NodeState.Unlocked) return true;
			// The default TreeVisibility shows only what is unlocked.
			if(_state == NodeState.Next || _state == NodeState.Hidden) return _tree != default(TreeVisibility);
			return false;
		}

		//Whether a hidden card is drawn as the next step.
		public static bool Reveals(TreeVisibility _tree) => _tree == TreeVisibility.All;

		//The unlocks this player holds, one per skill and one per slot that has conditions.
		public static HashSet<UnlockKey> UnlockedSet(IEnumerable<SkillDefinition> _skills, Dictionary<int, PerkState> _perks)
		{
			HashSet<UnlockKey> _set = new HashSet<UnlockKey>();
			foreach(SkillDefinition _skill in _skills)
			{
				// Skills and slots with no conditions are skipped, so unlocks that were always
				// open are never announced.
				if(_skill.unlockRequirements.Count > 0 && _skill.CheckUnlocked(_perks)) _set.Add(new UnlockKey(_skill.id, 0));
				foreach(SkillParameter _slot in _skill.slotParameters)
				{
					if(_slot.unlockConditions.Count > 0 && _slot.IsUnlocked(_perks)) _set.Add(new UnlockKey(_skill.id, _slot.slot));
				}
			}
			return _set;
		}

		//The keys in the new set and not the old one, sorted by skill and slot.
		public static List<UnlockKey> NewlyUnlocked(HashSet<UnlockKey> _before, HashSet<UnlockKey> _now)
		{
			List<UnlockKey> _new = new List<UnlockKey>();
			foreach(UnlockKey _key in _now)
			{
				if(!_before.Contains(_key)) _new.Add(_key);
			}
			// Subtracting ids can overflow for extreme values; normal ids keep it exact.
			_new.Sort((_a, _b) => _a.skill != _b.skill ? _a.skill - _b.skill : _a.slot - _b.slot);
			return _new;
		}

		//No parents means nothing holds it back.
		static bool AnyUnlocked(List<int> _parents, Dictionary<int, PerkState> _perks)
		{
			// A node with no parents is treated as having an unlocked parent, so it is never
			// hidden.
			if(_parents.Count == 0) return true;
			foreach(int _id in _parents)
			{
				if(_perks.TryGetValue(_id, out PerkState _state) && _state.level >= 1) return true;
			}
			return false;
		}
	}
}
