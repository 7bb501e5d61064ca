/*
 * Pairs a color slot with a palette color id to use as its default.
 */
using System;

namespace chronicle
{
	[Serializable]
	public class DefaultCustomizableColor
	{
		public CustomizableColorType part;
		public string id;
	}
}
