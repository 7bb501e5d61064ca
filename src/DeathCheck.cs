using System;
using System.Collections.Generic;
using UnityEngine;
// ----====----
// Flags a unit's death exactly once while it stays dead, and times the death's body, fade and respawn countdown from the tick it died at.
// ----====----

namespace chronicle
{
	/// <summary>
	/// Reference-typed units are tracked by identity in a set, so a death is reported once for as
	/// long as the unit stays listed.
	/// </summary>
	public sealed class DeathCheck<T> where T : class
	{
		private readonly HashSet<T> killed = new();

		/// <summary>The due units: not yet flagged, with a live max, and current at or under zero (skip exempts a unit). Forgets removed ones.</summary>
		public List<T> Due( IReadOnlyList<T> _live, Func<T, float> _current, Func<T, float> _max, Func<T, bool> _skip = null )
		{
			List<T> due = new();
			if( _live == null )	{ return due; }

			HashSet<T> listed = new( _live );
			// Units that are no longer listed are forgotten, so a unit that is listed again can be
			// reported again.
			killed.RemoveWhere( u => { return !listed.Contains( u ); } );

			foreach( T unit in _live )
			{
				if( unit == null || killed.Contains( unit ) )	{ continue; }
				if( _skip != null && _skip( unit ) )	{ continue; }
				// A max at or under zero means the unit has no live pool and is never reported.
				if( _max( unit ) <= 0f || _current( unit ) > 0f )	{ continue; }
				killed.Add( unit );
				due.Add( unit );
			}
			return due;
		}
	}

	/// <summary>A unit's death timing, all from the tick it died at: the body stays through a 10s countdown, and fades in over the
	/// first second.</summary>
	public static class DeathSequence
	{
		/// <summary>
		/// Tick 0 marks a living unit, so DeathTickOf raises a death at tick 0 to tick 1.
		/// </summary>
		public const int ALIVE = 0;					// the death tick of a living unit
		private const float COUNTDOWN_SLACK = .001f;	// the counter floats over 10s: without the slack the ceil reads 10 for a sweep or two

		/// <summary>A unit is dead when it has a death tick.</summary>
		public static bool IsDead( int _diedAtTick ) => _diedAtTick > 0;

		/// <summary>A death's tick: the given tick, at least 1.</summary>
		public static int DeathTickOf( int _tick ) => Mathf.Max( 1, _tick );

		/// <summary>The body's 10s countdown is up by _nowTick.</summary>
		public static bool IsBodyDue( int _diedAtTick, int _nowTick, float _deltaTime ) => IsDead( _diedAtTick ) && _nowTick - _diedAtTick >= MatchClock.DurationTicks( 10f, _deltaTime );

		/// <summary>0 at the death, 1 once a second has passed.</summary>
		public static float FadeWeight( float _secondsSinceDeath ) => Mathf.Clamp01( _secondsSinceDeath / 1f );

		/// <summary>Seconds left of the body's 10s countdown from the death tick.</summary>
		public static float RespawnSecondsLeft( int _diedAtTick, int _nowTick, float _deltaTime )
		{
			if( !IsDead( _diedAtTick ) )	{ return 0f; }
			// Example: 3.5s after death this returns 6.5, and it never goes below 0.
			return Mathf.Max( 0f, 10f - MatchClock.ElapsedSeconds( _diedAtTick, _nowTick, _deltaTime ) );
		}

		/// <summary>The respawn countdown in whole seconds.</summary>
		public static int RespawnCountdown( int _diedAtTick, int _nowTick, float _deltaTime )
			=> Mathf.Max( 0, Mathf.CeilToInt( RespawnSecondsLeft( _diedAtTick, _nowTick, _deltaTime ) - COUNTDOWN_SLACK ) );
	}
}
