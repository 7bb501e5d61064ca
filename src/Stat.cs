using System;
using System.Collections.Generic;
using System.Linq;

namespace chronicle
{
	public abstract class Stat : IStat
	{
		public enum StatType
		{
			Scalar,
			Resource,
		}

		// the perks of the unit the stat belongs to, which the definition's formula reads
		protected System.Collections.Generic.Dictionary<int, PerkState> unitPerks;

		// the two things that define every stat in the code. the rest follows from them
		public Stat.StatType type { get; private set; }
		public int statID { get; private set; }
		public StatDefinition definition { get; private set; }

		// raised whenever a perk the stat stands on levels up
		public event System.Action onLevelUp;

		/// <summary>
		/// the definition is looked up by id, so the id must be in gameStatDefintions
		/// </summary>
		protected Stat(int _statID, Stat.StatType _type, Dictionary<int, PerkState> _unitPerks)
		{
			statID = _statID;
			type = _type;
			unitPerks = _unitPerks;
			definition = StatDefinition.gameStatDefintions[statID];
		}

		// whether the definition's formula has been worked out since the perks last changed
		public bool CheckNeedsUpdate(uint _revision = uint.MaxValue)
		{
			return definition.CheckNeedsUpdate(unitPerks, _revision);
		}

		public virtual void Recalculate(uint _revision = uint.MaxValue) { }

		// the same, handed out rather than filed anywhere
		public void Recalculate(out float _value, uint _revision = uint.MaxValue)
		{
			definition.Recalculate(unitPerks, out _value, _revision);
		}

		// every perk a stat stands on, pointed back at this one. the same call with false undoes that
		public void SubscribeToPerkDict(Dictionary<int, PerkState> _perksDict, bool _subscribe)
		{
			List<PerkState> perks = new List<PerkState>();
			// every dependency must be in the dictionary, or the lookup throws before any handler
			// is touched
			definition.perkDependencies.ForEach(d => perks.Add(_perksDict[d]));

			if (_subscribe)
			{
				// subscribing twice adds the handler twice, so each true call needs its own false
				// call
				perks.ForEach(p => p.onLevelUp += Handle_LevelUp);
				return;
			}

			perks.ForEach(p => p.onLevelUp -= Handle_LevelUp);
		}

		public System.Collections.Generic.KeyValuePair<string, string> GenerateTooltip(System.Collections.Generic.Dictionary<int, PerkState> _perksDict)
		{
			return definition.GenerateTooltip(_perksDict);
		}

		void Handle_LevelUp() { onLevelUp?.Invoke(); }

		public override string ToString()
		{
			return string.Format("[{0}]", definition);
		}

		// changes a value by an amount, clamped to the range, and returns the change actually made
		public static float ChangeValue(ref float _value, float _change, float _min, float _max)
		{
			// the old value, so the change returned is the one the clamp allowed
			float change = _value;

			// this works irrespective of the order of min and max
			_value = _min < _max ? ClampToRange(_value + _change, _min, _max) : ClampToRange(_value + _change, _max, _min);

			// 90 changed by +20 with a max of 100 ends at 100 and returns 10
			return _value - change;
		}

		public static float ClampToRange(float _value, float _min, float _max)
		{
			return UnityEngine.Mathf.Clamp(_value, _min, _max);
		}

		// every stat given, keyed by the id it keeps
		public static System.Collections.Generic.Dictionary<int, Stat> MakeStatDictionary(List<Stat> _stats)
		{
			var dict = new System.Collections.Generic.Dictionary<int, Stat>();
			// Add throws on a second stat with the same id
			_stats.ForEach(s => dict.Add(s.statID, s));
			return dict;
		}
	}

	/// <summary>The stat ids a unit reads by name, as GameMode_withChronicle.StatID numbers them.</summary>
	public static class UnitStats
	{
		public const int health = (int)GameMode_withChronicle.StatID.Health;
		public const int healthRegen = (int)GameMode_withChronicle.StatID.HealthReg;
		public const int mana = (int)GameMode_withChronicle.StatID.Mana;
		public const int manaRegen = (int)GameMode_withChronicle.StatID.ManaReg;
		public const int stamina = (int)GameMode_withChronicle.StatID.Stamina;
		public const int staminaRegen = (int)GameMode_withChronicle.StatID.StaminaReg;
		public const int moveSpeed = (int)GameMode_withChronicle.StatID.Walk_Speed;
		public const int runSpeed = (int)GameMode_withChronicle.StatID.Run_Speed;
		public const int runStaminaCost = (int)GameMode_withChronicle.StatID.Run_Consumption;
		public const int jumpHeight = (int)GameMode_withChronicle.StatID.Jump_Height;
		public const int jumpStaminaCost = (int)GameMode_withChronicle.StatID.Jump_Consumption;
	}
}
