using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// One instance serves the whole UI: the static API goes through the last-awakened instance,
    /// and only one tooltip, owned by one caller, shows at a time.
    /// </summary>
    public class UI_Tooltip : MonoBehaviour
    {
        /// <summary>
        /// Pointer offset in panel units, flipped to the other side near the right or top edge.
        /// </summary>
        public Vector2 offset = new Vector2(4f, 4f);

        /// <summary>Gap between an ANCHORED tooltip and its registered element (pointer ones use <see cref="offset"/>).</summary>
        public float anchorGap = 8f;

        private static UI_Tooltip instance;

        private UnityEngine.UIElements.VisualElement ui;

        private Label text;
        private Label textRight; // Right-aligned second line (e.g., the "FROM ACCOUNT" provenance row)
        private UnityEngine.UIElements.VisualElement tt;
        // The shown custom-content container: a sibling of Text, shown instead of it while content is set.
        // Created at runtime - no UXML schema change.
        private UnityEngine.UIElements.VisualElement content;
        // The live owner + anchoring mode: repositioning follows the owner while shown, and
        // focus loss closes an anchored tooltip.
        private UnityEngine.UIElements.VisualElement caller;
        private bool anchored;
        // A live source: Refresh re-asks it so a shown tooltip keeps current.
        private System.Func<System.Collections.Generic.KeyValuePair<string, string>> source;
        // The same, CONTENT-valued: the custom-content channel's re-source half.
        private System.Func<UnityEngine.UIElements.VisualElement> contentSource;

        /// <summary>
        /// Setting this leaves the right line and content as they are; Show and ShowContent reset
        /// those themselves.
        /// </summary>
        public string TooltipText { get { return this.text.LabelText; } set { this.text.LabelText = value; } }

        public string TooltipTextRight
        {
            get { return this.textRight.LabelText; }
            set
            {
                this.textRight.LabelText = value;
                // An empty right line is hidden entirely so it takes no room in the layout.
                this.textRight.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public Vector2 TooltipPos
        {
            // Reads the inline left/bottom values; before the first write these are default
            // lengths, not a laid-out position.
            get { return new Vector2 (this.tt.style.left.value.value, this.tt.style.bottom.value.value); }
            set { this.tt.style.left = value.x; this.tt.style.bottom = value.y; }
        }

        public StyleLength TooltipY { get { return this.tt.style.bottom; } set { this.tt.style.bottom = value; } }
        public StyleLength TooltipX { get { return this.tt.style.left; } set { this.tt.style.left = value; } }

        /// <summary>Shows the tooltip following the pointer; any custom content shown is replaced.</summary>
        public static void SetTooltip(UnityEngine.UIElements.VisualElement _caller, string _text, string _textRight = null)
        {
            Show(_caller, _text, _textRight, false);
        }

        /// <summary>Shows the tooltip next to the caller (anchored to its bound rect) - keyboard-accessible.</summary>
        public static void SetTooltipAnchored(UnityEngine.UIElements.VisualElement _caller, string _text, string _textRight = null)
        {
            Show(_caller, _text, _textRight, true);
        }

        public static void UnsetTooltip(UnityEngine.UIElements.VisualElement _caller)
        {
            // The caller must own the shown tooltip: a departing caller must not take down a
            // DIFFERENT tooltip that registered meanwhile on another control.
            if (instance == null || instance.caller != _caller)
            {
                return;
            }

            instance.caller = null;
            instance.anchored = false;
            instance.source = null;
            instance.contentSource = null;
            // Hidden through visible, not display, so the tooltip keeps its layout size and the
            // next placement can measure it.
            instance.tt.visible = false;
            // Clear transient per-show state explicitly: SetTooltip never overwrites TooltipTextRight,
            // so without this a text-only tooltip reused after a two-line show keeps rendering the right line.
            instance.TooltipTextRight = null;
            // Putting the text pane back also empties the content pane, so ShownContent reports
            // null afterwards.
            instance.SetContent(null);
        }

        /// <summary>The element currently shown as custom content, or null.</summary>
        public static UnityEngine.UIElements.VisualElement ShownContent =>
            instance != null && instance.tt.visible && instance.content.childCount > 0
                ? instance.content[0] : null;

        /// <summary>
        /// Registers hover-AND-focus tooltips on a caller with CUSTOM content (a VisualElement tree), sourced
        /// at show time, so the detail is always live.
        /// </summary>
        public static void RegisterTooltip(UnityEngine.UIElements.VisualElement _caller, System.Func<UnityEngine.UIElements.VisualElement> _content)
        {
            // The source is kept with the shown content so Refresh can re-source it.
            RegisterCore(_caller, _anchored =>
            {
                // A null element shows nothing.
                var element = _content();
                // The builder runs on every enter/focus, so each show gets fresh content.
                if (element != null)
                    ShowContent(_caller, _content, element, _anchored);
            }, true);
        }

        /// <summary>Registers hover-AND-focus tooltips on a caller - shown on entry/focus, UnsetTooltip on exit/leave.
        /// The callback returns the string (right column null).</summary>
        public static void RegisterTooltip(UnityEngine.UIElements.VisualElement _caller, System.Func<string> _tooltipCallback)
        {
            // The string callback becomes a key/value pair with a null right line; a null string
            // therefore shows nothing.
            Register(_caller, () => new KeyValuePair<string, string>(_tooltipCallback(), null), true);
        }

        /// <summary>Same hover-AND-focus pairing, for a caller that also supplies the right line (e.g., "FROM ACCOUNT").</summary>
        public static void RegisterTooltip(UnityEngine.UIElements.VisualElement _caller, System.Func<KeyValuePair<string, string>> _tooltipCallback)
        {
            Register(_caller, _tooltipCallback, true);
        }

        /// <summary>
        /// Focus-ONLY registration: the tooltip opens on KEYBOARD FOCUS of the caller and never on hover -
        /// for controls that have their OWN hover readout. Pointer hovering stays tooltip-free while
        /// Tab focus keeps its help.
        /// </summary>
        public static void RegisterFocusTooltip(UnityEngine.UIElements.VisualElement _caller, System.Func<string> _tooltipCallback)
        {
            Register(_caller, () => new KeyValuePair<string, string>(_tooltipCallback(), null), false);
        }

        public static void RegisterFocusTooltip(UnityEngine.UIElements.VisualElement _caller, System.Func<KeyValuePair<string, string>> _tooltipCallback)
        {
            Register(_caller, _tooltipCallback, false);
        }

        /// <summary>
        /// Anchored show from a LIVE source, so a shown tooltip can be refreshed instead of
        /// freezing at show time. A null key shows nothing.
        /// </summary>
        public static void SetTooltipAnchored(UnityEngine.UIElements.VisualElement _caller, System.Func<KeyValuePair<string, string>> _source)
        {
            var tooltip = _source();
            // A null key shows nothing and leaves the current tooltip as it is.
            if (tooltip.Key != null)
            {
                Show(_caller, tooltip.Key, tooltip.Value, true, _source);
            }
        }

        /// <summary>
        /// Re-asks a shown tooltip's live source. The caller re-calls this whenever it changes content
        /// the source reads; a no-op for a non-live tooltip or one that does not belong to this caller.
        /// </summary>
        public static void Refresh(UnityEngine.UIElements.VisualElement _caller)
        {
            if (instance == null || instance.caller != _caller)
            {
                return;
            }

            // Content-sourced tooltips are checked first; Show and ShowContent each clear the
            // other source, so at most one is set.
            if (instance.contentSource != null)
            {
                // A content source that yields nothing clears the shown detail
                // instead of re-showing a stale one.
                var content = instance.contentSource();
                if (content == null)
                {
                    UnsetTooltip(_caller);
                    return;
                }
                // SetContent skips the rebuild when the same element comes back, so a source that
                // caches its element does not cause a re-add.
                instance.SetContent(content);
                return;
            }

            if (instance.source == null)
            {
                return;
            }

            // A null key means "no tooltip any more" - close it rather than keep a stale one.
            var tooltip = instance.source();
            if (tooltip.Key == null)
            {
                UnsetTooltip(_caller);
                return;
            }

            instance.TooltipText = tooltip.Key;
            instance.TooltipTextRight = tooltip.Value;
        }

        /// <summary>True while THIS caller's tooltip is the shown one.</summary>
        public static bool IsShownFor(UnityEngine.UIElements.VisualElement _caller)
        {
            return instance != null && instance.caller == _caller && instance.tt.visible;
        }

        private void Awake()
        {
            // The instance is set last, after every query and the content pane, so the static API
            // never sees a half-built tooltip.
            this.ui = this.GetComponent<UIDocument>().rootVisualElement;
            this.tt = this.ui.Q<UnityEngine.UIElements.VisualElement>("Tooltip");
            this.text = this.ui.Q<Label>("Text");
            this.textRight = this.ui.Q<Label>("TextRight");
            // The custom-content pane: created here so no UXML schema changes; Display.None when plain
            // text is shown. Picking is ignored so the pane never steals the hover.
            this.content = new UnityEngine.UIElements.VisualElement
            {
                name = "Content",
                pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
            };
            this.content.style.display = DisplayStyle.None;
            // Added inside the tooltip frame so it shares its placement and the visible flag.
            this.tt.Add(this.content);
            this.tt.visible = false;
            instance = this;
        }

        private void Update()
        {
            // Runs every frame even when hidden; RefreshPosition returns early while no caller is
            // set.
            this.RefreshPosition();
        }

        private static void Show(UnityEngine.UIElements.VisualElement _caller,
            string _text,
            string _textRight,
            bool _anchored,
            System.Func<KeyValuePair<string, string>> _source = null)
        {
            if (instance == null)
            {
                return;
            }

            // Any previous owner is replaced without being told; its later UnsetTooltip is ignored
            // by the owner check.
            instance.caller = _caller;
            instance.anchored = _anchored;
            instance.source = _source;
            instance.contentSource = null;
            instance.SetContent(null); // One window - a text show replaces custom content.
            instance.TooltipText = _text;
            instance.TooltipTextRight = _textRight;
            // Placed before it becomes visible, so it does not flash at the old position for a
            // frame.
            instance.RefreshPosition();
            instance.tt.visible = true;
        }

        // Shows CUSTOM content (a card detail) - placement through the same RefreshPosition.
        private static void ShowContent(UnityEngine.UIElements.VisualElement _caller, System.Func<UnityEngine.UIElements.VisualElement> _source, UnityEngine.UIElements.VisualElement _element, bool _anchored)
        {
            if (instance == null)
            {
                return;
            }

            instance.caller = _caller;
            instance.anchored = _anchored;
            instance.source = null;
            instance.contentSource = _source;
            // Cleared because the content replaces the text lines; otherwise a later text show
            // would inherit the old right line.
            instance.TooltipTextRight = null;
            instance.SetContent(_element);
            instance.RefreshPosition();
            instance.tt.visible = true;
        }

        // Swaps the shown window between plain text and one custom element (both sit in the same frame).
        private void SetContent(UnityEngine.UIElements.VisualElement _element)
        {
            if (_element == null)
            {
                content.Clear();
                content.style.display = DisplayStyle.None;
                text.style.display = DisplayStyle.Flex;
                return;
            }
            // The element is only re-added when it differs, which keeps its state and avoids a
            // detach/attach per refresh.
            if (content.childCount != 1 || content[0] != _element)
            {
                content.Clear();
                content.Add(_element);
            }
            content.style.display = DisplayStyle.Flex;
            text.style.display = DisplayStyle.None;
            // Only hidden here; a text show sets it again through TooltipTextRight.
            textRight.style.display = DisplayStyle.None; // Not a text line - Show resets it for later text shows.
        }

        // Shared body of both hover registrations: hovered guard (hover first, focus must not add a
        // duplicate), detach clears; onHover=false is the focus-only registration (hover untouched).
        private static void Register(UnityEngine.UIElements.VisualElement _caller, System.Func<KeyValuePair<string, string>> _tooltipCallback, bool _onHover)
        {
            RegisterCore(_caller, _anchored =>
            {
                var tooltip = _tooltipCallback();
                // The callback is kept as the live source, so Refresh can re-read it later.
                if (tooltip.Key != null) Show(_caller, tooltip.Key, tooltip.Value, _anchored, _tooltipCallback);
            }, _onHover);
        }

        private static void RegisterCore(UnityEngine.UIElements.VisualElement _caller, System.Action<bool> _show, bool _onHover)
        {
            // Per-caller state held in the closures: each registration has its own hovered flag.
            var hovered = false;

            _caller.RegisterCallback<PointerEnterEvent>((PointerEnterEvent evt) =>
            {
                hovered = true;
                // Focus-only registrations still track hovered so a focus while hovered does not
                // open a second tooltip.
                if (!_onHover) return;
                // Hover shows are pointer-following, not anchored.
                _show(false);
            }, TrickleDown.NoTrickleDown);

            _caller.RegisterCallback<PointerLeaveEvent>((PointerLeaveEvent evt) =>
            {
                hovered = false;
                if (_onHover) UnsetTooltip(_caller);
            }, TrickleDown.NoTrickleDown);

            _caller.RegisterCallback<FocusInEvent>((FocusInEvent evt) =>
            {
                // While the pointer is already over the caller, focus does not replace the pointer
                // tooltip with an anchored one.
                if (hovered) return; // The pointer is already over the caller.
                _show(true);
            }, TrickleDown.NoTrickleDown);

            _caller.RegisterCallback<FocusOutEvent>((FocusOutEvent evt) =>
            {
                // Close-on-focus-out is for anchored tooltips only - hover ones
                // still close on pointer-leave.
                if (instance != null && instance.anchored) UnsetTooltip(_caller);
            }, TrickleDown.NoTrickleDown);

            // A caller removed from the panel must not leave a dangling tooltip.
            _caller.RegisterCallback<DetachFromPanelEvent>((DetachFromPanelEvent evt) =>
            {
                hovered = false;
                // hovered is reset so a re-attached caller does not start out treating focus as
                // already hovered.
                UnsetTooltip(_caller);
            }, TrickleDown.NoTrickleDown);
        }

        private void RefreshPosition()
        {
            // No owner or no panel yet: the last written position is kept.
            if (this.caller == null || this.ui?.panel == null)
            {
                return;
            }

            // Visual-tree-free coordinate math in panel space.
            var rect = this.ui.panel.visualTree.worldBound;
            var panelSize = new Vector2(rect.width, rect.height);
            // A tooltip not yet laid out measures NaN - that must not persist into the written placement.
            var tooltipSize = new Vector2(this.tt.resolvedStyle.width, this.tt.resolvedStyle.height);
            // Zero size still places it: the clamp then only needs to keep the origin inside the
            // panel.
            if (float.IsNaN(tooltipSize.x) || float.IsNaN(tooltipSize.y)) tooltipSize = Vector2.zero;

            if (this.anchored)
            {
                this.TooltipPos = TooltipPlacement.Beside(this.caller.worldBound, this.anchorGap, tooltipSize, panelSize);
                return;
            }

            // Pointer tooltips follow the mouse; without a mouse they stay where they are.
            if (Mouse.current == null)
            {
                return;
            }

            // ScreenToPanel turns screen pixels into panel units; the result is named from-bottom
            // because TooltipPos writes style.bottom.
            var pointerFromBottom = RuntimePanelUtils.ScreenToPanel(this.ui.panel, Mouse.current.position.ReadValue());
            this.TooltipPos = TooltipPlacement.AtPointer(pointerFromBottom, this.offset, tooltipSize, panelSize);
        }
    }
}
