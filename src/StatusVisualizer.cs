using UnityEngine;
using System;
using System.Collections.Generic;
using chronicle;
using Fusion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	// Keeps one aura prefab instance per active status effect row of a unit,
	// reconciled against the unit's networked status buffer every tick.
	public class StatusVisualizer
	{
		/// <summary>
		/// Runs once per tick and keeps at most one aura per slot of the first 16 status slots,
		/// keyed by slot index.
		/// </summary>
		public void Tick(UnitBase _unit)
		{
			// Reconcile each slot against what we have spawned for it.
			for (int i = 0; i < 16; i++)
			{
				StatusNetworked _row = _unit.statusEffects[i];
				bool _active = !StatusMath.IsEmpty(_row);

				// A slot with no aura after a failed load or a missing prefab is retried on every
				// tick while the row stays active.
				bool _have = spawned.TryGetValue(i, out SpawnedAura _spawned);

				// Slot changed identity (expired or timed out, then a fresh
				// row landed in the same slot) — swap the prefab.
				if (_have && _active && !_spawned.Matches(_row))
				{
					// The instance may already be gone if the unit's hierarchy was torn down, so
					// the null check guards the destroy.
					if (_spawned.instance != null) UnityEngine.Object.Destroy(_spawned.instance);
					spawned.Remove(i);
					_have = false;
				}

				if (_active && !_have)
				{
					StatusDefinition _def = StatusCatalog.Get(_row.defId);
					if (_def != null && !string.IsNullOrEmpty(_def.auraPrefab))
					{
						GameObject _prefab = Resources.Load<GameObject>(_def.auraPrefab);
						if (_prefab != null)
						{
							// The aura is parented to the unit, so it follows the unit and is
							// destroyed along with it.
							GameObject _instance = UnityEngine.Object.Instantiate(_prefab, _unit.transform);
							spawned[i] = new SpawnedAura(_instance, _row.defId, _row.instanceId);
						}
					}
				}
				else if (!_active && _have)
				{
					if (_spawned.instance != null) UnityEngine.Object.Destroy(_spawned.instance);
					spawned.Remove(i);
				}
			}
		}

		// Destroys every aura instance this visualizer has spawned.
		public void Clear()
		{
			// Keys are gathered first because a dictionary cannot be changed while it is being
			// enumerated.
			stale.Clear();
			foreach (KeyValuePair<int, SpawnedAura> _item in spawned)
			{
				if (_item.Value.instance != null) UnityEngine.Object.Destroy(_item.Value.instance);
				stale.Add(_item.Key);
			}
			stale.ForEach((int _k) =>
			{
				spawned.Remove(_k);
			});
		}

		private readonly Dictionary<int, SpawnedAura> spawned = new Dictionary<int, SpawnedAura>();
		private readonly List<int> stale = new List<int>();

		/// <summary>
		/// Remembers which row an aura was made for, so a reused slot holding a new row is
		/// recognised.
		/// </summary>
		private readonly struct SpawnedAura
		{
			public readonly GameObject instance;
			public readonly byte defId;
			public readonly byte instanceId;

			public SpawnedAura(GameObject _instance, byte _defId, byte _instanceId)
			{
				instance = _instance;
				defId = _defId;
				instanceId = _instanceId;
			}

			/// <summary>
			/// A slot counts as unchanged only when both the definition id and the instance id are
			/// equal.
			/// </summary>
			public bool Matches(StatusNetworked _e)
			{
				return defId == _e.defId && instanceId == _e.instanceId;
			}
		}
	}
}
