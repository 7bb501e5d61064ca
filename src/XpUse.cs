using System.Collections.Generic;

namespace chronicle
{
	/// <summary>
	/// The "use" sensors: proportions of each use against its level, the
	/// values the ledgers read as their share lifts. All clamped to
	/// [0f, 1f].
	/// </summary>
	public static class XpUse
	{
		/// <summary>
		/// The magnitude of a skill's level in one slot over the player's
		/// level bounds there, 0f when the slot has no level or its
		/// parameter fails the perk check.
		/// </summary>
		public static float Slot( Skill _skill, int _slot, Dictionary<int, PerkState> _perks )
		{
			// A slot with no stored level reads as 0 use.
			if( _skill?.slotLevels == null || _perks == null || !_skill.slotLevels.TryGetValue( _slot, out var level ) )
				return 0f;

			// Assumes _skill.definition is set; a null definition throws here.
			var parameter = _skill.definition.slotParameters.Find( _p => _p.slot == _slot );

			if( parameter == null || !parameter.VerifyPerk( _perks ) )
				return 0f;

			parameter.GetLevelBounds( _perks, out var min, out var max );
			// A negative level is measured against the lower bound, so both directions reach 1 at
			// their end. For example, level -3 with min -6 gives 0.5.
			var         bounds = level < 0 ? -min : max;

			// A bound of 0 or less means no room to use, so 0 rather than a division by it.
			return bounds > 0 ? UnityEngine.Mathf.Clamp01( (float) SkillParameter.Magnitude( level ) / bounds ) : 0f;
		}

		/// <summary>Mass over the caster's max mass.</summary>
		public static float Mass( float _mass, float _maxMass )
		{
			// Negative mass reads as 0, and mass above the maximum is capped at 1.
			return _maxMass <= 0f ? 0f : UnityEngine.Mathf.Clamp01( UnityEngine.Mathf.Max( 0f, _mass ) / _maxMass );
		}

		/// <summary>
		/// Mass over the mass the skill's slot level allows
		/// (TelekinesisMath).
		/// </summary>
		public static float Moved( Skill _skill, float _mass, Dictionary<int, PerkState> _perks )
		{
			if( _skill == null || _perks == null )
				return 0f;

			return Mass( _mass, TelekinesisMath.MassAt( TelekinesisMath.SlotLevel( _skill, _perks ) ) );
		}

		/// <summary>
		/// Mean of the clamped sensors.
		/// </summary>
		public static float Average( params float[] _uses )
		{
			if( _uses == null || _uses.Length == 0 )
				return 0f;

			var sum = 0f;

			foreach( var use in _uses )
				sum += UnityEngine.Mathf.Clamp01( use );

			// Each value is clamped before it is summed, so an input of 2 counts as 1. The divisor
			// is the full count of inputs.
			return sum / _uses.Length;
		}

		/// <summary>
		/// The size multiplier of a shape's lines: 1 at the smallest size,
		/// 1.5 at the largest.
		/// </summary>
		public static float SizeMultiplier( float _sizeUse )
		{
			// Out-of-range sizes are clamped, so the multiplier stays between 1 and 1.5.
			return UnityEngine.Mathf.Lerp( 1f, 1.5f, UnityEngine.Mathf.Clamp01( _sizeUse ) );
		}
	}
}
