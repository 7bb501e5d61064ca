namespace chronicle
{
	/// <summary>
	/// Whether a mode keeps its own loadout, and under which scope key.
	/// </summary>
	public static class LoadoutScope
	{
		/// <summary>
		/// The flat SWIFT scope; For never returns it, but LegacyOf maps the tier scopes onto it.
		/// </summary>
		public const string ARENA_SWIFT   = "arena:swift";
		public const string ARENA_PROGRESSION = "arena:progression";
		public const string ARENA_SEASON      = "arena:season";
		public const string PLAYGROUND_FOOTBALL = "playground:football";

		// The SWIFT tier scopes - read as ARENA_SWIFT by LegacyOf.
		public const string ARENA_SWIFT_BEGINNER = "arena:swift:beginner";
		public const string ARENA_SWIFT_VETERAN  = "arena:swift:veteran";
		public const string ARENA_SWIFT_EXPERT   = "arena:swift:expert";

		/// <summary>
		/// Every scope key.
		/// </summary>
		public static readonly string[] All = { ARENA_SWIFT, ARENA_PROGRESSION, ARENA_SEASON, PLAYGROUND_FOOTBALL, ARENA_SWIFT_BEGINNER, ARENA_SWIFT_VETERAN, ARENA_SWIFT_EXPERT };

		/// <summary>
		/// The mode's own loadout scope, or null for a mode without one.
		/// Without a tier the SWIFT ruleset reads the beginner scope.
		/// </summary>
		public static string For( GameModeType _mode, MatchRulesetType? _ruleset )
		{
			// A null tier gives the beginner scope under SWIFT.
			return For( _mode, _ruleset, null );
		}

		/// <summary>
		/// As For; the tier picks among the SWIFT tier scopes. A missing
		/// ruleset falls back to the mode's default.
		/// </summary>
		public static string For( GameModeType _mode, MatchRulesetType? _ruleset, SwiftStartingTier? _tier )
		{
			// The default applies only when no ruleset is passed, not for a ruleset without a
			// scope.
			var ruleset = _ruleset ?? MatchRulesetDescription.DefaultFor( _mode );

			return _mode switch
			{
				GameModeType.Arena_Deathmatch      => ruleset switch
				{
					MatchRulesetType.Swift       => SwiftScope( _tier ),
					MatchRulesetType.Progression => ARENA_PROGRESSION,
					MatchRulesetType.Season      => ARENA_SEASON,
					_                            => null,
				},
				GameModeType.Playground_Football => ruleset == MatchRulesetType.Fun ? PLAYGROUND_FOOTBALL : null,
				_                              => null,
			};
		}

		/// <summary>
		/// The flat scope a SWIFT tier scope maps into, or null for a scope
		/// that is not one.
		/// </summary>
		public static string LegacyOf( string _scope )
		{
			// Only the three tier scopes map; every other scope, ARENA_SWIFT included, returns
			// null.
			return _scope == ARENA_SWIFT_BEGINNER || _scope == ARENA_SWIFT_VETERAN || _scope == ARENA_SWIFT_EXPERT ? ARENA_SWIFT : null;
		}

		/// <summary>
		/// Whether the scope is the flat SWIFT arena scope.
		/// </summary>
		public static bool IsLegacy( string _scope )
		{
			return _scope == ARENA_SWIFT;
		}

		static string SwiftScope( SwiftStartingTier? _tier )
		{
			// Unknown and null tiers both fall to beginner.
			return _tier switch
			{
				SwiftStartingTier.Veteran => ARENA_SWIFT_VETERAN,
				SwiftStartingTier.Expert  => ARENA_SWIFT_EXPERT,
				_                         => ARENA_SWIFT_BEGINNER,
			};
		}
	}
}
