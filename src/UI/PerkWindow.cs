/*
 * Builds the perk list from a dictionary of perk id to state. Each time a new dictionary is
 * assigned, UpdateControl rebuilds every card. Each shown perk gets a PerkInfo card inside its
 * category's box. Category boxes are placed under a container for their root category, and that
 * container is registered with the category bar. Refresh only redraws the existing cards and
 * leaves the grouping as it is.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class PerkWindow : VisualElement, UIWindow
    {
        private VisualElement content;

        private Window window;

        private CategoryBar categoryBar;

        [UxmlAttribute]
        public new bool ShowWindow
        {
            get => window.ShowWindow;
            set {
                // A request to open is ignored while perks are hidden. Closing is always allowed,
                // and it clears focus first.
                if (value && !GameRules.showsPerks) return;
                if (!value) BlurFocus();

                window.ShowWindow = value;
            }
        }

        private Dictionary<int, PerkState> perks;

        public Dictionary<int, PerkState> PlayerPerks
        {
            get => perks;
            set {
                // Only a different dictionary instance causes a rebuild. Assigning the same
                // instance again does nothing, even if its contents have changed.
                if (perks == value) return;

                perks = value;
                
                UpdateControl();
            }   
        }

        public event Action onClose {
            // Handlers are attached directly to the inner Window, so this relies on the
            // constructor having already assigned window.
            add => window.onClose += value;
            remove => window.onClose -= value;
        }
        private List<PerkInfo> infos = new List<PerkInfo>();

        private Dictionary<Category, CategoryBox> categoryBoxes = new Dictionary<Category, CategoryBox>();
        private Dictionary<Category, VisualElement> categoryRoot = new Dictionary<Category, VisualElement>();

        private List<Category> categories = new List<Category>();

        /// <summary>
        /// Raised when the pilot wants to read a perk's research dossier.
        /// Carries the perk id and whether the open came from the keyboard.
        /// Forwarded from the child PerkInfo cards.
        /// </summary>
        public event Action<int, bool> onOpenResearch;

        public PerkWindow() : base()
        {
            // The template must be cloned first, because the Q lookups below search the cloned
            // tree.
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/PerkWindow/PerkWindow").CloneTree(this);

            window = this.Q<Window>("Window");
            content = this.Q<VisualElement>("Content");

            categoryBar = this.Q<CategoryBar>("Categories");

            window.onClose += BlurFocus;
                        
            // At this point perks is still null, so this call only clears the display and leaves
            // the window empty.
            UpdateControl();
        }

        public void Refresh()
        {
            infos.ForEach((i) => i.Refresh());
        }

        public void Close()
        {
            window.Close();
        }

        private void UpdateControl()
        {
            content.Clear();
            infos.Clear();

            categories.Clear();
            categoryBoxes.Clear();
            categoryRoot.Clear();

            categoryBar.ClearCategories();

            // With no perks, this return comes after the clearing above, so the window is left
            // blank.
            if (perks == null || perks.Count == 0) return;

            foreach (KeyValuePair<int, PerkState> perk in perks)
            {
                // A filtered-out perk gets no card, and it cannot create a category or a root.
                if (!GameRules.ShowsPerk(perk.Key)) continue;

                if (!categoryBoxes.ContainsKey(perk.Value.definition.category))
                {
                    CategoryBox categoryBox = new CategoryBox();
                    categoryBox.LabelText = perk.Value.definition.category.name;

                    categoryBoxes[perk.Value.definition.category] = categoryBox;

                    categories.Add(perk.Value.definition.category);
                }

                // Roots are created the first time a perk meets them, so the bar's entries follow
                // the order in which perks are enumerated.
                if(!categoryRoot.TryGetValue(perk.Value.definition.category.root, out VisualElement categoryRootElement))
                {
                    categoryRootElement = new VisualElement();

                    categoryRoot[perk.Value.definition.category.root] = categoryRootElement;

                    categoryBar.AddCategory(perk.Value.definition.category.root, categoryRootElement);
                }

                PerkInfo info = new PerkInfo();
                info.Perk = perk.Value;
                info.Perks = perks;

                if (GameRules.showsResearch)
                {
                    // The research handler is attached only if showsResearch is true when the
                    // window is rebuilt.
                    info.onClick += (PerkState perk, bool viaKeyboard) => onOpenResearch?.Invoke(perk.id, viaKeyboard);
                }
                infos.Add(info);

                categoryBoxes[perk.Value.definition.category].Add(info);
            }

            // Sorting orders the boxes within each root. The root containers are not sorted and
            // are added in the dictionary's enumeration order.
            categories.Sort((Category x, Category y) => x.CompareTo(y));
            
            foreach (Category cat in categories)
            {
                // This lookup cannot miss, because the loop above registers a category's root
                // whenever it registers the category.
                categoryRoot[cat.root].Add(categoryBoxes[cat]);
            }

            foreach (KeyValuePair<Category, VisualElement> rootCat in categoryRoot)
            {
                content.Add(rootCat.Value);
            }
        }

        /// <summary>
        /// Remove focus from whichever element currently holds it, provided
        /// that element lies inside this window.
        /// </summary>
        private void BlurFocus()
        {
            Focusable focused = focusController?.focusedElement;
            // If focusController is null, focused is null and nothing is blurred. The Contains
            // check leaves focus elsewhere in the UI untouched.
            if (focused is VisualElement visual && Contains(visual))
            {
                focused.Blur();
            }
        }
    }
}
