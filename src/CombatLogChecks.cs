namespace chronicle
{
	/// <summary>
	/// Plain-value client precheck for a logged cast. Predicted input already carries mana,
	/// stamina and both cooldown-clock timestamps, so rejected casts can be explained locally
	/// without reading another peer's private ResolveCast inputs.
	/// </summary>
	public static class CombatLogChecks
	{
		public static CombatLogFailure Decide( bool _unlocked, bool _isToggle, float _mana, float _needMana,
			float _stamina, float _needStamina, bool _globalBlocked, bool _categoryBlocked, bool _gated, bool _canCast )
		{
			// Order sets which reason is shown: locked beats cost, cost beats cooldown, cooldown
			// beats gating.
			if ( !_unlocked ) return CombatLogFailure.Locked;

			if ( !_isToggle )
			{
				if ( _mana < _needMana ) return CombatLogFailure.NoMana;
				if ( _stamina < _needStamina ) return CombatLogFailure.NoStamina;
			}

			if ( _globalBlocked ) return CombatLogFailure.Cooldown;
			if ( _categoryBlocked ) return CombatLogFailure.CategoryCooldown;
			// A toggle passes even when gated or when CanCast would fail.
			if ( _isToggle ) return CombatLogFailure.None;
			if ( !_gated && _canCast ) return CombatLogFailure.None;
			return CombatLogFailure.CannotCast;
		}
	}
}
