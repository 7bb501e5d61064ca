using System;
using System.Collections.Generic;

namespace chronicle
{
	/// <summary>
	/// Per-category bounded history. Repeating heavy/light prompts must not evict skill lines;
	/// future kinds choose a tab and inherit their own capacity without moving existing lines.
	/// </summary>
	public sealed class CombatLog
	{
		public const int CAPACITY_PER_TAB = 500;
		public const float FOLD_WINDOW = 1f;

		/// <summary>
		/// Five tabs, matching Valid's bound; both must change together.
		/// </summary>
		private readonly CombatLogBuffer<CombatLogEntry>[] tabs = new CombatLogBuffer<CombatLogEntry>[5];

		private long nextSequence = 1;

		public CombatLog()
		{
			for ( int i = 0; i < tabs.Length; i++ )
			{
				tabs[i] = new CombatLogBuffer<CombatLogEntry>( CAPACITY_PER_TAB );
			}
		}

		public static CombatLog Local
		{
			get;
			set;
		}

		/// called once when new markup appears. Repeats intentionally go through onRepeated and
		/// must not masquerade as new entries.
		public event Action<CombatLogEntry> onAdded;

		public event Action<CombatLogEntry> onRepeated;

		public void Add( CombatLogEntry _entry )
		{
			if ( _entry == null || !Valid( _entry.tab ) ) return;

			CombatLogBuffer<CombatLogEntry> buffer = tabs[(int)_entry.tab];
			CombatLogEntry newest = buffer.Count > 0 ? buffer[buffer.Count - 1] : null;

			// Folds only into the newest entry of the same tab, and only forward in time within
			// one second; an older timestamp starts a new entry.
			if ( _entry.foldKey != null && newest != null
				&& newest.foldKey == _entry.foldKey && _entry.time >= newest.time && _entry.time - newest.time <= FOLD_WINDOW )
			{
				newest.repeats++;
				newest.header = _entry.header;
				newest.time = _entry.time;
				// A folded entry takes a fresh sequence, so it sorts as newest in Recent.
				newest.sequence = nextSequence++;
				onRepeated?.Invoke( newest );
				return;
			}

			_entry.sequence = nextSequence++;
			buffer.Add( _entry );
			onAdded?.Invoke( _entry );
		}

		public int Count( CombatLogTab _tab )
		{
			return Valid( _tab ) ? tabs[(int)_tab].Count : 0;
		}

		/// cold-path snapshot for a UI, newest first. The buffers themselves stay private, and one tab's 500
		/// entries cannot evict another tab.
		public List<CombatLogEntry> Entries( CombatLogTab _tab )
		{
			var list = new List<CombatLogEntry>();
			if ( !Valid( _tab ) ) return list;

			CombatLogBuffer<CombatLogEntry> buffer = tabs[(int)_tab];
			// Builds a new list each call; readers may keep it without seeing later changes.
			for ( int i = buffer.Count - 1; i >= 0; i-- ) list.Add( buffer[i] );
			return list;
		}

		/// newest N across all tabs, oldest first. Fine as an occasional snapshot; a per-frame
		/// reader should keep its own buffer.
		public List<CombatLogEntry> Recent( int _count )
		{
			var list = new List<CombatLogEntry>();
			if ( _count <= 0 ) return list;

			foreach ( CombatLogBuffer<CombatLogEntry> buffer in tabs )
			{
				// Takes at most _count from each tab, then merges by sequence and trims to the
				// newest _count.
				for ( int i = Math.Max( 0, buffer.Count - _count ); i < buffer.Count; i++ ) list.Add( buffer[i] );
			}

			list.Sort( (x, y) => x.sequence.CompareTo( y.sequence ) );
			if ( list.Count > _count ) list.RemoveRange( 0, list.Count - _count );
			return list;
		}

		public void Clear()
		{
			// Sequence is not reset, so new entries still sort after any snapshot taken before.
			foreach ( CombatLogBuffer<CombatLogEntry> buffer in tabs ) buffer.Clear();
		}

		private static bool Valid( CombatLogTab _tab )
		{
			return (int)_tab >= 0 && (int)_tab < 5;
		}
	}
}
