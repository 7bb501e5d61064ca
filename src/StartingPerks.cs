using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// The player's starting perks.
	/// </summary>
	public static class StartingPerks
	{
		/// <summary>
		/// The skill perks, left out of the beginner roster's level-one grant.
		/// </summary>
		static readonly HashSet< int > skillPerks = new HashSet< int > { 3000, 3001, 3002, 3100, 3101, 3102, 3300 };

		/// <summary>
		/// The soul a multiplayer room grants.
		/// </summary>
		public const int SOUL_MULTIPLAYER = -1;
		public const int SOUL_SINGLEPLAYER = 0;
		public const int TELEKINESIS_MODE_MAX = -1;
		public const SwiftStartingTier SWIFT_MASTER = SwiftStartingTier.Expert;

		/// <summary>The starting figures are the answer of a local character, and of a room that never asks one.</summary>
		public static bool AppliesTo( MatchRulesetType? _ruleset ) => !MatchRulesetDescription.AdmitsThroughApi( _ruleset );

		/// <summary>
		/// The starting perk templates, filtered by race.
		/// </summary>
		public static Dictionary< int, int > Levels( PlayerPerksData _data, int _soulLevel, int _telekinesisLevel = TELEKINESIS_MODE_MAX,
			CustomizableRace _playing = CustomizableRace.Human, MatchRulesetType? _ruleset = null,
			IReadOnlyDictionary< int, int > _raceLevels = null )
		{
			// Perk 20 takes _soulLevel and perk 3000 takes _telekinesisLevel. Every other level
			// here is fixed, apart from the six read from _data.
			Dictionary< int, int > levels = new Dictionary< int, int >
			{
				{ 1, (int) _data.health },
				{ 2, (int) _data.healthReg },
				{ 3, (int) _data.mana },
				{ 4, (int) _data.manaReg },
				{ 5, (int) _data.stamina },
				{ 6, (int) _data.staminaReg },
				{ 10, 1 },
				{ 11, 1 },
				{ 12, 1 },
				{ 13, 1 },
				{ 14, 1 },
				{ 20, _soulLevel },
				{ 21, 1 },
				{ 22, -1 },
				{ 23, -1 },
				{ 24, -1 },
				{ 25, -1 },
				{ 33, 1 },
				{ 34, 1 },
				{ 35, 1 },
				{ 31, 1 },
				{ 32, 1 },
				{ 36, 1 },
				{ 37, 1 },
				{ 38, 1 },
				{ 39, 1 },
				{ 41, 1 },
				{ 40, 1 },
				{ 2000, 1 },
				{ 3000, _telekinesisLevel },
				{ 3001, -1 },
				{ 3002, -1 },
				{ 3100, -1 },
				{ 3101, -1 },
				{ 3102, -1 },
				{ 3300, -1 },
				{ 3003, 0 },
				{ 3004, 0 },
				{ 3005, 0 }
			};

			// Racial filtering runs last, so it can zero any entry above.
			return FilterRacial( levels, _playing, _raceLevels, RaceGating.IsExcludedRuleset( _ruleset ) );
		}

		/// <summary>
		/// Zeroes every racial perk that is not active for the character.
		/// </summary>
		public static Dictionary< int, int > FilterRacial( Dictionary< int, int > _levels, CustomizableRace _playing,
			IReadOnlyDictionary< int, int > _raceLevels, bool _isExcludedRuleset )
		{
			foreach ( PerkDefinition perk in PerkDefinition.gamePerkDefinitions )
				if ( perk.homeRace.HasValue && !RaceGating.IsActive( perk, _playing, _raceLevels, _isExcludedRuleset ) )
					_levels[ perk.id ] = 0;

			return _levels;
		}

		/// <summary>
		/// The act a roster grants skill perks up to: the whole game at Expert, the campaign's start otherwise.
		/// </summary>
		public static Act SwiftAct( SwiftStartingTier? _tier )
		{
			// Any tier other than Expert, including null, returns Act.I.
			if ( _tier != SwiftStartingTier.Expert )
				return Act.I;

			Act last = Act.I;
			// Picks the highest Act value, whatever the order of declaration.
			foreach ( Act act in (Act[]) System.Enum.GetValues( typeof( Act ) ) )
				if ( act > last )
					last = act;
			return last;
		}

		/// <summary>
		/// The roster's starting levels, filtered as a human.
		/// </summary>
		public static Dictionary< int, int > SwiftLevels( PlayerPerksData _data, int _tier ) => FilterRacialForSwift( SwiftTemplate( _tier ) );

		/// <summary>The roster's catalog answer before racial filtering: the grantable perks, unfiltered.</summary>
		public static Dictionary< int, int > SwiftTemplate( int _tier )
		{
			// Tier 3 is Expert and 2 is Veteran; every other value, 0 or out of range, is
			// Beginner.
			SwiftStartingTier tier = _tier == 3 ? SwiftStartingTier.Expert : _tier == 2 ? SwiftStartingTier.Veteran : SwiftStartingTier.Beginner;
			if ( tier == SwiftStartingTier.Veteran || tier == SwiftStartingTier.Expert )
			{
				Dictionary< int, int > masterLevels = new Dictionary< int, int >( );
				foreach ( PerkDefinition perk in SwiftGrantable( ) )
					masterLevels[ perk.id ] = perk.maxLevel;
				return masterLevels;
			}

			Dictionary< int, int > levels = new Dictionary< int, int >( );
			foreach ( PerkDefinition perk in SwiftGrantable( ) )
				if ( !skillPerks.Contains( perk.id ) && perk.levelInfos.Count > 0 && perk.levelInfos[ 0 ].conditions.Count == 0 )
					levels[ perk.id ] = 1;

			// These assignments come after the loop, so they override its grants and add perks it
			// skipped.
			levels[ 20 ] = 1;
			levels[ 3000 ] = 7;
			levels[ 1002 ] = 5;
			levels[ 3001 ] = 5;
			levels[ 3300 ] = 1;
			levels[ 3002 ] = 0;
			levels[ 3100 ] = 0;
			levels[ 3101 ] = 0;
			levels[ 3102 ] = 0;
			return levels;
		}

		/// <summary>
		/// The grantable catalogue: every perk without a home race.
		/// </summary>
		static IEnumerable< PerkDefinition > SwiftGrantable( )
		{
			// Racial perks are never granted here; only perks with no home race are returned.
			foreach ( PerkDefinition perk in PerkDefinition.gamePerkDefinitions )
				if ( !perk.homeRace.HasValue )
					yield return perk;
		}

		/// <summary>The roster is filtered as a human, with no race levels and as an excluded ruleset.</summary>
		static Dictionary< int, int > FilterRacialForSwift( Dictionary< int, int > _levels )
		{
			// Swift roster levels are always filtered as a Human, with no race levels, as an
			// excluded ruleset.
			return FilterRacial( _levels, CustomizableRace.Human, null, true );
		}
	}
}
