/*
 * Holds the color options for one color slot and applies the chosen color to a material's matching
 * shader property. A color is looked up by id or by index. An empty id or an index of -1 picks a
 * random entry. The selected entry is kept so its index can be read back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle
{
	[Serializable]
	public class CustomizableColor
	{
		public string id;
		public Color color;
	}

	[Serializable]
	public class CustomizableColorPalette
	{
		public CustomizableColorType type;

		public List<CustomizableColor> colors;

		/// <summary>
		/// Set only through SelectColor, and only to a color that was found.
		/// </summary>
		public CustomizableColor selectedColor { get; private set; }

		public void EnableColor(Material _mat, int _index)
		{
			SelectColor(_mat, GetColor(_index));
		}

		public void EnableColor(Material _mat, string _id)
		{
			SelectColor(_mat, GetColor(_id));
		}

		/// <summary>
		/// A color that was not found leaves both the selection and the material unchanged. A null
		/// material still records the selection.
		/// </summary>
		private void SelectColor(Material _mat, CustomizableColor? _color)
		{
			if (_color == null)
			{
				return;
			}

			selectedColor = _color;

			if (_mat != null)
			{
				// The property name comes from this palette's own type.
				_mat.SetColor(GetColorPropertyName(type), _color.color);
			}
		}

		public string GetColorPropertyName(CustomizableColorType _color)
		{
			switch (_color)
			{
				case CustomizableColorType.Hair:
					return "_Color_Hair";
				case CustomizableColorType.Skin:
					return "_Color_Skin";
				case CustomizableColorType.Primary:
					return "_Color_Primary";
				case CustomizableColorType.Secondary:
					return "_Color_Secondary";
				case CustomizableColorType.LeatherPrimary:
					return "_Color_Leather_Primary";
				case CustomizableColorType.LeatherSecondary:
					return "_Color_Leather_Secondary";
				case CustomizableColorType.BodyArt:
					return "_Color_BodyArt";
				case CustomizableColorType.MetalPrimary:
					return "_Color_Metal_Primary";
				case CustomizableColorType.MetalSecondary:
					return "_Color_Metal_Secondary";
				case CustomizableColorType.MetalDark:
					return "_Color_Metal_Dark";
			}
			// A type with no case here gives an empty property name.
			return "";
		}

		public int GetSelectedIndex()
		{
			if (selectedColor == null)
			{
				return -1;
			}

			// Returns -1 if the selected entry is no longer in the list.
			return colors.IndexOf(selectedColor);
		}

		public CustomizableColor? FindColor(string _id)
		{
			foreach(CustomizableColor c in colors)
			{
				if (c.id == _id)
				{
					return c;
				}
			}
			return null;
		}

		public CustomizableColor? GetColor(string _id)
		{
			// An empty id means a random color, or null when the palette is empty.
			if (_id == "")
			{
				if (colors.Count > 0)
				{
					return colors[UnityEngine.Random.Range(0, colors.Count)];
				}
				return null;
			}
			else
			{
				return FindColor(_id);
			}
		}

		public CustomizableColor? GetColor(int _index)
		{
			// With an empty palette, -1 is not replaced and fails the range check below, so the
			// result is null.
			if (_index == -1 && colors.Count > 0)
			{
				_index = UnityEngine.Random.Range(0, colors.Count);
			}

			if (_index < 0 || _index >= colors.Count)
			{
				return null;
			}

			return colors[_index];
		}
	}
}
