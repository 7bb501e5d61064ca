using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class MapSelect : VisualElement
    {
        public const string ITEM_CLASS = "mapSelect_item";

        public const string SELECTED_CLASS = "mapSelect_selected";

        VisualElement content;
        ScrollView scroll;
        List<GameModeMap> maps;
        GameModeMap selectedMap;
        public List<GameModeMap> Maps
        {
            get => maps;
            set
            {
                maps = value;
                // Drops a selection that is not in the new list so no stale map counts as chosen
                // when cards are rebuilt.
                if (maps == null || !maps.Contains(selectedMap))
                    selectedMap = null;
                UpdateControl();
            }
        }

        /// <summary>
        /// The currently highlighted map card, or null for none. Syncs the visual only and
        /// never fires onSelect.
        /// </summary>
        public GameModeMap SelectedMap
        {
            get => selectedMap;
            set
            {
                // Setting the same map again is a no-op, and onSelect never fires here.
                if (selectedMap == value)
                    return;
                selectedMap = value;
                UpdateSelection();
            }
        }


        public override VisualElement contentContainer => content;

        /// <summary>
        /// The underlying scroll view.
        /// </summary>
        public ScrollView Scroll => scroll;

        /// <summary>
        /// Called with a card when it gains focus, to bring it into view. Defaults to
        /// scrolling the scroll view to the card; the host may replace it.
        /// </summary>
        public Action<VisualElement> ScrollIntoView { get; set; }


        public event Action<GameModeMap> onSelect;

        public MapSelect()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Map/MapSelect/MapSelect")
                     .CloneTree(this);

            content = this.Q<VisualElement>("MapSelectContent");
            scroll = this.Q<ScrollView>("ScrollView");
            
            scroll.mode = ScrollViewMode.Vertical;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

            ScrollIntoView = ScrollToCard;

            UpdateControl();
        }

        void UpdateControl()
        {
            // Every rebuild creates fresh cards, so focus and per-card handlers from the old list
            // go away with them.
            content.Clear();
            
            if (maps == null)
                return;
            
            foreach (GameModeMap m in maps)
            {
                MapInfo mapInfo = new MapInfo();

                content.Add(mapInfo);

                mapInfo.AddToClassList(ITEM_CLASS);
                
                // The selected class is added before the map is assigned; equality is by
                // reference.
                if (m == selectedMap)
                    mapInfo.AddToClassList(SELECTED_CLASS);

                mapInfo.Map = m;
                mapInfo.onClick += OnMapInfoClick;

                // Keyboard/controller focus needs a focusable target, and submit lives on NavigationSubmit.
                mapInfo.focusable = true;
                mapInfo.tabIndex = 0;
                mapInfo.RegisterCallback<NavigationSubmitEvent>(OnCardSubmit);
                mapInfo.RegisterCallback<FocusInEvent>(_ => ScrollIntoView?.Invoke(mapInfo));
                
                // Focus cards on press.
                mapInfo.RegisterCallback<PointerDownEvent>(_ => mapInfo.Focus(), TrickleDown.TrickleDown);
            }
        }

        void UpdateSelection()
        {
            foreach (VisualElement child in content.Children())
            {
                if (child is not MapInfo card)
                    continue;

                // A card without a map is never marked selected, even when selectedMap is also
                // null.
                card.EnableInClassList(SELECTED_CLASS, card.Map != null && card.Map == selectedMap);
            }
        }

        /// <summary>
        /// Scrolls the scroll view so _card is visible. A card whose layout hasn't landed yet
        /// waits for its geometry, and is only scrolled to if it is still focused by then.
        /// </summary>
        void ScrollToCard(VisualElement _card)
        {
            if (_card.panel == null)
                return;
            
            // A card not yet laid out reports NaN.
            if (!float.IsNaN(_card.layout.height) && _card.layout.height > 0f && !float.IsNaN(scroll.contentViewport.layout.height))
            {
                scroll.ScrollTo(_card);
                return;
            }

            // Self-removing handler so it runs only on the first geometry change after the card is
            // laid out.
            EventCallback<GeometryChangedEvent> once = null;
            once = _ =>
                {
                    _card.UnregisterCallback(once);

                    // Focus may have moved on by the time layout lands; only the card still
                    // focused is scrolled to, so a stale request does not pull the view away.
                    if (_card.panel != null && _card.focusController?.focusedElement == _card)
                        scroll.ScrollTo(_card);
                };

            _card.RegisterCallback(once);
        }

        void OnCardSubmit(NavigationSubmitEvent _evt)
        {
            // currentTarget is the card that registered the handler, while target may be a child
            // inside it.
            if (_evt.currentTarget is MapInfo card && card.Map != null)
            {
                OnMapInfoClick(card.Map);
                _evt.StopPropagation();
            }
        }

        void OnMapInfoClick(GameModeMap _map)
        {
            // The highlight is set before listeners hear the change, so they see SelectedMap
            // already matching.
            SelectedMap = _map;
            onSelect?.Invoke(_map);
        }
    }
}
