using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The panel title: an uppercase text and a divider. The divider's side
    /// margins are measured so that it stays centred on the enclosing
    /// window: recomputed on every layout change as 29 px minus the offset
    /// between the title's content box and the window's bounds.
    /// </summary>
    [UxmlElement]
    public partial class WindowTitle : VisualElement
    {
        const float MIN_CHANGE = 0.5f;

        public const float FRAME_WIDTH = 5f;

        public const float FRAME_GAP = 24f;

        readonly Label text;
        readonly VisualElement divider;

        float appliedLeft = float.NaN;
        float appliedRight = float.NaN;

        [UxmlAttribute(name = "Label")]
        public string LabelText
        {
            get => text.LabelText;
            set => text.LabelText = value;
        }

        public WindowTitle()
        {
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/WindowTitle/WindowTitle");

            uxml.CloneTree(this);

            AddToClassList("windowTitle");

            text = this.Q<Label>("Text");
            text.Uppercase = true;

            divider = this.Q<VisualElement>("Divider");

            this.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);

            focusable = false;

            RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }

        /// <summary>
        /// The divider's side margin: the 29 px inset minus the title's
        /// offset from the window edge, rounded to whole pixels.
        /// </summary>
        public static float DividerMargin(float _titleOffset)
        {
            // For example, a title content edge 5 px inside the window gives a margin of Round(29
            // - 5) = 24.
            return Mathf.Round(29f - _titleOffset);
        }

        void OnGeometryChanged(GeometryChangedEvent _evt)
        {
            UpdateDividerInset();
        }

        void UpdateDividerInset()
        {
            Window panel = GetFirstAncestorOfType<Window>();
            if (panel == null)
            {
                ClearMargins();
                return;
            }

            // The window's bounds in the title's own local space.
            Rect panelBounds = this.WorldToLocal(panel.worldBound);

            // Before the first layout the sizes are NaN or zero; the previously applied margins
            // are kept.
            if (float.IsNaN(panelBounds.width) || float.IsNaN(layout.width) || layout.width <= 0f)
            {
                return;
            }

            float contentLeft = resolvedStyle.borderLeftWidth + resolvedStyle.paddingLeft;
            float contentRight = layout.width - resolvedStyle.borderRightWidth - resolvedStyle.paddingRight;
            // Each offset is the distance from the window's edge to the title's content edge on
            // that side.
            float left = DividerMargin(contentLeft - panelBounds.xMin);
            float right = DividerMargin(panelBounds.xMax - contentRight);

            // Setting margins triggers another geometry change, so changes under half a pixel are
            // ignored to stop re-layout loops.
            if (float.IsNaN(appliedLeft) == false
                && Mathf.Abs(appliedLeft - left) < MIN_CHANGE
                && Mathf.Abs(appliedRight - right) < MIN_CHANGE)
            {
                return;
            }

            appliedLeft = left;
            appliedRight = right;

            divider.style.marginLeft = left;
            divider.style.marginRight = right;
        }

        void ClearMargins()
        {
            if (float.IsNaN(appliedLeft))
            {
                return;
            }

            appliedLeft = float.NaN;
            appliedRight = float.NaN;

            // Clearing the inline margins lets the stylesheet margins apply again.
            divider.style.marginLeft = StyleKeyword.Null;
            divider.style.marginRight = StyleKeyword.Null;
        }
    }
}
