using System.Collections.Generic;

namespace chronicle
{
	// current and max. "max" is recomputed off the stat's own formula.
	public class StatResource : Stat, IStatResource
	{
		public float current { get; protected set; }
		public float min { get; protected set; }
		public float max { get; protected set; }

		public StatResource(int _statID, float _min, float? _current, Dictionary<int, PerkState> _unitPerks) : base(_statID, Stat.StatType.Resource, _unitPerks)
		{
			min = _min;

			// with no value given the resource is taken to be full
			Recalculate();
			current = _current ?? max;
		}

		/// <summary>
		/// a value outside min and max is ignored and the current value comes back unchanged
		/// </summary>
		public float SetValue(float _value) { if (_value >= min && _value <= max) current = _value; return current; }
		/// <summary>
		/// clamped into min and max. the return is the change actually made
		/// </summary>
		public float ChangeValue(float _change) { float val = current; var diff = Stat.ChangeValue(ref val, _change, min, max); current = val; return diff; }

		public override void Recalculate(uint _revision = uint.MaxValue)
		{
			// with no perks max is left alone, which on construction means it stays 0
			if (unitPerks == null || unitPerks.Count == 0) return;

			Recalculate(out float value, _revision);
			max = value;
		}

		public override string ToString()
		{
			return string.Format("{0} = {1} @ [{2} - {3}]", base.ToString(), current, min, max);
		}
	}
}
