namespace chronicle
{
	public static class XpGain
	{
		// Scales a raw XP award by the XP bonus the modifiers grant for the given
		// tag and categories.
		public static float Boost(ModifierSet _modifiers, LedgerTag _tag, SkillCategory _categories, float _raw)
		{
			return Apply(_modifiers, _tag, _categories, _raw);
		}

		public static float Boost(ModifierSet _modifiers, int _perkID, float _raw)
		{
			// Perk-id awards carry no categories, so only the perk's tag selects the bonus.
			return Apply(_modifiers, XpTags.TagOf(_perkID), SkillCategory.None, _raw);
		}

		private static float Apply(ModifierSet _modifiers, LedgerTag? _tag, SkillCategory _categories, float _raw)
		{
			// Without modifiers the bonus is zero.
			float _bonus = _modifiers != null ? _modifiers.XpSum(_tag, _categories) : 0f;

			return LedgerMath.Apply(LedgerKind.Xp, _raw, _bonus);
		}
	}
}
