/*
 * Displays a category's icon as a selectable tab and reports presses to listeners. The constructor
 * clones a UXML template, then paints the category icon onto its "Tab" child and registers a
 * tooltip for it. It also wires mouse handlers that toggle a hover class. Selected only toggles
 * the active class, and the tab never selects itself. A mouse down raises onTabClick with the
 * current category, which may still be null.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>Compact selectable icon tab for category navigation.</summary>
	[UxmlElement]
	public partial class CategoryTab : VisualElement
	{
        private VisualElement tab;
        
        private Category category;
        public Category Category
        {
            get => category;
            set
            {
                if (category == value) return;
                // Assigning null stores it but leaves the previous icon in place, because
                // UpdateControl returns early on null.
                category = value;
                UpdateControl();
            }
        }

        public event System.Action<Category> onTabClick;

        private bool selected;
        public bool Selected
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                tab.EnableInClassList("categoryTab_active", selected);
            }
        }

		public CategoryTab()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Category/CategoryTab/CategoryTab").CloneTree(this);

            tab = this.Q<VisualElement>("Tab");

			// No category is set yet at construction, so this returns at once; the icon appears
			// once Category is assigned.
			UpdateControl();
            UI_Tooltip.RegisterTooltip(tab, ShowTooltip);

			RegisterCallback<MouseEnterEvent>(OnMouseEnter);
            RegisterCallback<MouseLeaveEvent>(OnMouseLeave);
			RegisterCallback<MouseDownEvent>(OnMouseDown);
        }

        /// <summary>
        /// Called when the tooltip shows, so it always reflects the current category.
        /// </summary>
        private string ShowTooltip()
        {
            return LabelManager.Translate(category?.name);
        }

        private void UpdateControl()
        {
            if (category == null) return;
            tab.style.backgroundImage = category?.icon;

        }

		private void OnMouseEnter(MouseEnterEvent evt) => tab.AddToClassList("categoryTab_hover");
        private void OnMouseLeave(MouseLeaveEvent evt) => tab.RemoveFromClassList("categoryTab_hover");
		private void OnMouseDown(MouseDownEvent evt) => onTabClick?.Invoke(category);
	}
}
