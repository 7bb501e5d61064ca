using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// View-only companion to the element/damage tint, shown during a swing:
	/// a weapon is picked from WeaponCatalog and attaches to the sockets its WeaponHands
	/// declares (none when unequipped) for a duration the host measures down, then despawns.
	/// Like the elemental colour, nothing here feeds the simulation, so the predicted client
	/// and the host animate alike. GENERIC: nothing here knows a UnitPlayer or an ability.
	/// </summary>
	public class WeaponVisualizer
	{
		// prefabs resolve under Prefabs/Models/Weapons in the client's Resources
		private const string PREFAB_PATH = "Prefabs/Models/Weapons/";

		// the first share of the animation grows the weapon in linearly; for the rest it
		// holds at full size until it despawns
		private const float APPEAR_SHARE = 0.15f;

		private readonly List<GameObject> instances = new List<GameObject>();
		private readonly List<Vector3> baseScales = new List<Vector3>();
		private readonly List<Weapon> activeWeapons = new List<Weapon>();

		private float duration;
		private float elapsed;

		/// Weapons currently visible - one for single-handed, two for dual-wield. Empty when none.
		public IReadOnlyList<Weapon> weapons => activeWeapons;

		/// caches by prefab name - a swing start must not hit disk every time
		private static readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();

		/// gates the socket-fallback warning - frequent swings would otherwise flood the console
		private bool warnedMissingSocket;

		/// <summary>
		/// Shows _weapon on the hand(s) its WeaponHands declares, for _duration seconds
		/// (non-positive hides it). _element dresses the instance in that element's look
		/// when not None. A missing socket falls back to the other hand rather
		/// than hiding a held weapon. _left may be null (a one-handed rig never resolves a
		/// second).
		/// </summary>
		public void Show( WeaponInfo _weapon, float _duration, Transform _right, Transform _left, ElementType _element = ElementType.None )
		{
			Clear();

			// Clear already ran, so a null weapon or non-positive duration hides whatever was
			// showing.
			if ( _weapon == null || _duration <= 0f ) return;

			var prefab = LoadPrefab( _weapon.prefab );

			if ( prefab == null ) return;

			bool missing;
			List<Transform> sockets = ResolveSockets( _weapon.hands, _right, _left, out missing );

			foreach ( Transform socket in sockets )
			{
				Spawn( prefab, socket );
			}

			// Shell attaches after all spawns, so dual-wield instances get the same element.
			foreach ( GameObject instance in instances )
			{
				ElementShell.Attach( instance, _element );
			}

			if ( missing && !warnedMissingSocket )
			{
				Debug.LogWarning( nameof( WeaponVisualizer ) + ": a weapon socket is missing - falling back to the other hand" );
				warnedMissingSocket = true;
			}

			duration = _duration;
			elapsed = 0f;

			// Starts at zero scale, so the weapon is invisible until the first Tick grows it.
			ApplyScale( 0f );
		}

		/// <summary>
		/// The pure socket-resolution decision, split out of Show so the fallback + dual-wield
		/// dedupe rules are unit-testable without instantiating a prefab. A single-hand grip
		/// falls back to the other hand's socket when its own is missing; for Both the socket
		/// is returned once when only one exists, or two distinct sockets otherwise. _missing
		/// is true when a required socket was absent and a fallback was used.
		/// </summary>
		public static List<Transform> ResolveSockets( WeaponHands _hands, Transform _right, Transform _left, out bool _missing )
		{
			var sockets = new List<Transform>();

			// first and second each fall back to the other socket, so either is null only when
			// both are.
			Transform first = _right != null ? _right : _left;
			Transform second = _left != null ? _left : _right;

			bool needRight = _hands == WeaponHands.Right || _hands == WeaponHands.Both;
			bool needLeft = _hands == WeaponHands.Left || _hands == WeaponHands.Both;
			_missing = (needRight && _right == null) || (needLeft && _left == null);

			// With no sockets at all, nothing spawns and _missing is still reported true for any
			// required hand.
			if ( first == null ) return sockets;

			switch ( _hands )
			{
				case WeaponHands.Right:
					sockets.Add( first );
					break;
				case WeaponHands.Left:
					sockets.Add( second );
					break;
				case WeaponHands.Both:
					sockets.Add( first );
					// Only one socket present makes first and second the same transform, so Both
					// spawns once instead of twice on one hand.
					if ( second != first ) sockets.Add( second );
					break;
			}

			return sockets;
		}

		/// <summary>Advances the animation; destroys the instance once the duration has elapsed.</summary>
		public void Tick( float _delta )
		{
			// Nothing showing means elapsed and duration are left untouched.
			if ( instances.Count == 0 ) return;

			elapsed += _delta;

			// Duration is always positive here because Show returns before spawning when it is
			// not, so the division below is safe.
			if ( elapsed >= duration )
			{
				Clear();
				return;
			}

			ApplyScale( elapsed / duration );
		}

		public void Clear()
		{
			foreach ( GameObject instance in instances )
			{
				// Unity null check: an instance destroyed with its socket's hierarchy is skipped.
				if ( instance != null ) Object.Destroy( instance );
			}

			instances.Clear();
			baseScales.Clear();
			activeWeapons.Clear();
		}

		/// Parents one instance of the weapon to the given hand socket, at the socket's origin.
		private void Spawn( GameObject _prefab, Transform _socket )
		{
			GameObject instance = Object.Instantiate( _prefab, _socket );

			// stand the weapon on the hand by its own local transform - the scale animation then
			// grows it out of the palm rather than around a mesh's off-origin pivot
			instance.transform.localPosition = Vector3.zero;
			instance.transform.localRotation = Quaternion.identity;

			/// visual flourish only - the prefab's colliders must stay out of the shared scene
			foreach ( var collider in instance.GetComponentsInChildren<Collider>( true ) )
			{
				collider.enabled = false;
			}

			instances.Add( instance );
			// Base scale is read before any ApplyScale, so it is the prefab's authored scale.
			baseScales.Add( instance.transform.localScale );

			// collect the Weapon component so callers can reach the visible weapons
			Weapon weapon = instance.GetComponent<Weapon>();
			if ( weapon != null )
			{
				activeWeapons.Add( weapon );
			}
		}

		/// _progress is 0..1 of the duration - scale grows in over APPEAR_SHARE, then holds at full size
		private void ApplyScale( float _progress )
		{
			float factor = 1f;

			if ( _progress < APPEAR_SHARE )
			{
				float t = _progress / APPEAR_SHARE;
				// With APPEAR_SHARE 0.15, progress 0.075 gives half size; from 0.15 on it stays at
				// full size.
				factor = t;  // linear appear
			}

			for ( int i = 0; i < instances.Count; i++ )
			{
				// baseScales and instances share indices; both are filled together in Spawn and
				// cleared together.
				if ( instances[i] != null ) instances[i].transform.localScale = baseScales[i] * Mathf.Clamp01( factor );
			}
		}

		private static GameObject LoadPrefab( string _name )
		{
			if ( string.IsNullOrEmpty( _name ) ) return null;

			if ( prefabCache.TryGetValue( _name, out GameObject cached ) ) return cached;

			var prefab = Resources.Load<GameObject>( PREFAB_PATH + _name );

			if ( prefab == null ) Debug.LogWarning( nameof( WeaponVisualizer ) + ": no prefab '" + _name + "' below Resources/" + PREFAB_PATH );

			// A prefab added at runtime is never found afterwards under the same name.
			prefabCache[_name] = prefab; // null sticks too - a missing prefab must not retry the load every swing

			return prefab;
		}
	}
}
