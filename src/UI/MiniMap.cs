/*
 * Custom UI element that fills itself by cloning a Resources template when constructed.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class MiniMap : VisualElement
	{
		public MiniMap()
		{
			VisualTreeAsset template = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/MiniMap/MiniMap");
			template.CloneTree(this);
		}
	}
}
