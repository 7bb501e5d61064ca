/*
 * Builds a clickable card for one GameModeMap from a layout loaded by resource path, showing the
 * map's name and preview image. Assigning Map calls UpdateControl, which copies the map's name
 * into the label and sets its preview as the background, or clears the background if there is no
 * preview. Pointer callbacks on the inner element toggle a hover class and raise onClick with the
 * current map on a left-button press.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class MapInfo : VisualElement
    {
        VisualElement mapInfo;
        Label nameLabel;
        VisualElement preview;
        GameModeMap map;
        public GameModeMap Map
        {
            get => map;
            set
            {
                map = value;
                UpdateControl();
            }
        }

        public event Action<GameModeMap> onClick;

        public MapInfo()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Map/MapInfo/MapInfo")
                     .CloneTree(this);

            mapInfo = this.Q<VisualElement>("MapInfo");
            nameLabel = this.Q<Label>("Name");
            preview = this.Q<VisualElement>("Preview");

            UpdateControl();

            mapInfo.RegisterCallback<PointerDownEvent>(OnPointerDown);
            mapInfo.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            mapInfo.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        void UpdateControl()
        {
            // During construction no map is set yet, so nothing is drawn; setting Map to null
            // later returns here and leaves the previous name and image in place.
            if (map == null)
                return;

            nameLabel.LabelText = map.name;
            preview.style.backgroundImage = map.preview != null ? new StyleBackground(map.preview) : new StyleBackground(StyleKeyword.None);
        }

        void OnPointerDown(PointerDownEvent _evt)
        {
            if (_evt.button != (int)MouseButton.LeftMouse)
                return;
            
            onClick?.Invoke(map);
            // Stops the press from reaching any other handler, including later ones registered on
            // this same element.
            _evt.StopImmediatePropagation();
        }

        void OnPointerEnter(PointerEnterEvent _evt)
        {
            mapInfo.AddToClassList("mapInfo_hover");
        }

        void OnPointerLeave(PointerLeaveEvent _evt)
        {
            mapInfo.RemoveFromClassList("mapInfo_hover");
        }
    }
}
