using System;
using System.Collections.Generic;

namespace chronicle
{
	//A skill (slot 0) or one of its slots.
	public readonly struct UnlockKey : IEquatable<UnlockKey>
	{
		public readonly int skill;
		public readonly int slot;
		public UnlockKey(int _skill, int _slot) { skill = _skill; slot = _slot; }
		public bool Equals(UnlockKey _other) => skill == _other.skill && slot == _other.slot;
		public override bool Equals(object _obj) => _obj is UnlockKey _key && Equals(_key);
		/// <summary>
		/// Slot 0 stands for the skill itself, so a skill key never equals any key for one of its
		/// slots.
		/// </summary>
		public override int GetHashCode() => skill * 31 + slot;
		public override string ToString() => skill + ":" + slot;
	}

	//Watches every perk's level-ups and reports which skills and slots have unlocked since the last flush.
	public class UnlockNotifier : IDisposable
	{
		readonly Dictionary<int, PerkState> perks;
		readonly List<(PerkState perk, Action call)> subscriptions = new List<(PerkState, Action)>();
		HashSet<UnlockKey> last;
		bool dirty;

		public UnlockNotifier(Dictionary<int, PerkState> _perks)
		{
			perks = _perks;
			// The baseline is taken at construction, so whatever is unlocked already is never
			// reported.
			last = Visibility.UnlockedSet(SkillDefinition.gameSkillDefintions.Values, perks);
			foreach(PerkState _perk in perks.Values)
			{
				// The loop variable is copied before the lambda captures it, so each handler
				// records its own perk.
				PerkState _captured = _perk;
				Action _call = () => { dirty = true; levelled.Add(_captured); };
				_perk.onLevelUp += _call;
				subscriptions.Add((_perk, _call));
			}
		}
		
		// Re-settle and say what unlocked since the last time, sorted by skill and slot.
		public List<UnlockKey> Flush()
		{
			// Without a level-up since the last flush, nothing is recomputed and an empty list
			// comes back.
			if(!dirty) return new List<UnlockKey>();
			dirty = false;
			// The perks levelled in this round are kept for CauseOf, then cleared so the next
			// round starts empty.
			flushed = new HashSet<PerkState>(levelled);
			levelled.Clear();
			HashSet<UnlockKey> _now = Visibility.UnlockedSet(SkillDefinition.gameSkillDefintions.Values, perks);
			List<UnlockKey> _new = Visibility.NewlyUnlocked(last, _now);
			last = _now;
			return _new;
		}
		readonly HashSet<PerkState> levelled = new HashSet<PerkState>();
		HashSet<PerkState> flushed = new HashSet<PerkState>();
		//The perk that opened this unlock: one its conditions name that levelled before the last flush,
		//otherwise the first perk they name.
		public PerkState CauseOf(UnlockKey _key)
		{
			if(!SkillDefinition.gameSkillDefintions.TryGetValue(_key.skill, out SkillDefinition _d)) return null;
			// A slot with no matching parameter gives null, which the next line turns into a null
			// cause.
			List<UnlockCondition> _conditions = _key.slot == 0 ? _d.unlockRequirements : _d.slotParameters.Find(_p => _p.slot == _key.slot)?.unlockConditions;
			if(_conditions is null || _conditions.Count == 0) return null;
			PerkState _best = null;
			foreach(UnlockCondition _c in _conditions)
			{
				if(_c is Condition_PerkLevel _p && perks.TryGetValue(_p.perkID, out PerkState _state) && _state != null)
				{
					if(flushed.Contains(_state)) return _state; //levelled since the last report: the one that tipped it
					// Failing a recent level-up, the first perk named is the fallback cause.
					_best ??= _state;
				}
			}
			return _best;
		}

		public void Dispose()
		{
			// Every handler added in the constructor is removed, so the perks stop holding this
			// notifier.
			foreach((PerkState _perk, Action _call) in subscriptions)
			{
				_perk.onLevelUp -= _call;
			}
			subscriptions.Clear();
		}
	}
}
