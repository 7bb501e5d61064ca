/*
 * Builds a character sheet from the shown unit's stats dictionary. Each stat becomes a StatInfo
 * row inside a box for its category. Each root category becomes one page, registered with the
 * category bar and split into a left and right column. Setting Character, or a level-up of that
 * unit, clears everything and rebuilds it. A repeating timer pushes the network look to the
 * viewer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The character sheet: every stat of the shown unit laid out as category boxes, grouped by
    /// root category into two columns (placement from <see cref="CharacterWindowLayout"/>).
    /// The viewer, when set, shows the character's network look, refreshed on a timer.
    /// </summary>
    [UxmlElement]
    public partial class CharacterWindow : VisualElement, UIWindow
    {
        /// <summary>
        /// Period of the scheduled UpdateLook, so the look is re-pushed five times a second while
        /// the window is shown.
        /// </summary>
        private const long LOOK_TICK_MS = 200L;

        private VisualElement content;
        /// <summary>
        /// Each category maps to its one box; categoryRoot maps each root category to the page
        /// element handed to the category bar.
        /// </summary>
        private readonly Dictionary<Category, CategoryBox> categoryBoxes = new Dictionary<Category, CategoryBox>();
        private readonly Dictionary<Category, VisualElement> categoryRoot = new Dictionary<Category, VisualElement>();
        /// <summary>
        /// Distinct categories in first-seen order, sorted after all stats are placed.
        /// </summary>
        private readonly List<Category> categories = new List<Category>();
        private readonly List<StatInfo> infos = new List<StatInfo>();
        private Window window;
        private CategoryBar categoryBar;
        private UnitBase player;
        private CharacterViewer viewer;

        [UxmlAttribute]
        public bool ShowWindow { get => window.ShowWindow; set => window.ShowWindow = value; }
        public UnitBase Character
        {
            get => player;
            set
            {
                // Setting the same unit again would otherwise rebuild for nothing.
                if (player == value)
                    return;

                // Unhook the old unit before the swap, or its level-ups would keep rebuilding this
                // window.
                if (player != null)
                    player.onLevelUp -= Refresh;

                player = value;
                UpdateControl();
                UpdateLook();

                if (player != null)
                    player.onLevelUp += Refresh;
            }
        }
        public CharacterViewer Viewer
        {
            get => viewer;
            set
            {
                viewer = value;
                UpdateLook();
            }
        }

        public CharacterWindow()
        {
            // The tree must be cloned first, since the Q lookups below find only cloned named
            // children.
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/CharacterWindow/CharacterWindow").CloneTree(this);
            window = this.Q<Window>("Window");
            content = this.Q<VisualElement>("Content");
            categoryBar = this.Q<CategoryBar>("Categories");
            // With no unit set yet, this only clears the empty containers and returns.
            UpdateControl();
            // The timer keeps running; UpdateLook returns early while hidden or without a viewer.
            schedule.Execute(UpdateLook).Every(LOOK_TICK_MS);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            if (player != null)
                player.onLevelUp -= Refresh;
        }
        public void Refresh()
        {
            UpdateControl();
            UpdateLook();
        }

        public void Close()
        {
            window.Close();
        }
        public event Action onClose
        {
            add { window.onClose += value; }
            remove { window.onClose -= value; }
        }
        /// <summary>
        /// Only a UnitPlayer with a valid network Object is shown; any other unit leaves the
        /// viewer's look unchanged.
        /// </summary>
        private void UpdateLook()
        {
            if (viewer == null || !ShowWindow)
                return;

            UnitPlayer network = player as UnitPlayer;
            if (network == null || network.Object == null || !network.Object.IsValid)
                return;

            viewer.ShowLook(network.GetNetworkLook());
        }
        private void UpdateControl()
        {
            // Clear every container and map together so the maps never point at boxes or pages no
            // longer shown.
            content.Clear();
            infos.Clear();
            categories.Clear();
            categoryBoxes.Clear();
            categoryRoot.Clear();
            categoryBar.ClearCategories();

            if (player == null || player.statsDict == null || player.statsDict.Count == 0)
                return;

            // Copy to a list so stats can be ordered by ResistanceDisplayOrder's key instead of
            // dictionary order.
            List<KeyValuePair<int, Stat>> entries = new List<KeyValuePair<int, Stat>>(player.statsDict);
            entries.Sort((a, b) => ResistanceDisplayOrder.SortKey(a.Key).CompareTo(ResistanceDisplayOrder.SortKey(b.Key)));

            foreach (KeyValuePair<int, Stat> kv in entries)
            {
                // The first stat of a category creates its box; later stats of that category reuse
                // it.
                if (!categoryBoxes.ContainsKey(kv.Value.definition.category))
                {
                    CategoryBox categoryBox = new CategoryBox();
                    categoryBox.LabelText = kv.Value.definition.category.name;
                    categoryBoxes[kv.Value.definition.category] = categoryBox;
                    categories.Add(kv.Value.definition.category);
                }

                // Each root page is created once and registered with the category bar at that
                // moment.
                if (!categoryRoot.TryGetValue(kv.Value.definition.category.root, out VisualElement root))
                {
                    root = new VisualElement();
                    categoryRoot[kv.Value.definition.category.root] = root;
                    categoryBar.AddCategory(kv.Value.definition.category.root, root);
                }

                StatInfo info = new StatInfo();
                info.perksDict = player.perksDict;
                info.Stat = kv.Value;
                info.ValueType = StatValue.StatValueType.Value;

                infos.Add(info);
                categoryBoxes[kv.Value.definition.category].Add(info);
            }

            // Boxes are placed in the categories' own sort order, not in stat order.
            categories.Sort();

            Dictionary<Category, VisualElement[]> rootColumns = new Dictionary<Category, VisualElement[]>();

            foreach (Category category in categories)
            {
                if (!rootColumns.TryGetValue(category.root, out VisualElement[] columns))
                {
                    VisualElement columnPair = new VisualElement();
                    columnPair.AddToClassList("characterWindow_columns");
                    columns = new[] { new VisualElement(), new VisualElement() };
                    columns[0].AddToClassList("characterWindow_column");
                    columns[1].AddToClassList("characterWindow_column");
                    columns[1].AddToClassList("characterWindow_column--right");

                    columnPair.Add(columns[0]);
                    columnPair.Add(columns[1]);
                    categoryRoot[category.root].Add(columnPair);
                    rootColumns[category.root] = columns;
                }

                // Example: categories A (Left) and B (Right) under root R share one column pair on
                // R's page, with A in column 0 and B in column 1; any column other than Right goes
                // left.
                columns[CharacterWindowLayout.ColumnOf(category.id) == StatColumn.Right ? 1 : 0]
                    .Add(categoryBoxes[category]);
            }

            foreach (VisualElement[] columns in rootColumns.Values)
            {
                // A root with nothing in its right column drops that column instead of leaving an
                // empty one.
                if (columns[1].childCount == 0)
                    columns[1].RemoveFromHierarchy();
            }

            // Pages are added in the dictionary's enumeration order.
            foreach (KeyValuePair<Category, VisualElement> pair in categoryRoot)
            {
                content.Add(pair.Value);
            }
        }

    }
}
