using System;
using System.Collections.Generic;
// ----====----
// A unit's incoming resistance profile: shares per ledger tag and per ledger group (LedgerTags.GroupOf). The resistance against a tag
// is its own share plus its group's share.
// ----====----

namespace chronicle
{
	public sealed class ResistanceProfile
	{
		private readonly Dictionary<LedgerTag, float> tags = new();
		private readonly Dictionary<LedgerGroup, float> groups = new();

		/// <summary>An empty profile: no share for any tag or group.</summary>
		public static ResistanceProfile None => new();

		/// <summary>
		/// Repeated adds for the same tag accumulate: adding 0.1 and then 0.05 gives a share of
		/// 0.15.
		/// </summary>
		public ResistanceProfile Add( LedgerTag _tag, float _share )	{ tags[_tag] = (tags.TryGetValue( _tag, out float share ) ? share : 0f) + _share; return this; }
		public ResistanceProfile Add( LedgerGroup _group, float _share ) { groups[_group] = (groups.TryGetValue( _group, out float share ) ? share : 0f) + _share; return this; }

		/// <summary>The profile's mitigation for a tag's damage type: its explicit tag share plus its group's share.
		/// True damage is never mitigated.</summary>
		public float Sum( LedgerTag _tag )
		{
			// True damage returns 0 even when a True share or group share was added.
			if( _tag == LedgerTag.True )	{ return 0f; }
			float sum = tags.TryGetValue( _tag, out float share ) ? share : 0f;

			LedgerGroup group = LedgerTags.GroupOf( _tag );
			// A tag with no group takes only its own share, even if a share was added under None.
			if( group != LedgerGroup.None && groups.TryGetValue( group, out float groupShare ) )
				sum += groupShare;

			return sum;
		}

		/// <summary>A profile from resistance stat values: a stat's percent value is its tag's share at a 0.01 scale.
		/// A missing or zero value adds nothing.</summary>
		public static ResistanceProfile FromStats( Func<int, float?> _valueOf )
		{
			// None makes a new profile on each read, so adding to it here never touches a shared
			// instance.
			ResistanceProfile profile = None;
			if( _valueOf == null )	{ return profile; }
			foreach( ResistanceType t in ResistanceTypes.All )
			{
				float? value = _valueOf.Invoke( (int)t.stat );
				// Example: a stat value of 25 becomes a 0.25 share for its tag.
				if( value.HasValue && value.Value != 0f )	{ profile.Add( t.tag, value.Value * 0.01f ); }
			}
			return profile;
		}

		/// <summary>A unit's profile, read from the scaler stats of its stats dictionary.</summary>
		public static ResistanceProfile Of( UnitBase _unit )
		{
			if( _unit == null || _unit.statsDict == null )	{ return None; }
			// A stat that is missing, or that is not an IStatScaler, reads as null and adds
			// nothing.
			return FromStats( id => { return _unit.statsDict.TryGetValue( id, out Stat stat ) && stat is IStatScaler scaler ? scaler.value : (float?)null; } );
		}
	}
}
