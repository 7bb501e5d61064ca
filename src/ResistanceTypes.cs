using System.Collections.Generic;
// ----====----
// Per-tag incoming damage resistances: each resistance type ties a ledger tag to its perk, its stat and the activity counter
// of its damage taken. Physical splits into piercing, slashing and blunt.
// ----====----

namespace chronicle
{
	/// <summary>A resistance type's wiring: its ledger tag, the perk and stat reading it, and the activity counter of its damage taken.</summary>
	public readonly struct ResistanceType
	{
		/// <summary>
		/// The ledger tag must be unique across All, because TryGet returns the first match.
		/// </summary>
		public readonly LedgerTag tag;
		public readonly GameMode_withChronicle.PerkID perk;		 // the damage type's resistance perk (GameMode_withChronicle.PerkID.Resist_*)
		public readonly GameMode_withChronicle.StatID stat;      // its stat (GameMode_withChronicle.StatID.Resist_*)
		public readonly Activity activity;

		/// <summary>The type's lowercase id.</summary>
		public readonly string key;

		public ResistanceType( LedgerTag _tag, GameMode_withChronicle.PerkID _perk, GameMode_withChronicle.StatID _stat, Activity _activity, string _key )
		{
			tag = _tag;
			perk = _perk;
			stat = _stat;
			activity = _activity;
			key = _key;
		}
	}

	/// <summary>
	/// All's order is the member order within each display group and sets the lowest stat id used
	/// as the base for Stats-page places.
	/// </summary>
	public static class ResistanceTypes
	{
		/// <summary>The single source of truth for the resistance types: a new incoming type is one of these plus the ledger tag.</summary>
		public static readonly IReadOnlyList<ResistanceType> All = new[]
		{
			new ResistanceType( LedgerTag.Piercing, GameMode_withChronicle.PerkID.Resist_Piercing, GameMode_withChronicle.StatID.Resist_Piercing, Activity.DamageTakenPiercing, "piercing" ),
			new ResistanceType( LedgerTag.Slashing, GameMode_withChronicle.PerkID.Resist_Slashing, GameMode_withChronicle.StatID.Resist_Slashing, Activity.DamageTakenSlashing, "slashing" ),
			new ResistanceType( LedgerTag.Blunt, GameMode_withChronicle.PerkID.Resist_Blunt, GameMode_withChronicle.StatID.Resist_Blunt, Activity.DamageTakenBlunt, "blunt" ),
			new ResistanceType( LedgerTag.Heat, GameMode_withChronicle.PerkID.Resist_Heat, GameMode_withChronicle.StatID.Resist_Heat, Activity.DamageTakenHeat, "heat" ),
			new ResistanceType( LedgerTag.Cold, GameMode_withChronicle.PerkID.Resist_Cold, GameMode_withChronicle.StatID.Resist_Cold, Activity.DamageTakenCold, "cold" ),
			new ResistanceType( LedgerTag.Electric, GameMode_withChronicle.PerkID.Resist_Electric, GameMode_withChronicle.StatID.Resist_Electric, Activity.DamageTakenElectric, "electric" ),
			new ResistanceType( LedgerTag.Poison, GameMode_withChronicle.PerkID.Resist_Poison, GameMode_withChronicle.StatID.Resist_Poison, Activity.DamageTakenPoison, "poison" ),
			new ResistanceType( LedgerTag.Radiation, GameMode_withChronicle.PerkID.Resist_Radiation, GameMode_withChronicle.StatID.Resist_Radiation, Activity.DamageTakenRadiation, "radiation" ),
			new ResistanceType( LedgerTag.Gas, GameMode_withChronicle.PerkID.Resist_Gas, GameMode_withChronicle.StatID.Resist_Gas, Activity.DamageTakenGas, "gas" ),
			new ResistanceType( LedgerTag.Acid, GameMode_withChronicle.PerkID.Resist_Acid, GameMode_withChronicle.StatID.Resist_Acid, Activity.DamageTakenAcid, "acid" ),
			new ResistanceType( LedgerTag.Bleed, GameMode_withChronicle.PerkID.Resist_Bleed, GameMode_withChronicle.StatID.Resist_Bleed, Activity.DamageTakenBleed, "bleed" )
		};

		/// <summary>
		/// Linear search over All; when no type has the tag it returns false and a default struct.
		/// </summary>
		public static bool TryGet( LedgerTag _tag, out ResistanceType _type )
		{
			foreach( ResistanceType type in All )
				if( type.tag == _tag )	{ _type = type; return true; }
			_type = default( ResistanceType );
			return false;
		}
	}
}
