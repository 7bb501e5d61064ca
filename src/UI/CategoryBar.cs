/*
 * A tab bar that keeps a sorted list of categories, each paired with a content element, and shows
 * only the selected one's content. Children added to this element go into the inner bar.
 * AddCategory ignores nulls and duplicates, re-sorts, selects the first category added, and
 * rebuilds every tab. Select and SelectById switch which content is displayed and which tab is
 * marked. Each layout change raises the enclosing Window's minimum height to fit the bar plus its
 * top offset above and below.
 */
namespace chronicle.UI
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class CategoryBar : VisualElement
    {
        VisualElement bar;
        GildedSurface surface;

        Category selected = null;
        readonly List<KeyValuePair<Category, VisualElement>> categories = new List<KeyValuePair<Category, VisualElement>>();
        readonly List<CategoryTab> tabs = new List<CategoryTab>();
        /// <summary>
        /// Starts at -1 so the first measured height is always applied.
        /// </summary>
        float appliedMinHeight = -1;

        public override VisualElement contentContainer => bar;

        public CategoryBar()
        {
            var visualTree = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Category/CategoryBar/CategoryBar");
            visualTree.CloneTree(this);

            bar = this.Q<VisualElement>("Bar");

            surface = new GildedSurface(this, bar);
            surface.AddToClassList("categoryBar_surface");
            RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);

            UpdateControl();
        }

        public void ClearCategories()
        {
            // The content elements are dropped from the list, but their display styles are left as
            // they were.
            categories.Clear();
            tabs.Clear();
            selected = null;
            bar.Clear();
        }

        public void AddCategory(Category _category, VisualElement _tab)
        {
            if (_category == null || _tab == null)
            {
                return;
            }
            foreach (KeyValuePair<Category, VisualElement> pair in categories)
            {
                if (pair.Key == _category)
                {
                    return;
                }
            }

            categories.Add(new KeyValuePair<Category, VisualElement>(_category, _tab));
            // Sorted by Category.CompareTo, so the tab order does not depend on the order of
            // adding.
            categories.Sort((x, y) => x.Key.CompareTo(y.Key));
            // Only the first category added is selected and shown; later ones start hidden even if
            // sorting puts them first.
            if (categories.Count == 1)
            {
                _tab.style.display = DisplayStyle.Flex;
                selected = _category;
            }
            else
            {
                _tab.style.display = DisplayStyle.None;
            }

            UpdateControl();
        }

        public Category Selected => selected;

        public bool SelectById(string _id)
        {
            if (string.IsNullOrEmpty(_id))
            {
                return false;
            }
            foreach (KeyValuePair<Category, VisualElement> pair in categories)
            {
                if (pair.Key.id == _id)
                {
                    Select(pair.Key);
                    return true;
                }
            }
            return false;
        }

        void UpdateControl()
        {
            bar.Clear();
            tabs.Clear();
            foreach (KeyValuePair<Category, VisualElement> pair in categories)
            {
                CategoryTab tab = new CategoryTab();
                tab.Category = pair.Key;
                tab.Selected = pair.Key == selected;
            
                // Tabs are rebuilt from scratch each time, so the click handlers on old tabs go
                // away with them.
                tab.onTabClick += Select;

                tabs.Add(tab);
                bar.Add(tab);
            }
        }

        void OnGeometryChanged(GeometryChangedEvent _evt)
        {
            Window window = GetFirstAncestorOfType<Window>();
            if (window == null)
            {
                return;
            }
            // The bar's top offset counts once above and once below. A NaN or negative offset
            // counts as zero, so height 40 with top 6 gives 40 + 12 = 52.
            float gap = resolvedStyle.top;
            if (float.IsNaN(gap) || gap < 0)
            {
                gap = 0f;
            }
            float height = layout.height + gap * 2f;
            // Changes under half a pixel are skipped so small jitter does not reassign the window
            // style on every geometry event.
            if (float.IsNaN(height) || Mathf.Abs(height - appliedMinHeight) < 0.5f)
            {
                return;
            }
            appliedMinHeight = height;
            window.style.minHeight = height;
        }

        void Select(Category _category)
        {
            // No membership check: a category not in the list hides all content and unmarks every
            // tab.
            selected = _category;
            foreach (KeyValuePair<Category, VisualElement> pair in categories)
            {
                pair.Value.style.display = pair.Key == _category ? DisplayStyle.Flex : DisplayStyle.None;
            }

            foreach (CategoryTab tab in tabs)
            {
                tab.Selected = tab.Category == _category;
            }
        }

    }
}
