using System.Collections.Generic;

namespace chronicle
{
	/// <summary>
	/// The XP perks a ledger's lines can earn toward, declared as tag
	/// data: a line whose tag has a perk pays it via XpPayout.Credit, a
	/// perkless line stays informational.
	/// </summary>
	public static class XpTags
	{
		/// <summary>
		/// Marks a tag that pays no perk. The keys are sparse and the 2000 and 3000 ranges are not
		/// contiguous, so a new perk needs a key nobody else uses.
		/// </summary>
		public const int NO_PERK = -1;

		public static int PerkOf( LedgerTag _tag )
		{
			switch( _tag )
			{
				case LedgerTag.Heat: return 23;
				case LedgerTag.Cold: return 24;
				case LedgerTag.Water: return 25;
				case LedgerTag.Earth: return 22;
				case LedgerTag.Wind: return 21;
				case LedgerTag.Mana: return 3;
				case LedgerTag.Stamina: return 5;
				case LedgerTag.Concentration: return 2000;
				case LedgerTag.Endurance: return 2001;
				case LedgerTag.Intelligence: return 13;
				case LedgerTag.Wisdom: return 14;
				case LedgerTag.Strength: return 10;
				case LedgerTag.Dexterity: return 11;
				case LedgerTag.Telekinesis: return 3000;
				case LedgerTag.ManaShield: return 3300;
				case LedgerTag.Dash: return 3001;
				case LedgerTag.AirDash: return 3002;
				case LedgerTag.Gatherer: return 3003;
				case LedgerTag.Hunter: return 3004;
				case LedgerTag.Marksman: return 3005;
				default: return NO_PERK;
			}
		}

		// The reverse reading of PerkOf, built in enum order; the first tag
		// per perk wins.
		static Dictionary<int, LedgerTag> MakeTagOfPerk()
		{
			var map = new Dictionary<int, LedgerTag>();

			// Enum order decides which tag wins when two share a perk; reordering LedgerTag can
			// change what TagOf returns.
			foreach( LedgerTag _tag in System.Enum.GetValues( typeof( LedgerTag ) ) )
			{
				var perk = PerkOf( _tag );

				if( perk != NO_PERK && !map.ContainsKey( perk ) )
					map[perk] = _tag;
			}

			return map;
		}

		/// <summary>
		/// Built once in the static initializer; a later change to PerkOf is not reflected here.
		/// </summary>
		static readonly Dictionary<int, LedgerTag> tagOfPerk = MakeTagOfPerk();

		/// <summary>
		/// The tag whose PerkOf is _perkID, or null for a perk no XP tag
		/// pays.
		/// </summary>
		public static LedgerTag? TagOf( int _perkID )
		{
			LedgerTag tag;

			return tagOfPerk.TryGetValue( _perkID, out tag ) ? (LedgerTag?)tag : null;
		}
	}
}
