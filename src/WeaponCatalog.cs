using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// Client-side registry of every weapon prefab below Resources/Prefabs/Models/Weapons. The catalog
	/// lives on the client only - the server never reads prefabs and continues to trust the
	/// broadcast WeaponInfo - so a client-authoring mistake changes what this client casts
	/// (caught) but never what the server does (trusted path).
	/// </summary>
	public static class WeaponCatalog
	{
		private const string PREFAB_FOLDER = "Prefabs/Models/Weapons";

		private static List<WeaponInfo> weapons;

		/// <summary>
		/// Built lazily on first access and cached until Reload nulls it; every read after that
		/// reuses the same sorted list.
		/// </summary>
		private static List<WeaponInfo> Weapons => weapons ?? ( weapons = Build( LoadFromResources() ) );

		public static IReadOnlyList<WeaponInfo> All => Weapons;

		/// <summary>
		/// A duplicate step is a step GetByStep can never settle on.
		/// FIRST wins so the order stays stable; Reload is the
		/// inspector-edit path, where Build runs again and the error logs once more.
		/// </summary>
		public static List<WeaponInfo> Build( IEnumerable<WeaponInfo> _candidates )
		{
			// Copies the input so sorting never reorders the caller's sequence.
			var candidates = new List<WeaponInfo>( _candidates );

			/// Resources.LoadAll order is not guaranteed - sorting makes the first-wins winner stable
			candidates.Sort( ( a, b ) => string.CompareOrdinal( a.prefab, b.prefab ) );

			var unique = new List<WeaponInfo>();

			foreach ( WeaponInfo weapon in candidates )
			{
				// Linear scan per candidate makes this quadratic, which is acceptable for a
				// catalog of a few dozen prefabs.
				WeaponInfo collision = unique.Find( (r) => r.axisStep == weapon.axisStep );

				if ( collision != null )
				{
					Debug.LogError( string.Format( "WeaponCatalog: duplicate axis step {0} - '{1}' ignored, '{2}' wins", weapon.axisStep, weapon.prefab, collision.prefab ) );
					continue;
				}

				unique.Add( weapon );
			}

			// Final order is by axis step, light (negative) to heavy (positive), regardless of
			// prefab name.
			unique.Sort( (a, b) => a.axisStep.CompareTo( b.axisStep ) );

			return unique;
		}

		public static void Reload()
		{
			// Only drops the cache; the next read of All or GetByStep rebuilds and logs any
			// duplicates again.
			weapons = null;
		}

		/// an unknown step falls back to the default weapon
		public static WeaponInfo GetByStep( int _axisStep )
		{
			return Weapons.Find( (w) => w.axisStep == _axisStep ) ?? GetDefault();
		}

		/// the bar's sentinel means unequipped - it gives null, not the default
		public static WeaponInfo ForBar( sbyte _axisStep )
		{
			return _axisStep == sbyte.MinValue ? null : GetByStep( _axisStep );
		}

		public static WeaponInfo GetDefault()
		{
			// Step zero is the preferred default; otherwise the lightest entry, and with an empty
			// catalog a fresh sword info that is not added to the list.
			WeaponInfo plain = Weapons.Find( (w) => w.axisStep == 0 );
			if ( plain != null ) return plain;
			return Weapons.Count > 0 ? Weapons[0] : new WeaponInfo( 0, 0, "gameMode.chronicle.weapons.sword", "Sword1H", 0, WeaponDamageType.Slashing, WeaponHands.Right );
		}

		/// Largest axis step on the light side
		public static int GetMaxStep_Light()
		{
			int max = 0;
			// Light steps are negative, so this returns a magnitude: steps -3 and -1 give 3. With
			// no light weapon it returns 0.
			Weapons.ForEach( (w) => { if ( -w.axisStep > max ) max = -w.axisStep; } );
			return max;
		}

		/// Largest axis step on the heavy side
		public static int GetMaxStep_Heavy()
		{
			int max = 0;
			Weapons.ForEach( (w) => { if ( w.axisStep > max ) max = w.axisStep; } );
			return max;
		}

		/// <summary>
		/// Nearest unlocked step in a SIGNED direction: a positive direction walks up,
		/// any other walks down.
		/// Returns current when nothing lies that way.
		/// </summary>
		public static int NextStep( IReadOnlyList<int> _unlocked, int _current, int _direction )
		{
			// Ties are impossible to break wrongly: duplicates in the unlocked list give the same
			// value. A zero direction walks down.
			int best = _current;
			bool found = false;

			foreach ( int unlocked in _unlocked )
			{
				if ( _direction > 0 )
				{
					// Unlocked {-2, 1, 4}, current 1, direction +1 gives 4; direction -1 gives -2.
					if ( unlocked > _current && ( !found || unlocked < best ) ) { best = unlocked; found = true; }
				}
				else if ( unlocked < _current )
				{
					if ( !found || unlocked > best ) { best = unlocked; found = true; }
				}
			}

			return found ? best : _current;
		}

		private static List<WeaponInfo> LoadFromResources()
		{
			var infos = new List<WeaponInfo>();

			foreach ( Weapon weapon in Resources.LoadAll<Weapon>( PREFAB_FOLDER ) )
			{
				if ( weapon.impactVolumes == null || weapon.impactVolumes.Count == 0 )
				{
					/// without volumes the weapon still swings but can never hit
					Debug.LogError( "WeaponCatalog: '" + weapon.name + "' has no impact volumes - it can swing but never hit" );
				}

				// Logged weapons are still added, so a missing volume never shrinks the catalog or
				// shifts other steps.
				infos.Add( new WeaponInfo( weapon, weapon.gameObject.name ) );
			}

			return infos;
		}
	}
}
