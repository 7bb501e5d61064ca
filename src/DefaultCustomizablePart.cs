/*
 * Pairs a part category with a part id to use as its default.
 */
using System;

namespace chronicle
{
	[Serializable]
	public class DefaultCustomizablePart
	{
		public CustomizablePartType part;
		public string id;
	}
}
