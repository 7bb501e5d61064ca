using UnityEngine;
using System;
using Fusion;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace EvraRex
{
	public class RespawnTracker : MonoBehaviour
	{
		public Spawner spawner;

		private void OnDestroy()
		{
			if (spawner != null) spawner.OnObjectDestroyed();
		}
	}



	public class Spawner : NetworkBehaviour
	{
		public GameObject prefab;

		private float spawnCooldown = 1f;
		private float timer = 0f;

		private GameObject spawned;

		public void OnObjectDestroyed()
		{
			spawned = null;
		}

		private void OnDrawGizmos()
		{
			Gizmos.color = Color.blue;
			Gizmos.DrawWireSphere(transform.position + new Vector3(0f, 0.5f, 0f), 0.5f);

			if (prefab == null) return;

			MeshFilter[] _filters = prefab.GetComponentsInChildren<MeshFilter>(includeInactive: true);
			for (int i = 0; i < _filters.Length; i++)
			{
				MeshFilter _filter = _filters[i];
				if (_filter.sharedMesh == null) continue;

				Gizmos.matrix = transform.localToWorldMatrix * prefab.transform.localToWorldMatrix.inverse * _filter.transform.localToWorldMatrix;
				Gizmos.color = new Color(0f, 1f, 0f, 0.35f);
				Gizmos.DrawMesh(_filter.sharedMesh);
			}

			Gizmos.matrix = Matrix4x4.identity;
		}

		public override void Spawned()
		{
			Spawn();
		}

		public override void FixedUpdateNetwork()
		{
			if (chronicle.MatchFreeze.IsFrozen) return;

			if (spawned == null)
			{
				timer -= Runner.DeltaTime;

				if (timer <= 0f)
				{
					Spawn();
				}
			}
		}

		private void Spawn()
		{
			if (!Object.HasStateAuthority) return;

			spawned = chronicle.NetworkManager.Spawn(prefab, transform.position, transform.rotation);
			spawned.AddComponent<RespawnTracker>().spawner = this;

			timer = spawnCooldown;
		}

	}
}
