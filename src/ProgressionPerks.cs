using System.Collections.Generic;
using System;

namespace chronicle
{
	/// <summary>
	/// A progression character's perks, made here from the character an answer names and nowhere else,
	/// so the game never measures itself against the tree lying in the catalog. Soul clamps a perk so
	/// the character's soul level cannot be exceeded, which pulls the soul weapons above the soul together.
	/// </summary>
	public static class ProgressionPerks
	{
		// <summary>
		// Perks the answer names by their string of an id. A perk the answer does not name stays at
		// level zero, and an unreadable id is skipped.
		// </summary>
		public static Dictionary< int, PerkState > FromApi( List< PerkDefinition > _definitions, ProgressBlockData _progression )
		{
			// Every defined perk gets an entry, so perks the answer leaves out still exist at
			// level zero.
			Dictionary< int, PerkState > perksDict = PerkState.MakePerkStateDictionary( _definitions );

			//The learned state is cleared first, otherwise the one perk the block names keeps its slot rank
			//(cleared flat to collapse an old chain's orphan).
			foreach ( PerkState perkState in perksDict.Values )
				perkState.SetLevel( 0, perksDict );

			if ( _progression?.perks != null )
				foreach ( KeyValuePair< string, ProgressData > entry in _progression.perks )
					if ( int.TryParse( entry.Key, out int perkId )
						&& perksDict.TryGetValue( perkId, out PerkState perkState )
						&& entry.Value != null )
					{
						// Clamped to 0..effectiveMaxLevel. With a max of 5, a level of 9 becomes 5
						// and a level of -2 becomes 0.
						int level = Math.Max( 0, Math.Min( entry.Value.level, perkState.effectiveMaxLevel ) );
						//Normalized, because a corrupt block must degrade to a level-zero perk and not poison every XP
						//bar the character carries
						perkState.SetLevel( level, perksDict );

						float xp = entry.Value.xp;
						// NaN, infinite or negative XP is stored as 0.
						perkState.SetXP( float.IsNaN( xp ) || float.IsInfinity( xp ) ? 0 : Math.Max( 0, xp ) );
					}

			// Without perk 20 the soul counts as 0, which resets every soul weapon that requires
			// soul 1 or more.
			int soul = perksDict.TryGetValue( 20, out PerkState soulPerk ) ? soulPerk.level : 0;
			foreach ( SoulWeaponEntry soulWeapon in SoulWeapons.All )
				if ( soul < soulWeapon.soulLevel && perksDict.TryGetValue( soulWeapon.perkID, out PerkState weaponPerk ) )
				{
					weaponPerk.SetLevel( 0, perksDict );
					weaponPerk.SetXP( 0 );
				}

			// Runs after every level is set and every soul weapon is clamped, so it sees the final
			// state.
			PerkState.CheckAll( perksDict );
			return perksDict;
		}
	}
}
