using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// The per-use XP rows of the combat log.
	/// </summary>
	public static class XpLog
	{
		// Per use, the skill behind it, the ledger's perk rows - one entry
		// carries them as lines (CombatLogEntry.lines).
		public const string HEADER = "general.combatLog.xp.ledger.header";

		/// <summary>
		/// Called where a use's XpPayout ran: the log is the caster's own
		/// history, so only the machine with input authority writes it.
		/// </summary>
		public static void Record( UnitBase _caster, Skill _skill, LedgerResult _result, XpTrigger _trigger )
		{
			// Only the input-authority copy of the caster logs, so proxies on other machines never
			// write a second row.
			if( CombatLog.Local == null || _caster == null || _caster.Object == null || !_caster.Object.HasInputAuthority )
				return;

			// Only modes that grant XP log it.
			if( !GameMode_withChronicle.RunningModeGrantsXP )
				return;

			// A missing skill or definition gives a null name key, but the row is still written.
			var entry = Format( _skill?.definition?.name, _result );

			if( entry == null )
				return;

			// The absorb rows arrive in bursts: the log folds them into one
			// entry per window.
			if( _trigger == XpTrigger.Absorb )
			{
				// Absorb rows wait in the batch until FlushAbsorbs sees their window elapse;
				// nothing is written here.
				absorbs.Add( entry, Time.time );
				return;
			}

			CombatLog.Local.Add( ToCombatLogEntry( entry, Time.time ) );
		}

		/// <summary>
		/// Flushes the absorb bursts whose window elapsed.
		/// </summary>
		public static void FlushAbsorbs( CombatLog _log, float _now )
		{
			if( _log == null )
				return;

			// Flushed entries are stamped with the flush time, not the time of the first absorb.
			foreach( var entry in absorbs.Flush( _now ) )
				_log.Add( ToCombatLogEntry( entry, _now ) );
		}

		/// <summary>
		/// Drops the open bursts, so the absorbs still inside their window
		/// do not write into a wiped log.
		/// </summary>
		public static void ClearAbsorbs()
		{
			absorbs.Clear();
		}

		/// <summary>
		/// The skill's name key with the positive perk rows. Null when the
		/// result is not an XP ledger or paid no perk.
		/// </summary>
		public static XpLogEntry Format( string _skillNameKey, LedgerResult _result )
		{
			// Same filter as XpPayout.Credit, so the log shows exactly the lines that were paid.
			if( _result == null || _result.kind != LedgerKind.Xp )
				return null;

			var lines = new List<XpLogLine>();
			var total = 0f;

			foreach( var line in _result.lines )
			{
				var perk = XpTags.PerkOf( line.tag );

				if( perk == XpTags.NO_PERK || line.final <= 0f )
					continue;

				lines.Add( new XpLogLine( line.tag, perk, line.final ) );
				total += line.final;
			}

			// Null when no line paid, so a use that earned nothing writes no row.
			return lines.Count == 0 ? null : new XpLogEntry( _skillNameKey, total, lines );
		}

		private static readonly XpLogBatch absorbs = new XpLogBatch();

		private static CombatLogEntry ToCombatLogEntry( XpLogEntry _entry, float _time )
		{
			var text = CombatLogText.Key( HEADER )
				.With( "skill", CombatLogText.Key( _entry.skillNameKey ) )
				.With( "xp", CombatLogFormat.Number( _entry.total ) );

			var lines = new List<CombatLogLine>();

			foreach( var line in _entry.lines )
				lines.Add( CombatLogFormat.XpLine( line.perk, line.xp ) );

			return new CombatLogEntry( CombatLogTab.Xp, _time, text, lines );
		}
	}
}
