/*
 * Takes a GameObject out of the world by disabling its enabled renderers and colliders and
 * deactivating a plate object. It remembers what it turned off, so showing again restores only
 * those. Apply hides on every call with _inWorld false and shows only on a change back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	public sealed class WorldPresence
	{
		private readonly HashSet<Renderer> hiddenRenderers = new HashSet<Renderer>();
		private readonly HashSet<Collider> hiddenColliders = new HashSet<Collider>();
		private bool plateWasActive;

		public bool Shown { get; private set; } = true;

		public void Apply(GameObject _root, bool _inWorld, GameObject _plate, System.Func<Collider, bool> _keepCollider)
		{
			if (_inWorld)
			{
				if (Shown)
					return;

				Show(_plate);
				return;
			}

			// Hiding again while hidden also disables and records anything enabled since the last
			// hide.
			Shown = false;

			if (_root != null)
				Hide(_root, _keepCollider);

			if (_plate != null && _plate.activeSelf)
			{
				plateWasActive = true;
				_plate.SetActive(false);
			}
		}

		// The plate's object is destroyed with the body, so the reference has to be cleared
		// without re-activating anything.
		public void ForgetPlate()
		{
			plateWasActive = false;
		}

		/// <summary>
		/// These shared buffers are reused across calls and instances, and Hide clears them after
		/// use.
		/// </summary>
		private static readonly List<Renderer> renderers = new List<Renderer>();
		private static readonly List<Collider> colliders = new List<Collider>();

		private void Hide(GameObject _root, System.Func<Collider, bool> _keepCollider)
		{
			_root.GetComponentsInChildren<Renderer>(true, renderers);

			foreach (Renderer _renderer in renderers)
			{
				// Components already off are left out, so showing does not enable what was
				// disabled beforehand.
				if (_renderer == null || !_renderer.enabled)
					continue;

				_renderer.enabled = false;
				hiddenRenderers.Add(_renderer);
			}

			_root.GetComponentsInChildren<Collider>(true, colliders);

			foreach (Collider _collider in colliders)
			{
				if (_collider == null || !_collider.enabled)
					continue;

				// Colliders the callback keeps stay enabled and are never recorded.
				if (_keepCollider != null && _keepCollider(_collider))
					continue;

				_collider.enabled = false;
				hiddenColliders.Add(_collider);
			}

			renderers.Clear();
			colliders.Clear();
		}

		private void Show(GameObject _plate)
		{
			Shown = true;

			foreach (Renderer _renderer in hiddenRenderers)
			{
				// Components destroyed while hidden compare equal to null and are skipped.
				if (_renderer != null)
					_renderer.enabled = true;
			}

			foreach (Collider _collider in hiddenColliders)
			{
				if (_collider != null)
					_collider.enabled = true;
			}

			hiddenRenderers.Clear();
			hiddenColliders.Clear();

			if (plateWasActive && _plate != null)
				_plate.SetActive(true);

			plateWasActive = false;
		}
	}
}
