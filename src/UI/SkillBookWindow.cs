/*
 * Shows the player's visible skill definitions grouped into category boxes under their root
 * categories, and keeps the scroll position across rebuilds. Construction, Refresh and a changed
 * Player all reach UpdateControl, which passes SkillUnlocks.Visible into ShowSkills. ShowSkills
 * discards every element, rebuilds them and reselects the earlier category by id. A scroller
 * listener keeps lastScroll current while the viewport has height, and RestoreScroll reapplies it.
 * Clicking a definition raises onOpenSkillForge with that definition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem.UI;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillBookWindow : VisualElement, UIWindow
    {
        VisualElement content;
        Window window;
        [UxmlAttribute] public bool ShowWindow { get => window.ShowWindow; set => window.ShowWindow = value; }
        CategoryBar categoryBar;
        ScrollView scrollView;

        UnitPlayer player;
        public UnitPlayer Player
        {
            get => player;
            set
            {
                if (player == value) return;
                player = value;

                UpdateControl();
            }
        }

        public event Action onClose { add => window.onClose += value; remove => window.onClose -= value; }
        public event Action<SkillDefinition> onOpenSkillForge;

        List<SkillDefinitionInfo> infos = new List<SkillDefinitionInfo>();
        Dictionary<Category, CategoryBox> categoryBoxes = new Dictionary<Category, CategoryBox>();
        Dictionary<Category, VisualElement> categoryRoot = new Dictionary<Category, VisualElement>();
        List<Category> categories = new List<Category>();

        /// <summary>
        /// ShowSkills reads this before each rebuild and resets it to zero when the earlier
        /// category cannot be reselected.
        /// </summary>
        Vector2 lastScroll;
        /// <summary>
        /// Deferred restore handler, kept so that a newer restore can unregister a pending one.
        /// </summary>
        EventCallback<GeometryChangedEvent> pendingRestore;

        public SkillBookWindow()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/SkillBookWindow/SkillBookWindow").CloneTree(this);

            window = this.Q<Window>("Window");

            content = this.Q<VisualElement>("Content");
            categoryBar = this.Q<CategoryBar>("Categories");
            scrollView = this.Q<ScrollView>("ScrollView");
            // Offsets reported while the viewport has zero height are ignored, so they cannot
            // overwrite the remembered position.
            scrollView.verticalScroller.valueChanged += _ => { if (ShouldTrackScroll(scrollView.contentViewport.layout.height)) lastScroll = scrollView.scrollOffset; };

            UpdateControl();
        }

        public void Refresh() => UpdateControl();

        public void Close() => window.Close();

        public void ShowSkills(IEnumerable<SkillDefinition> _skills)
        {
            // Selection and offset are captured before the clearing below, so they survive the
            // rebuild; a null list returns with lastScroll untouched.
            string selected = categoryBar.Selected?.id;
            Vector2 offset = lastScroll;
            content.Clear();
            infos.Clear();
            categories.Clear();
            categoryBoxes.Clear();
            categoryRoot.Clear();
            categoryBar.ClearCategories();

            if (_skills == null) return;

            foreach (SkillDefinition s in _skills)
            {
                if (s.category == null) continue;

                if (!categoryBoxes.ContainsKey(s.category))
                {
                    CategoryBox box = new CategoryBox();
                    box.LabelText = s.category.name;
                    categoryBoxes[s.category] = box;
                    categories.Add(s.category);
                }

                // Categories that share a root share one container, and that container is
                // registered once with the category bar under that root.
                if (!categoryRoot.TryGetValue(s.category.root, out VisualElement root))
                {
                    root = new VisualElement();
                    categoryRoot[s.category.root] = root;
                    categoryBar.AddCategory(s.category.root, root);
                }

                SkillDefinitionInfo info = new SkillDefinitionInfo();
                info.AddToClassList("skillBookWindow_item");
                info.SkillDefinition = s;
                // Each lambda captures its own iteration's s, so every item reports its own
                // definition.
                info.onClick += () => onOpenSkillForge?.Invoke(s);
                infos.Add(info);
                categoryBoxes[s.category].Add(info);
            }

            // Boxes join their roots only after sorting, so inside each root they follow CompareTo
            // order rather than the order the skills arrived in.
            categories.Sort((x, y) => x.CompareTo(y));

            foreach (Category c in categories) categoryRoot[c.root].Add(categoryBoxes[c]);
            foreach (KeyValuePair<Category, VisualElement> group in categoryRoot) content.Add(group.Value);

            // If the earlier root id is found again, the saved offset is reapplied; otherwise the
            // offset belongs to a view that no longer exists and is dropped.
            if (categoryBar.SelectById(selected))
            {
                RestoreScroll(offset);
            }
            else
            {
                lastScroll = Vector2.zero;
            }
        }

        void UpdateControl()
        {
            if (player == null)
            {
                ShowSkills(null);
                return;
            }

            ShowSkills(SkillUnlocks.Visible(player.skillList, player.perksDict));
        }

        void RestoreScroll(Vector2 _offset)
        {
            // Zero is the default position, so there is nothing to restore.
            if (_offset == Vector2.zero) return;
            if (pendingRestore != null) scrollView.contentContainer.UnregisterCallback(pendingRestore);

            // Content that already has laid-out height takes the offset now. Freshly built content
            // has zero height until layout runs, so the offset waits for a one-shot
            // GeometryChangedEvent handler that removes itself.
            if (scrollView.contentContainer.layout.height > 0f)
            {
                pendingRestore = null;
                scrollView.scrollOffset = _offset;
                return;
            }

            pendingRestore = _ =>
            {
                scrollView.contentContainer.UnregisterCallback(pendingRestore);
                pendingRestore = null;
                scrollView.scrollOffset = _offset;
            };
            scrollView.contentContainer.RegisterCallback(pendingRestore);
        }

        public static bool ShouldTrackScroll(float _viewportHeight)
        {
            return _viewportHeight > 0f;
        }
    }
}
