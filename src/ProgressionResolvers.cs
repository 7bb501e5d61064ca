namespace chronicle
{
	/// <summary>The one place the lobby's resolver is chosen. The wire carries no mode, so an unknown
	/// ruleset picks nothing - the same refusal an unidentified answer meets.</summary>
	public static class ProgressionResolvers
	{
		/// <summary>
		/// Null or any other ruleset gives null, which the admission step treats as a refusal.
		/// </summary>
		public static IProgressionResolver For( MatchRulesetType? _ruleset, IProgressionResolver _progression, IProgressionResolver _season )
		{
			switch ( _ruleset )
			{
				case MatchRulesetType.Progression: return _progression;
				case MatchRulesetType.Season: return _season;
				default: return null;
			}
		}
	}
}
