/*
 * Builds a framed window control from a UXML template. Added children go into the cloned body
 * element. A GildedSurface shaped by that body draws the frame. The close button is moved into its
 * own frame, which has a second GildedSurface shaped by the button. ShowWindow and ShowClose both
 * feed UpdateControl, which shows or hides the body's parent and the close frame. Clicking the
 * button or calling Close toggles visibility, plays a sound only when hiding, and raises onClose.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class Window : VisualElement
    {
        /// <summary>
        /// Raised after every toggle, whether the window was hidden or shown again.
        /// </summary>
        public event Action onClose;

        static readonly bool GlowEnabled;

        VisualElement window;
        VisualElement glow;
        GildedSurface surface;
        Button closeBtn;
        VisualElement closeFrame;
        bool windowVisible = true;
        bool showCloseBtn;
        bool fixedSize;

        [UxmlAttribute]
        public bool ShowClose
        {
            get => showCloseBtn;
            set { showCloseBtn = value; UpdateControl(); }
        }

        [UxmlAttribute]
        public bool ShowWindow
        {
            get => windowVisible;
            set { windowVisible = value; UpdateControl(); }
        }

        /// <summary>
        /// Toggles the window_fixed class on the control.
        /// </summary>
        [UxmlAttribute]
        public bool FixedSize
        {
            get => fixedSize;
            set
            {
                fixedSize = value;
                EnableInClassList("window_fixed", fixedSize);
            }
        }

        /// <summary>
        /// Children land inside the panel body; the halo, the shaped surface
        /// and the floating close button stay the control's skin.
        /// </summary>
        public override VisualElement contentContainer => window;

        public Window()
        {
            // The constructor relies on this template containing elements named Window and
            // CloseButton; later steps use both without a null check.
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Window/Window");

            uxml.CloneTree(this);

            AddToClassList("window_halo");

            window = this.Q<VisualElement>("Window");

            if (GlowEnabled == true)
            {
                glow = new VisualElement
                {
                    name = "WindowGlow",
                    pickingMode = PickingMode.Ignore,
                };
                glow.AddToClassList("window_glow");

                // Inserted at physical index 0 so the glow sits beneath the surface, which then
                // goes in at index 1.
                hierarchy.Insert(0, glow);
            }

            surface = new GildedSurface(this, window, _index: GlowEnabled == true ? 1 : 0);
            surface.AddToClassList("window_surface");

            closeBtn = this.Q<Button>("CloseButton");
            closeBtn.clicked += ButtonClose_clicked;

            closeFrame = new VisualElement
            {
                name = "CloseFrame",
                pickingMode = PickingMode.Ignore,
            };
            closeFrame.AddToClassList("window_closeFrame");

            // The button is taken out of the template and placed in a frame added through
            // hierarchy, outside the body, so it stays part of the skin rather than the content.
            closeBtn.RemoveFromHierarchy();
            closeFrame.Add(closeBtn);
            hierarchy.Add(closeFrame);

            GildedSurface closeStructure = new GildedSurface(closeFrame, closeBtn);
            closeStructure.AddToClassList("window_closeSurface");

            // Applies the initial state: the body is shown, and the close frame is hidden because
            // showCloseBtn starts false.
            UpdateControl();
        }

        public void Close()
        {
            ButtonClose_clicked();
        }

        void UpdateControl()
        {
            // Hides the body's parent rather than the body itself. The close frame needs both
            // flags, so hiding the window also hides its close button.
            window.parent.style.display = windowVisible ? DisplayStyle.Flex : DisplayStyle.None;
            closeFrame.style.display = showCloseBtn && windowVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void ButtonClose_clicked()
        {
            // A toggle, not a plain hide: calling Close on a hidden window shows it again, and no
            // sound plays.
            windowVisible = !windowVisible;

            if (windowVisible == false)
            {
                AudioManager.PlayUISound(SfxManager.Instance?.menuBack, 1f);
            }

            UpdateControl();

            onClose?.Invoke();
        }
    }
}
