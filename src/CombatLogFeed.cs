using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// Drives the sources in list order with the producer's local prediction. The feed
	/// resets sources when the owner changes, so a character switch and rebind is a
	/// clean boundary without the HUD knowing anything about detector internals.
	/// </summary>
	public sealed class CombatLogFeed
	{
		private readonly CombatLog log;
		private readonly List<ICombatLogSource> sources;
		private object owner;

		public CombatLogFeed( CombatLog _log, List<ICombatLogSource> _sources )
		{
			log = _log;
			sources = _sources ?? new List<ICombatLogSource>();
		}

		public IReadOnlyList<ICombatLogSource> Sources => sources;

		/// compatibility wrapper for the current HUD shape. A producer can call Step
		/// directly; the feed does not care which scheduler supplies _player/_now.
		public void Poll( UnitPlayer _player, float _now )
		{
			// Treats an uninitialized or despawned player as no owner, which triggers a reset.
			UnitPlayer current = _player != null && _player.initialized && _player.Object != null && _player.Object.IsValid
				? _player : null;

			Step( current, new CombatLogContext( current, log, _now ) );
		}

		public void Step( object _owner, CombatLogContext _context )
		{
			// Reference comparison: rebinding to the same object does not reset sources.
			if ( _owner != owner )
			{
				// Sources reset on every owner change, including to null, before any poll.
				foreach ( ICombatLogSource source in sources ) Guard( source.Reset );
				owner = _owner;
			}

			// With no owner, sources are reset but not polled.
			if ( _owner == null ) return;

			// Each source is guarded separately, so one throwing does not stop the later ones.
			foreach ( ICombatLogSource source in sources ) Guard( () => source.Poll( _context ) );
		}

		private static void Guard( Action _action )
		{
			try { _action(); }
			catch ( Exception ex ) { Debug.LogException( ex ); }
		}
	}
}
