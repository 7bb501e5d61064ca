using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// Client-only display widget - respects each prefab's own size and proportions, so a
	/// greatsword reads bigger than a dagger. No network state and no pickers: the host UI
	/// chooses the weapon and element and hands them to Show. GENERIC - no UnitPlayer,
	/// no singletons; wherever the weapon + element are an input, not a page.
	/// </summary>
	public class WeaponViewerModel : MonoBehaviour
	{
		[SerializeField]
		private Transform mount;

		[SerializeField]
		private Camera viewCamera;

		/// share of the orthographic frame the weapon's longest axis may fill
		[SerializeField, Range( 0.1f, 1f )]
		private float fill = 0.8f;

		private GameObject current;

		/// <summary>
		/// Spawns the weapon on the mount in its own portrait - its own prefab pose, not the
		/// strike rest.
		/// </summary>
		public void Show( WeaponInfo _weapon, ElementType _element = ElementType.None )
		{
			if ( mount == null )
			{
				Debug.LogWarning( nameof( WeaponViewerModel ) + ": mount not assigned" );
				return;
			}

			// Clears before the null and missing-prefab checks, so a failed Show leaves the frame
			// empty rather than showing the previous weapon.
			Clear();

			if ( _weapon == null )
			{
				Debug.LogWarning( nameof( WeaponViewerModel ) + ": no weapon to show" );
				return;
			}

			// Same folder as WeaponCatalog's PREFAB_FOLDER; the two paths must change together.
			var prefab = Resources.Load<GameObject>( "Prefabs/Models/Weapons/" + _weapon.prefab );

			if ( prefab == null )
			{
				Debug.LogWarning( nameof( WeaponViewerModel ) + ": prefab '" + _weapon.prefab + "' not found" );
				return;
			}

			current = Object.Instantiate( prefab, mount );
			current.transform.localPosition = Vector3.zero;
			current.transform.localRotation = Quaternion.identity;

			/// display only - the prefab's colliders must not fire in the viewer
			foreach ( Collider collider in current.GetComponentsInChildren<Collider>( true ) )
			{
				collider.enabled = false;
			}

			/// on the mount's layer so the offscreen camera sees it and the main camera never does
			SetLayerRecursively( current, mount.gameObject.layer );

			// Runs after the layer change but before the element shell, so the shell's renderers
			// do not widen the fitted bounds.
			FitToFrame( current );

			ElementShell.Attach( current, _element );
		}

		/// <summary>
		/// Largest uniform scale that keeps the bounds' longest axis inside _fill of an
		/// orthographic frame of half-height _orthoSize.
		/// </summary>
		public static float FitScale( Vector3 _boundsSize, float _orthoSize, float _fill )
		{
			var extent = Mathf.Max( _boundsSize.x, Mathf.Max( _boundsSize.y, _boundsSize.z ) );

			// Guards a divide by zero for a weapon with no visible size.
			if ( extent <= 0f ) return 1f;

			// Example: ortho size 2, fill 0.8, longest axis 4 gives 0.8 * 2 * 2 / 4 = 0.8.
			return _fill * 2f * _orthoSize / extent;
		}

		/// <summary>
		/// Drops a depth-centre back onto the camera's view axis: the point on the axis at
		/// the same depth as _depthPoint.
		/// </summary>
		public static Vector3 CentreOnViewAxis( Vector3 _cameraPosition, Vector3 _cameraForward, Vector3 _depthPoint )
		{
			var forward = _cameraForward.normalized;

			// Projects the depth point onto the forward ray; forward is normalized so the dot
			// product is a distance.
			return _cameraPosition + forward * Vector3.Dot( _depthPoint - _cameraPosition, forward );
		}

		public void Clear()
		{
			if ( current == null ) return;

			// Destroy is deferred to frame end, so the old instance may still render for one frame
			// beside a new one.
			Destroy( current );

			current = null;
		}

		/// Bounds-fit and centre the spawned weapon inside the camera frame regardless of prefab pivot or authored local offset.
		private void FitToFrame( GameObject _instance )
		{
			if ( viewCamera == null ) return;

			var renderers = _instance.GetComponentsInChildren<Renderer>( true );

			if ( renderers.Length == 0 ) return;

			/// renderer.bounds is a world AABB, which inflates with rotation
			Bounds bounds = CombinedBounds( renderers );

			/// one scale for all three axes - the prefab keeps its proportions
			_instance.transform.localScale *= FitScale( bounds.size, viewCamera.orthographicSize, fill );

			/// scaling moved the bounds - re-read before centring
			bounds = CombinedBounds( renderers );

			/// centre the bounds on the camera's view axis, at the mount's depth
			_instance.transform.position += CentreOnViewAxis( viewCamera.transform.position, viewCamera.transform.forward, mount.position ) - bounds.center;
		}

		private static Bounds CombinedBounds( Renderer[] _renderers )
		{
			// Callers must pass a non-empty array; FitToFrame returns early when there are no
			// renderers.
			Bounds bounds = _renderers[0].bounds;

			for ( int i = 1; i < _renderers.Length; i++ )
			{
				bounds.Encapsulate( _renderers[i].bounds );
			}

			return bounds;
		}

		private static void SetLayerRecursively( GameObject _root, int _layer )
		{
			_root.layer = _layer;

			foreach ( Transform child in _root.transform )
			{
				SetLayerRecursively( child.gameObject, _layer );
			}
		}
	}
}
