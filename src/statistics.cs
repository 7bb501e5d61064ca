/*
 * Stats and status effects for units, driven by perk values. Resource and scalar stat classes hold
 * a number, either in their own property or behind getter/setter delegates, and refresh it from
 * the unit's perk dictionary through the base Stat's Recalculate. StatDefinition subclasses say
 * how a stat's value is built from perks: a base term, flat and cross bonuses, and a multiplier.
 * They also build the two-column tooltip that explains that value. The status classes give each
 * StatusID its per-tick damage, stat skew, damage absorb or action gate, and StatusCatalog maps
 * byte ids to one shared instance of each, built on first use.
 */
using System;
using System.Collections.Generic;
using EvraRex;
using UnityEngine;
using UnityEngine.UI;



namespace chronicle
{
	/// <summary>
	/// 
	/// Unit - Statistic of Type: Resource
	/// 
	/// Resource = Float Value within [min, max]
	/// 
	/// Resource is managed by external storage/managing entity. 
	/// 
	/// </summary>

	public class StatResourceExternal : Stat, IStatResource
	{
		// Imports

		private readonly Func <float> getter_current;
		private readonly Action <float> setter_current;
		private readonly Func <float> getter_max;
        private readonly Action<float> setter_max;

		// Properties

		public float current
		{
			// Reads go through the supplied delegate on every access, so the value always reflects
			// the external owner's storage and nothing is cached here.
			get { return getter_current.Invoke(); }
			protected set { setter_current.Invoke(value); }
		}

        /// <summary>
        /// Only the lower bound is held locally; the upper bound lives in the external storage
        /// alongside the current value.
        /// </summary>
        public float min { get; protected set; }
		public float max 
		{
			get { return getter_max.Invoke(); }
			protected set { setter_max.Invoke(value); }
		}

		// Methods

		public StatResourceExternal(
			int _statID,
			float _min,
			Func <float> _getterCurrent,
			Action <float> _setterCurrent,
			Func <float> _getterMax,
			Action <float> _setterMax,
			Dictionary <int, PerkState> _unitPerks)
			: base(_statID, Stat.StatType.Resource, _unitPerks)
		{
			// The delegates must be assigned before Recalculate runs, because a non-empty perk set
			// makes Recalculate write max through setter_max.
			min = _min;
			getter_current = _getterCurrent;
			setter_current = _setterCurrent;

			getter_max = _getterMax;
			setter_max = _setterMax;

			// With a null or empty perk dictionary this returns at once, leaving max as the
			// external storage already has it.
			Recalculate();
		}

		/// <summary>
		/// Out-of-range input is rejected, not clamped: with min 0 and max 100, SetValue(120)
		/// writes nothing and returns the unchanged current value.
		/// </summary>
		public float SetValue(float _value)
		{
			if (_value < min || _value > max)
                return current;

			current = _value;
			return current;
		}

		/// <summary>
		/// A property cannot be passed by ref, so the value is copied into a local, adjusted by the
		/// shared Stat.ChangeValue against [min, max], and written back through the setter; the
		/// return value is whatever Stat.ChangeValue reports.
		/// </summary>
		public float ChangeValue(float _change)
		{
			var _cur = current;
			float _result = Stat.ChangeValue(ref _cur, _change, min, max);
			// The write-back happens on every call, even when the change left the local value as
			// it was.
			current = _cur;

			return _result;
		}

		/// <summary>
		/// Perks only drive the maximum of an external resource; the current value is left to its
		/// owner.
		/// </summary>
		public override void Recalculate(uint _revision = uint.MaxValue)
		{
			// Stats built without perks keep whatever value they were given, so recalculation is
			// skipped for them.
			if (unitPerks == null || unitPerks.Count == 0)
				return;

			Recalculate(out float _v, _revision);
			max = _v;
		}

		public override string ToString()
			=> $"{base.ToString()} = {current} @ [{min} - {max}]";
	}


	/// <summary>
	/// A resource with fixed bounds and no perk dependencies; the base gets a null perk dictionary,
	/// so recalculation never changes it.
	/// </summary>
	public class StatResourceFixed : StatResource, IStatResource
	{
		public StatResourceFixed(
			int _statID,
			float _min,
			float _max,
			float? _current)
			: base(_statID, _min, _current, null)
		{
			// max is set before current so that a null starting value can default to a full
			// resource.
			max = _max;
			// Example: with min 0, max 50 and no current given, the resource starts at 50.
			current = _current ?? max;
		}

		public override string ToString()
			=> $"{base.ToString()} = {current} @ [{min} - {max}]";
	}


    /// <summary>
    /// 
    /// Unit - Statistic of Type: Scalar
    /// 
    /// Scalar = Float Value in (-inf, inf)
    /// 
    /// Scalars need to be implemented in constructor as children classes:
    /// * StatScalarFixed		as Scalar but is initialized within constructor with a fixed value
    /// * StatScalarExternal	as Scalar but is initialized within constructor with an external state rF
    /// 
    /// </summary>

    public class StatScalar : Stat, IStatScaler
	{
        // Implementations

		public float value { get; protected set; }

		// Methods

		public StatScalar(
            int _statID,
            Dictionary <int, PerkState> _unitPerks)
            : base(_statID, Stat.StatType.Scalar, _unitPerks)
		{ 
            // With a null or empty perk dictionary this returns without writing, so value keeps
            // its default until a subclass assigns it.
            Recalculate();
		}

		public override void Recalculate(uint _revision = uint.MaxValue)
		{
			if (unitPerks == null || unitPerks.Count == 0)
				return;

			Recalculate(out float _v, _revision);
			value = _v;
		}

		public override string ToString()
			=> $"{base.ToString()} = {value}";
	}

	/// <summary>
	/// 
	/// Unit - Statistic of Type: Scalar with External getter/setter
	/// 
	/// </summary>
	public class StatScalarExternal : Stat, IStatScaler
	{
		// Imports

		private readonly Func <float> getter;
		/// <summary>
		/// Paired with the getter, this routes every value write to external storage, so the scalar
		/// holds no number of its own.
		/// </summary>
		private readonly Action <float> setter;

		// Properties

		public float value
		{
			get { return getter.Invoke(); }
			protected set { setter.Invoke(value); }
		}

		// Methods

		public StatScalarExternal(
			int _statID,
			Func <float> _getter,
			Action <float> _setter,
			Dictionary<int, PerkState> _unitPerks)
			: base(_statID, Stat.StatType.Scalar, _unitPerks)
		{
			getter = _getter;
			setter = _setter;
			// Runs only after both delegates are stored, since a non-empty perk set makes
			// Recalculate write through the setter.
			Recalculate();
		}

		public override void Recalculate(uint _revision = uint.MaxValue)
		{
			if (unitPerks == null || unitPerks.Count == 0)
				return;

			Recalculate(out float _v, _revision);
			value = _v;
		}

		public override string ToString()
			=> $"{base.ToString()} = {value}";
	}

	/// <summary>
	/// 
	/// Scalar = float
	/// Fixed = its Scalar but constant value assigned in constructor
	/// 
	/// </summary>

	public class StatScalarFixed : StatScalar
	{
		/// <summary>
		/// Passing null perks makes the base constructor's Recalculate return early, so the value
		/// assigned below is the one that stays.
		/// </summary>
		public StatScalarFixed(int _statID, float _value)
			: base(_statID, null)
		{
			value = _value;
		}

		public override string ToString()
			=> $"{base.ToString()} = {value}";
	}


	/// <summary>
	/// 
	/// Unnamed resource manager
	/// Contains definition and usecase logic of basic stats
	/// 
	/// </summary>

	public abstract class StatDefinition
	{
		// Static

		public static Dictionary <int, StatDefinition> gameStatDefintions { get; private set; }
            = new ();

		/// <summary>
		/// Replaces the whole registry: it is cleared first, then every definition is added under
		/// its id. A duplicate id makes Dictionary.Add throw, which stops the loop with only the
		/// earlier entries registered.
		/// </summary>
		public static void SetGameStats(List <StatDefinition> _statDefinitions)
		{
			gameStatDefintions.Clear();
			_statDefinitions.ForEach(d => gameStatDefintions.Add(d.id, d));
		}

		// Properties

		public StatDefinitionType type { get; protected set; }

		public int id { get; private set; }
		public string name { get; private set; }
		public string description { get; private set; }
		public string valueString { get; private set; }
        public Texture2D icon { get; private set; }

        public Category category { get; protected set; }

		// 

		public virtual List <int> perkDependencies
		{
			// Builds a new list on each read, so callers may change the result freely; every perk
			// referenced by any bonus table appears once.
			get
			{
				var _ret = new List <int> ();

				// Local helper that appends an id only if absent, keeping first-seen order: flat,
				// multiplier, special, both ids of each cross pair, then multiplier-above.
				void awd (int _id)
				{
					if (!_ret.Contains(_id))
						_ret.Add(_id);
				}

				foreach (var (id, _) in perks_flat)
					awd(id);
				foreach (var (id, _) in perks_multiplier)
					awd(id);
				foreach (var (id, _) in perks_special)
					awd(id);
				foreach (var (a, b, _) in perks_cross)
				{
					awd(a);
					awd(b);
				}
				foreach (var (id, _, _) in perks_multiplier_above)
					awd(id);

				return _ret;
			}
		}

		/// <summary>
		/// Perk id to weight; each contributes perk value × weight as an additive bonus before the
		/// multiplier.
		/// </summary>
		public Dictionary <int, float> perks_flat { get; set; } = new ();
		public Dictionary <int, float> perks_multiplier { get; set; } = new ();
		public Dictionary <int, float> perks_special { get; set; } = new ();
		/// <summary>
		/// Each entry (a, b, weight) contributes perk a's value × perk b's value × weight to the
		/// additive part.
		/// </summary>
		public List <(int, int, float)> perks_cross { get; set; } = new ();

		// multiplier increases with the amount above [threshold]: +[k] per  (value - threshold)
		public List <(int, float, float)> perks_multiplier_above { get; set; } = new ();


		// Methods

		protected StatDefinition(
			StatDefinitionType _type,
			int _id,
			Category _category,
			string _name,
			string _description,
            Texture2D _icon,
            string _valueString = null)
		{
			type = _type;
			id = _id;
			category = _category;
			name = _name;
			description = _description;
			valueString = _valueString;
            icon = _icon;
		}

		/// <summary>
		/// Reports whether any perk this stat depends on changed after the given revision. Every
		/// dependency id must be a key in the perk dictionary, or the lookup throws. With the
		/// default uint.MaxValue no revision can be greater, so the result is false.
		/// </summary>
		public bool CheckNeedsUpdate(Dictionary <int, PerkState> _unitPerks, uint _revision = uint.MaxValue)
		{
            List <PerkState> _perks = new();

            perkDependencies.ForEach(d => _perks.Add(_unitPerks[d]));
			foreach (var _p in _perks)
			{
                // Example: called with revision 5, a dependency at revision 7 returns true at
                // once; if all are at 5 or below, the loop finishes and returns false.
                if (_p.revision > _revision)
					return true;
			}

			return false;
		}


		/// <summary>
		/// Computes (base + flat + cross) × (1 + multiplier). Example: base 10, one flat perk at
		/// value 5 with weight 1, no cross, multiplier 0.2 gives (10 + 5) × 1.2 = 18.
		/// CalculateValue reaches the same number by another route, so a change to the formula
		/// belongs in both.
		/// </summary>
		public virtual void Recalculate(Dictionary <int, PerkState> _unitPerks, out float _value, uint _revision = uint.MaxValue)
		{
			// Perk-defines-value

			float _vBase = CalculateBase(_unitPerks);

			// Flat

			float _flat = 0;

			foreach (var (_id, _weight) in perks_flat)
				_flat += _unitPerks[_id].currentValue * _weight;

			// Multiplier
			
			float _mul = 0;

			// Plain multipliers and the above-threshold terms add into one sum, so two +10%
			// entries give +20%, not 1.1 × 1.1.
			foreach (var (_id, _weight) in perks_multiplier)
				_mul += _unitPerks[_id].currentValue * _weight;

			// _above: multiplier increases with the amount above [threshold]: +[k] per  (value - threshold)
            foreach (var (_id, _k, _th) in perks_multiplier_above)
                _mul += AboveTerm(_unitPerks[_id].currentValue, _k, _th);
			

			// Final

			float _v = (_vBase + _flat + CalculateCross(_unitPerks)) * (1 + _mul);

			// Done

			_value = _v;
		}


		public float CalculateFlat(Dictionary <int, PerkState> _perksDict)
		{
			float _v = 0;

			foreach (var (_id, _weight) in perks_flat)
				_v += _perksDict[_id].currentValue * _weight;

			return _v;
		}


		/// <summary>
		/// Returns the multiplier as a fraction added to 1 by the callers; 0.25 means +25%.
		/// </summary>
		public float CalculateMultiplier(Dictionary <int, PerkState> _perksDict)
		{
			float _v = 0;

			foreach (var (_id, _weight) in perks_multiplier)
				_v += _perksDict[_id].currentValue * _weight;

            foreach (var (_id, _k, _th) in perks_multiplier_above)
                _v += AboveTerm(_perksDict[_id].currentValue, _k, _th);

			return _v;
		}

        /// <summary>Piecewise-linear bonus that only counts the amount above a threshold.</summary>
        public static float AboveTerm(float _value, float _k, float _threshold)
			=> Mathf.Max(0, _value - _threshold) * _k;


		/// <summary>
		/// Example: perks at values 3 and 4 with weight 0.5 add 3 × 4 × 0.5 = 6.
		/// </summary>
		public float CalculateCross(Dictionary <int, PerkState> _perksDict)
		{
			float _v = 0;

			foreach (var (_a, _b, _weight) in perks_cross)
				_v += _perksDict[_a].currentValue * _perksDict[_b].currentValue * _weight;

			return _v;
		}


		/// <summary>
		/// Returns sum + sum × multiplier, which equals sum × (1 + multiplier): for the example
		/// above, 15 + 15 × 0.2 = 18, matching Recalculate.
		/// </summary>
		public virtual float CalculateValue(Dictionary <int, PerkState> _perksDict)
		{
			// Perk-defines-value

			float _vBase = CalculateBase(_perksDict);

			// Flat

			float _flat = CalculateFlat(_perksDict);
			float _cross = CalculateCross(_perksDict);

			// Multiplier

			float _mul = CalculateMultiplier(_perksDict);

			// Final

			float _v = (_vBase + _flat + _cross) * _mul;

			// Done

			return _vBase + _flat + _cross + _v;
		}

		/// <summary>
		/// Subclasses supply the term the bonuses build on: a constant, or a scaled perk value.
		/// </summary>
		public abstract float CalculateBase(Dictionary<int, PerkState> _perksDict);


		/// <summary>
		/// The number is formatted to two decimals and passed as the "value" parameter of the label
		/// named by valueString; when Translate returns null, the bare formatted number is used.
		/// </summary>
		public string TranslateValue(float _value)
		{
			string _valueString = EvraRex.Format.FloatToString(_value, 2);

			return LabelManager.Translate(valueString, new () { { "value", _valueString } }, null) ?? _valueString;
		}

		protected abstract KeyValuePair <string, string> GenerateTooltipBaseValue(Dictionary <int, PerkState> _perksDict, float _vBase, float _vTotal);

		/// <summary>
		/// Returns two strings meant to sit side by side: the key holds labels and the value holds
		/// numbers. Every newline added to one is matched in the other, so rows line up; changing
		/// one side without the other shifts every row after it.
		/// </summary>
		public virtual KeyValuePair <string, string> GenerateTooltip(Dictionary <int, PerkState> _perksDict)
		{
			var _vBase = CalculateBase(_perksDict);
			var _vFlat = CalculateFlat(_perksDict);
			var _vCross = CalculateCross(_perksDict);
			var _vMultiplier = CalculateMultiplier(_perksDict);
			var _v = CalculateValue(_perksDict);

			string _text = "";
			string _values = "";

			// The subclass supplies the header rows, which show the total and the base value.
			var (a, b) = GenerateTooltipBaseValue(_perksDict, _vBase, _v);

			_text = a;
			_values = b;

			// Flat

			if (_vFlat + _vCross != 0)
			{
				// The section header shows the combined flat and cross bonus, but the rows below
				// list only entries whose contribution is positive, so negative bonuses count in
				// the header sum without their own row.
				_text += $"\n\nBonus:";
				_values += $"\n\n{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_vFlat + _vCross, 2), ColorManager.Instance.tooltipInfo2)}";

				foreach (var (_id, _weight) in perks_flat)
				{
					float _val = _perksDict[_id].currentValue * _weight;

					if (_val > 0)
					{
						_text += $"\n{_perksDict[_id].definition}";
						_values += $"\n+ {ColorManager.ColorizeString(EvraRex.Format.FloatToString(_val, 2), ColorManager.Instance.tooltipInfo2)}";
					}
				}

				foreach (var (_a, _b, _weight) in perks_cross)
				{
					float _val = _perksDict[_a].currentValue * _perksDict[_b].currentValue * _weight;

					if (_val > 0)
					{
						// A cross row names both perks, b before a, followed by their combined
						// contribution.
						_text += $"\n{_perksDict[_b].definition} x {_perksDict[_a].definition}";
						_values += $"\n+ {ColorManager.ColorizeString(EvraRex.Format.FloatToString(_val, 2), ColorManager.Instance.tooltipInfo2)}";
					}
				}
			}

			// Multiplier

			if (_vMultiplier != 0)
			{
				// Multipliers are shown as percentages: a multiplier of 0.2 renders as +20 %. A
				// plus sign is added only for positive totals.
				_text += $"\n\nBonus %:";
				_values += $"\n\n{(_vMultiplier > 0 ? ColorManager.ColorizeString("+", ColorManager.Instance.tooltipInfo2) : "")}{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_vMultiplier * 100, 2), ColorManager.Instance.tooltipInfo2)} %";

				foreach (var (_id, _weight) in perks_multiplier)
				{
					float _val = _perksDict[_id].currentValue * _weight;

					if (_val > 0)
					{
						_text += $"\n{_perksDict[_id].definition}";
						_values += $"\n{(_val > 0 ? ColorManager.ColorizeString("+", ColorManager.Instance.tooltipInfo2) : "")}{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_val * 100, 2), ColorManager.Instance.tooltipInfo2)} %";
					}
				}

				// Above-threshold rows appear only when the perk's value exceeds the threshold,
				// because AboveTerm is zero otherwise.
				foreach (var (_id, _k, _th) in perks_multiplier_above)
				{
                    float _val = AboveTerm(_perksDict[_id].currentValue, _k, _th);

					if (_val > 0)
					{
						_text += $"\n{_perksDict[_id].definition}";
						_values += $"\n{(ColorManager.ColorizeString("+", ColorManager.Instance.tooltipInfo2))}{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_val * 100, 2), ColorManager.Instance.tooltipInfo2)} %";
					}
				}
			}

			// Done
			return new (_text, _values);
		}

		public override string ToString()
			=> LabelManager.Translate(name);
	}


	/// <summary>
	/// Definition whose base term is a constant fixed at construction.
	/// </summary>
	public class StatDefinition_Flat : StatDefinition
	{
		// Properties

		public float baseValue { get; private set; }

		// Methods

		public StatDefinition_Flat(int _id, Category _category, string _name, string _description, Texture2D _icon, float _baseValue, string _valueString = null)
			: base(StatDefinitionType.Flat, _id, _category, _name, _description, _icon, _valueString)
		{
			baseValue = _baseValue;
		}

		public override float CalculateBase(Dictionary<int, PerkState> _perksDict)
			=> baseValue;

		/// <summary>
		/// Header rows both carry the translated name: the first row shows the total value, the
		/// second the constant base.
		/// </summary>
		protected override KeyValuePair <string, string> GenerateTooltipBaseValue(Dictionary <int, PerkState> _perksDict, float _vBase, float _vTotal)
		{
			string _name = LabelManager.Translate(name);
			var (a, b) = ($"{_name}\n\n{_name}", $"{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_vTotal, 2), ColorManager.Instance.tooltipInfo2)}\n\n{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_vBase, 2), ColorManager.Instance.tooltipInfo2)}");

			return new (a, b);
		}
	}


	/// <summary>
	/// Definition whose base term is one perk's current value scaled by a multiplier.
	/// </summary>
	public class StatDefinition_Perk : StatDefinition
	{
		// Properties

		public int basePerkID { get; protected set; }
		public float basePerkMultiplier { get; protected set; }


		public override List <int> perkDependencies
		{
			get
			{
				// The base getter already returns a new list, so inserting into it changes nothing
				// shared.
				var _ret = base.perkDependencies;
                // The base perk goes first. It is not checked against the list, so it appears
                // twice if it also has a bonus entry; CheckNeedsUpdate then only reads it one
                // extra time.
                _ret.Insert(0, basePerkID);

				return _ret;
			}
		}

		// Methods

		public StatDefinition_Perk(int _id, Category _category, string _name, string _description, Texture2D _icon, int _basePerkID, float _basePerkMultiplier = 1, string _valueString = null)
			: base(StatDefinitionType.Perk, _id, _category, _name, _description, _icon, _valueString)
		{
			basePerkID = _basePerkID;
			basePerkMultiplier = _basePerkMultiplier;
		}

		/// <summary>
		/// Example: base perk at value 8 with multiplier 1.5 gives a base of 12; the dictionary
		/// must contain basePerkID or the lookup throws.
		/// </summary>
		public override float CalculateBase(Dictionary<int, PerkState> _perksDict)
			=> _perksDict[basePerkID].currentValue * basePerkMultiplier;

		protected override KeyValuePair <string, string> GenerateTooltipBaseValue(Dictionary <int, PerkState> _perksDict, float _vBase, float _vTotal)
		{
			// The second header row names the base perk, not the stat, with the base value beside
			// it.
			var (a, b) = ($"{LabelManager.Translate(name)}\n\n{_perksDict[basePerkID].definition.ToString()}", $"{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_vTotal, 2), ColorManager.Instance.tooltipInfo2)}\n\n{ColorManager.ColorizeString(EvraRex.Format.FloatToString(_vBase, 2), ColorManager.Instance.tooltipInfo2)}");

			return new (a, b);
		}
	}

    // --- Telekinesis status definitions (Burn, Chill, Hot Metal) ---

    /// <summary>Burn: damage-over-time. v0 is the per-pulse damage. Pulses fire on
    /// the pulse cadence counted from the start tick, never at application.</summary>
    public class Status_Burn : StatusDefinition
    {
        /// <summary>
        /// Status id 1, Independent stacking, drawn with the burn aura prefab.
        /// </summary>
        public Status_Burn() : base(1, "general.status.burn.name", "general.status.burn.description", StatusCategory.Debuff, StatusStackPolicy.Independent, "Prefabs/Auras/Aura_Burn") { }

        public override UnityEngine.Texture2D icon
			=> IconManager.Instance?.status?.debuffs?.burn;

        /// <summary>
        /// Damages only on the ticks DotPulseTicks picks: whole pulses on cadence ticks, and the
        /// partial remainder on the last tick of the duration.
        /// </summary>
        public override void Tick(UnitBase _unit, StatusNetworked _e, float _delta)
        {
            if (_e.v0 <= 0f)
				return;

            // The pulse length in ticks comes from the shared 3-second pulse and the tick delta;
            // DotPulseTicks returns how many ticks this hit covers, or 0.
            int _pulse = StatusMath.DotPulseTicks(_e, _unit.Runner.Tick, TelekinesisMath.SecondsToTicks(ThermalMath.DOT_PULSE_SECONDS, _delta));

            if (_pulse <= 0)
				return;

            // Damage is v0 × delta × ticks covered, so v0 acts as a per-second rate. Example: if a
            // pulse spans 180 ticks at delta 1/60 s, one pulse deals v0 × 3; ThermalMath sets v0
            // to the total ÷ 4 for the 240-tick burn.
            var _ledger = DamageLedgers.Tick(LedgerTag.Heat, _e.v0 * _delta * _pulse);
            _unit.ApplyDamage(DamageResult.Hit(_ledger, _e.source, true));
        }
    }

    /// <summary>Chill: slow. v0 is the speed share removed from movement speed.</summary>
    public class Status_Chill : StatusDefinition
    {
        public Status_Chill() : base(2, "general.status.chill.name", "general.status.chill.description", StatusCategory.Debuff, StatusStackPolicy.Independent, "Prefabs/Auras/Aura_Cold") { }

        public override UnityEngine.Texture2D icon
			=> IconManager.Instance?.status?.debuffs?.chill;

        /// <summary>
        /// Only run and walk speed are changed; every other stat passes through unchanged.
        /// </summary>
        public override float ModifyStat(StatusNetworked _e, int _statID, float _value)
        {
            // Example: speed 6 with share 0.5 becomes 3; with the 0 floor, a share above 1 yields
            // 0 instead of a negative speed.
            if (_statID != (int)GameMode_withChronicle.StatID.Run_Speed && _statID != (int)GameMode_withChronicle.StatID.Walk_Speed)
				return _value;

            // Composition and floor owned by StatusMath.ComposeSlow
            return StatusMath.ComposeSlow(_value, _e.v0, 0f);
        }
    }

    /// <summary>Hot Metal: burning metal — a Burn plus repeating Stun cadence.
    /// v0 = per-pulse DoT damage, v1 = cadence ticks, v2 = stun duration.</summary>
    public class Status_HotMetal : StatusDefinition
    {
        public Status_HotMetal() : base(3, "general.status.hotMetal.name", "general.status.hotMetal.description", StatusCategory.Debuff, StatusStackPolicy.Independent, "Prefabs/Auras/Aura_Burn") { }

        public override UnityEngine.Texture2D icon
			=> IconManager.Instance?.status?.debuffs?.hotMetal;

        /// <summary>
        /// Combines Burn-style damage with a repeating stun. Unlike Burn there is no early return
        /// on v0, so the stun cadence still runs when v0 is zero.
        /// </summary>
        public override void Tick(UnitBase _unit, StatusNetworked _e, float _delta)
        {
            int _pulse = StatusMath.DotPulseTicks(_e, _unit.Runner.Tick, TelekinesisMath.SecondsToTicks(ThermalMath.DOT_PULSE_SECONDS, _delta));

            // Damage follows the same per-second rule as Burn; for HotMetal, ThermalMath divides
            // the total by 5 for the 300-tick duration.
            if (_e.v0 > 0f && _pulse > 0)
            {
                var _ledger = DamageLedgers.Tick(LedgerTag.Heat, _e.v0 * _delta * _pulse);
                _unit.ApplyDamage(DamageResult.Hit(_ledger, _e.source, true));
            }

            // v1 is truncated to whole ticks; a cadence of 0 or less never fires, and the first
            // stun comes one full cadence after startTick.
            if (!StatusMath.IsCadenceTick(_unit.Runner.Tick, _e.startTick, (int)_e.v1))
				return;

            // Each cadence tick applies a fresh Stunned status lasting v2 ticks, truncated,
            // credited to the same source as this effect.
            _unit.ApplyStatus((byte)StatusID.Stunned, (int)_e.v2, _e.source);
        }
    }

    /// <summary>Mana Shield: while live, each incoming hit is partly paid with mana —
    /// v0 = the share of the hit routed to the mana pool, v1 = mana per damage point.
    /// The absorbed amount is limited by the unit's current mana.</summary>
    public class Status_ManaShield : StatusDefinition
    {
        /// <summary>
        /// Status id 5, a buff, with the default Independent stacking and no aura prefab.
        /// </summary>
        public Status_ManaShield() : base(5, "general.status.manaShield.name", "general.status.manaShield.description", StatusCategory.Buff) { }

        public override UnityEngine.Texture2D icon
            => IconManager.Instance?.status?.buffs?.manaShield;

        /// <summary>
        /// Returns damage absorbed, not mana spent. Example: 100 incoming at v0 0.4 wants 40; with
        /// 30 mana and v1 2 only 15 is affordable, so 15 is absorbed and 30 mana is spent.
        /// </summary>
        public override float AbsorbDamage(UnitBase _unit, StatusNetworked _e, float _incoming)
        {
            // Zero or negative input, share or cost absorbs nothing and spends no mana.
            if (_incoming <= 0f || _e.v0 <= 0f || _e.v1 <= 0f)
                return 0f;

            float _wanted = _incoming * _e.v0;
            // Dividing by v1 turns the current mana into the damage it can pay for.
            float _affordable = _unit.GetUnitStat<IStatResource>((int)GameMode_withChronicle.StatID.Mana).current / _e.v1;
            float _absorbed = _wanted < _affordable ? _wanted : _affordable;

            if (_absorbed <= 0f)
                return 0f;

            // Mana is charged at v1 per absorbed point. If the ManaShield skill is the active
            // toggle, it is told the mana spent; otherwise the null-conditional call is skipped.
            _unit.SpendMana(_absorbed * _e.v1);

            (_unit.ActiveToggle((int)GameMode_withChronicle.SkillID.ManaShield) as SkillDefintion_ManaShield.Skill_ManaShield)
                ?.OnAbsorbed(_unit, _absorbed * _e.v1);

            return _absorbed;
        }
    }

    /// <summary>Stun: gates every player action the unit may attempt.</summary>
    public class Status_Stunned : StatusDefinition
    {
        /// <summary>
        /// Status id 4, a debuff, with the default stacking and no aura.
        /// </summary>
        public Status_Stunned() : base(4, "general.status.stunned.name", "general.status.stunned.description", StatusCategory.Debuff) { }

        public override UnityEngine.Texture2D icon
            => IconManager.Instance?.status?.debuffs?.stunned;

        /// <summary>
        /// Ignores the gate kind and the instance data, so every action category is blocked while
        /// the stun is live.
        /// </summary>
        public override bool GatesAction(StatusNetworked _e, ActionGate _gate)
            => true;
    }

    /// <summary>
    /// Domain-facing lookup: byte id -> StatusDefinition.
    /// Built lazily on first access.
    /// </summary>
    public static class StatusCatalog
    {
        private static readonly Dictionary<byte, StatusDefinition> definitions = new Dictionary<byte, StatusDefinition>();
        /// <summary>
        /// Set before any definition is registered, so a nested EnsureBuilt call during
        /// registration returns at once instead of registering again.
        /// </summary>
        private static bool built = false;

        public static StatusDefinition Get(byte _id)
        {
            EnsureBuilt();
            // Unknown ids return null, not an exception, so callers must handle a missing
            // definition.
            return definitions.TryGetValue(_id, out var _d) ? _d : null;
        }

        /// <summary>
        /// Later registrations replace earlier ones with the same id. Because Register does not
        /// trigger the build, a definition registered before the first Get with ids 1 to 5 is
        /// overwritten by the built-ins.
        /// </summary>
        public static void Register(StatusDefinition _definition)
			=> definitions[_definition.id] = _definition;

        /// <summary>
        /// Reading the count builds the catalog first, so it always includes the built-in
        /// definitions.
        /// </summary>
        public static int Count
        {
            get { EnsureBuilt(); return definitions.Count; }
        }

        public static void EnsureBuilt()
        {
            if (built) return;

            built = true;

            // Registers one shared instance per built-in id; per-unit state lives in each
            // StatusNetworked entry, not in these objects.
            Register(new Status_Burn());
            Register(new Status_Chill());
            Register(new Status_HotMetal());
            Register(new Status_Stunned());
            Register(new Status_ManaShield());
        }
    }

    /// <summary>
    /// A single StatusEffect definition - the unique content of an id: how it
    /// ticks, how it skews the stat block, how it absorbs damage and gates actions.
    /// One instance per id in the StatusCatalog; each live holder carries its own
    /// StatusNetworked entry.
    /// </summary>
    public class StatusDefinition
	{
		// Properties

		public byte id { get; private set; }
        public string name { get; private set; }
        public string description { get; private set; }

		public StatusCategory category { get; private set; }

        public StatusStackPolicy stackPolicy { get; private set; }

        public string auraPrefab { get; private set; }

        /// <summary>Indicator icon for the status.</summary>
        public virtual UnityEngine.Texture2D icon => null;

		// Methods

        public StatusDefinition(byte _id, string _name, string _description,
            StatusCategory _category, StatusStackPolicy _stackPolicy = StatusStackPolicy.Independent,
            string _auraPrefab = null)
		{
			// Stacking defaults to Independent and the aura prefab to null when the caller omits
			// them, as Stunned and ManaShield do.
			id = _id;
            name = _name;
            description = _description;
            category = _category;
            stackPolicy = _stackPolicy;
            auraPrefab = _auraPrefab;
		}

        /// <summary>Per-tick body. Default: pure duration carrier with no per-tick behaviour.</summary>
        public virtual void Tick(UnitBase _unit, StatusNetworked _e, float _delta) { }

        /// <summary>Per-status stat skew. Default: value unchanged.</summary>
        public virtual float ModifyStat(StatusNetworked _e, int _statID, float _value) => _value;

        /// <summary>Damage absorb: returns how much of the incoming amount this
        /// instance absorbs. Default 0 = no absorb.</summary>
        public virtual float AbsorbDamage(UnitBase _unit, StatusNetworked _e, float _incoming) => 0f;

        /// <summary>Action gate: true if this instance forbids that category of action
        /// right now. Default false.</summary>
        public virtual bool GatesAction(StatusNetworked _e, ActionGate _gate) => false;
    }
}
