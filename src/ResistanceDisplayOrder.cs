using System;
using System.Collections.Generic;
// ----====----
// How the unit panels list the resistances - the raw values come from the ResistanceTypes, this class decides the order:
// 		- the primary resistances (the weapon damage types) are kept apart from the rest, the secondary resistances.
// 		- strict grouping: each ledger group in turn (GroupOrder), its members in their ResistanceTypes order; ungrouped members last.
// ----====----

namespace chronicle
{
	/// <summary>
	/// Display order is built once, on first read, and cached; ResistanceTypes.All is read only
	/// then, so later changes to it are not seen.
	/// </summary>
	public static class ResistanceDisplayOrder
	{
		// the groups in display order
		private static readonly LedgerGroup[] GroupOrder = { LedgerGroup.Physical, LedgerGroup.Bleed, LedgerGroup.Elemental, LedgerGroup.Toxic };

		private static readonly HashSet<LedgerTag> PrimaryTags = new()
		{
			LedgerTag.Piercing, LedgerTag.Slashing, LedgerTag.Blunt,
			LedgerTag.Heat, LedgerTag.Cold
		};

		private static IReadOnlyList<ResistanceType> display;                   // all, grouped
		private static IReadOnlyList<ResistanceType> primary;                   // the primary ones, display order
		private static IReadOnlyList<ResistanceType> secondary;                 // the secondary ones, display order
		private static Dictionary<int, int> placeOfStat;                        // value stat id -> Stats-page place

		public static IReadOnlyList<ResistanceType> Display { get { Build(); return display; } }
		public static IReadOnlyList<ResistanceType> Primary { get { Build(); return primary; } }
		public static IReadOnlyList<ResistanceType> Secondary { get { Build(); return secondary; } }
		public static bool IsPrimary( LedgerTag _tag ) => PrimaryTags.Contains( _tag );

		/// <summary>The place of a resistance stat in display order, for use as its Stats-page sort key; a stat id that is no
		/// resistance stat is returned as it is.</summary>
		public static int SortKey( int _statId )
		{
			Build();
			return placeOfStat.TryGetValue( _statId, out int place ) ? place : _statId;
		}

		private static void Build()
		{
			// display is assigned last in Build, so a non-null display means every other cache is
			// already set.
			if( display != null )	{ return; }

			var list = new List<ResistanceType>();
			var grouped = new HashSet<LedgerGroup>();
			foreach( LedgerGroup g in GroupOrder )
			{
				// A group is marked as grouped even if no type belongs to it, so the ungrouped
				// pass below never repeats a grouped member.
				grouped.Add( g );
				foreach( ResistanceType t in ResistanceTypes.All )
					if( LedgerTags.GroupOf( t.tag ) == g )	{ list.Add( t ); }
			}
			// Types whose group is not in GroupOrder, NONE included, keep their ResistanceTypes
			// order after all the grouped ones.
			foreach( ResistanceType t in ResistanceTypes.All )          // an ungrouped member: after the grouped
				if( !grouped.Contains( LedgerTags.GroupOf( t.tag ) ) )	{ list.Add( t ); }

			// the Stats-page places: from the lowest resistance stat id on, one place each in display order
			int tagBase = int.MaxValue;
			foreach( ResistanceType t in ResistanceTypes.All )
				if( (int)t.stat < tagBase )	{ tagBase = (int)t.stat; }
			var place = new Dictionary<int, int>();
			for( int i = 0; i < list.Count; i++ )	{ place[(int)list[ i ].stat] = tagBase + i; }

			var primaryList = new List<ResistanceType>();
			var secondaryList = new List<ResistanceType>();
			// The split keeps display order within each half, because it walks the already-ordered
			// list.
			foreach( ResistanceType t in list )	{ (IsPrimary( t.tag ) ? primaryList : secondaryList).Add( t ); }

			primary = primaryList;
			secondary = secondaryList;
			placeOfStat = place;
			display = list;
		}
	}
}
