/*
 * Holds one gender's part categories, color palettes and preview regions, and one runtime copy of
 * the model material that they share. Every public call first runs Init, which makes that copy
 * lazily, and only in play mode. Color changes write into the copy, then push it onto the selected
 * part of every category. Part changes pass the copy to the part being shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle
{
	[Serializable]
	public class CustomizableGenderInfo
	{
		[Header("Data")]
		public CustomizableGender gender;
		[Tooltip("Where the lobby preview looks for this race and gender: four boxes in the Customizable's local space. Size zero: the whole model's renderers. Fill them with 'Compute preview regions from meshes', then adjust by hand.")]
		public CustomizablePreviewRegions previewRegions = new CustomizablePreviewRegions();
		public List<CustomizableCategory> categories;
		public List<CustomizableColorPalette> palettes;

		[Header("Internal")]
		[SerializeField]
		private Material modelMaterial;
		public Material material { get;  private set; }

		/// <summary>
		/// Applies four saved color ids in a fixed order. An empty id picks a random color from
		/// that palette.
		/// </summary>
		public void ReloadMaterial(string _hair, string _skin, string _primary, string _secondary)
		{
			Init();
			ChangeColor(CustomizableColorType.Hair, _hair);
			ChangeColor(CustomizableColorType.Skin, _skin);
			ChangeColor(CustomizableColorType.Primary, _primary);
			ChangeColor(CustomizableColorType.Secondary, _secondary);
		}

		public void ChangeColor(CustomizableColorType _color, int _index)
		{
			Init();
			CustomizableColorPalette? palette = FindColorPalette(_color);
			if (palette == null)
			{
				return;
			}

			palette.EnableColor(material, _index);
			// Reassigns the material to the selected parts, so a color change also reaches parts
			// that are already showing.
			RefreshMaterial();
		}

		public void ChangeColor(CustomizableColorType _color, string _id)
		{
			Init();
			CustomizableColorPalette? palette = FindColorPalette(_color);
			if (palette == null)
			{
				return;
			}

			palette.EnableColor(material, _id);
			RefreshMaterial();
		}

		public void RefreshMaterial()
		{
			Init();
			categories.ForEach(c => c.RefreshMaterial(material));
		}

		public void EnablePart(CustomizablePartType _part, int _index)
		{
			Init();
			CustomizableCategory? category = FindPart(_part);
			if (category == null)
			{
				return;
			}

			// Hides every part first, so an index that fails the range check leaves the category
			// showing nothing.
			category.DisableAll();
			category.Enable(_index, material);
		}

		public void EnablePart(CustomizablePartType _part, string _id)
		{
			Init();
			CustomizableCategory? category = FindPart(_part);
			if (category == null)
			{
				return;
			}

			// Only the previously selected part is hidden. An unknown id leaves the category as it
			// was.
			category.Enable(_id, material);
		}

		public CustomizableCategory? FindPart(CustomizablePartType _part)
		{
			return categories.Find(c => c.type == _part);
		}

		public CustomizableColorPalette? FindColorPalette(CustomizableColorType _type)
		{
			return palettes.Find(p => p.type == _type);
		}

		private void Init()
		{
			// Outside play mode, or with no model material, material stays null, and parts then
			// skip material assignment.
			if (material != null || Application.isPlaying == false || modelMaterial == null)
			{
				return;
			}

			material = new Material(modelMaterial);
		}
		
		/// <summary>
		/// After this, the next Init call makes a fresh copy from modelMaterial.
		/// </summary>
		internal void ReleaseMaterial()
		{
			if (Application.isPlaying && material != null)
			{
				UnityEngine.Object.Destroy(material);
			}
			material = null;
		}
	}
}
