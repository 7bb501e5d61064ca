/*
 * Describes pickable model pieces and the categories that group them. A part switches its
 * GameObjects on and off together and puts one material on their skinned mesh renderers. A
 * category keeps at most one selected part, hides it before showing a new one, and reapplies the
 * material to it on refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle
{
	[Serializable]
	public class CustomizablePart
	{
		public string id;
		public List<GameObject> gameObjects;

		[Tooltip("Offered on the Customize screen. Off keeps the option in the data - its id and place are the save and wire format - so a look that wears it still loads and shows, but no one can pick it any more.")]
		public bool selectable = true;

		public void SetActive(bool _active)
		{
			// Null entries in the list are skipped.
			gameObjects.ForEach(g => g?.SetActive(_active));
		}

		public void SetMaterial(Material _mat)
		{
			// Material assignment happens only in play mode and only with a material given.
			// Otherwise the renderers keep what they have.
			if (Application.isPlaying == false)
			{
				return;
			}

			if (_mat == null)
			{
				return;
			}

			foreach(GameObject go in gameObjects)
			{
				if (go == null)
				{
					continue;
				}
				SkinnedMeshRenderer sm = go.GetComponent<SkinnedMeshRenderer>();
				if (sm != null)
				{
					// Only GameObjects with a SkinnedMeshRenderer receive the material. Other
					// GameObjects are left as they are.
					sm.material = _mat;
				}
			}
		}
	}

	[Serializable]
	public class CustomizableCategory
	{
		public CustomizablePartType type;
		public bool hideInFPS;

		[Tooltip("The category may show nothing - no hat, no beard.")]
		public bool allowNone;
		public List<CustomizablePart> parts;

		public CustomizablePart selectedPart { get; private set; }

		public int GetSelectedIndex()
		{
			if (selectedPart != null)
			{
				return parts.IndexOf(selectedPart);
			}
			return -1;
		}

		public void DisableAll()
		{
			parts.ForEach(p => p.SetActive(false));
			selectedPart = null;
		}

		/// <summary>
		/// Returns false and keeps the current part when no part has this id.
		/// </summary>
		public bool Enable(string _id, Material _mat)
		{
			foreach (CustomizablePart p in parts)
			{
				if (p.id == _id)
				{
					selectedPart?.SetActive(false);
					p.SetMaterial(_mat);
					p.SetActive(true);
					selectedPart = p;
					return true;
				}
			}
			return false;
		}

		public bool Enable(int _index, Material _mat)
		{
			// -1 picks at random. With no parts, Random.Range(0, 0) returns 0, which fails the
			// range check, so the call returns false.
			if (_index == -1)
			{
				_index = UnityEngine.Random.Range(0, parts.Count);
			}

			if (_index < 0 || _index >= parts.Count)
			{
				return false;
			}

			selectedPart?.SetActive(false);
			selectedPart = parts[_index];
			selectedPart.SetMaterial(_mat);
			selectedPart.SetActive(true);
			return true;
		}

		public void RefreshMaterial(Material _mat)
		{
			selectedPart?.SetMaterial(_mat);
		}

		public CustomizablePart FindPart(string _id)
		{
			return parts.Find(p => p.id == _id);
		}

		/// <summary>
		/// Unselectable parts are still found by id through FindPart and Enable.
		/// </summary>
		public List<CustomizablePart> GetSelectableParts()
		{
			return parts.FindAll(p => p.selectable);
		}
	}
}
