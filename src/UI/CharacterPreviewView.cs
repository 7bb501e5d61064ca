using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The character preview pane (Figma "Character preview" / "Bodypart preview"):
    /// the shared render viewport (sized by <see cref="UiPreview"/>) with its
    /// rotate and framing controls. Drags and the control buttons rotate whoever
    /// registered as <see cref="Preview"/> — the lobby's customize pane ([87:921])
    /// or the account creator's appearance step ([333:341]). Framing changes only
    /// report the selected mode; the listener moves the world.
    /// </summary>
    [UxmlElement]
    public partial class CharacterPreviewView : VisualElement
    {
        /// <summary>
        /// A 100-pixel drag turns the preview 50 degrees; rightward drags give negative angles, see
        /// DragToDegrees.
        /// </summary>
        public const float DEGREES_PER_PIXEL = 0.5f;
        public const float STEP_DEGREES      = 30f;
        /// <summary>Style class shared with <see cref="MultiplayerMenu"/>'s tabs.</summary>
        public const string FRAMING_SELECTED = "multiplayerMenu_tab--selected";

        private const string TEXTURE         = "2D/Textures/Render Textures/LobbyCharacterPreview";
        /// <summary>3:4 — used when the render texture cannot be loaded.</summary>
        private const float PORTRAIT_ASPECT  = 0.75f;

        private readonly VisualElement viewport;
        private readonly VisualElement controls;
        private readonly Button rotateLeft, rotateRight;
        private readonly Button framingWhole, framingPart;
        private readonly float aspect;

        /// <summary>
        /// Starts at the enum's default value, which the constructor highlights before any binding
        /// runs.
        /// </summary>
        private PreviewFramingMode framingMode;
        private bool compact;
        private float lastX;
        /// <summary>
        /// Holds the one pointer that owns the current drag; moves from any other pointer are
        /// ignored.
        /// </summary>
        private int dragPointer = PointerId.invalidPointerId;

        public event System.Action<PreviewFramingMode> onFramingModeChanged;

        public ICharacterPreview Preview { get; set; }

        /// <summary>The control that should take focus when the view becomes active.</summary>
        public VisualElement FocusTarget => rotateLeft.Q<Button>();

        public PreviewFramingMode FramingMode => framingMode;

        /// <summary>Compact hides the controls row.</summary>
        [UxmlAttribute] public bool Compact
        {
            get => compact;
            set
            {
                compact = value;
                controls.style.display = value ? DisplayStyle.None : DisplayStyle.Flex;
                EnableInClassList("characterPreviewView--compact", value);
            }
        }

        public CharacterPreviewView()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/CharacterPreviewView/CharacterPreviewView")
                .CloneTree(this);
            AddToClassList("characterPreviewView");

            viewport       = this.Q<VisualElement>("Viewport");
            controls       = this.Q<VisualElement>("Controls");
            rotateLeft     = this.Q<Button>("RotateLeft");
            rotateRight    = this.Q<Button>("RotateRight");
            framingWhole   = this.Q<Button>("FramingWhole");
            framingPart    = this.Q<Button>("FramingPart");

            RenderTexture texture = Resources.Load<RenderTexture>(TEXTURE);
            // A texture of 1024x768 gives an aspect of about 1.33; a missing texture or a zero
            // height falls back to portrait and never divides by zero.
            aspect = texture != null && texture.height > 0
                ? (float) texture.width / texture.height
                : PORTRAIT_ASPECT;

            // Left turns by +30 degrees and right by -30, matching the sign a drag in that
            // direction produces.
            rotateLeft.clicked   += () => RotateStep(-1);
            rotateRight.clicked  += () => RotateStep(1);
            framingWhole.clicked += () => SelectFramingMode(PreviewFramingMode.WholeBody);
            framingPart.clicked  += () => SelectFramingMode(PreviewFramingMode.BodyPart);

            viewport.RegisterCallback<PointerDownEvent>(OnPointerDown);
            viewport.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            viewport.RegisterCallback<PointerUpEvent>(OnPointerUp);
            // Losing capture elsewhere ends the drag, so a later move cannot rotate with a stale
            // lastX.
            viewport.RegisterCallback<PointerCaptureOutEvent>(_ => dragPointer = PointerId.invalidPointerId);

            // Sizing can only be worked out after layout, so it reruns on every geometry change.
            RegisterCallback<GeometryChangedEvent>(_ => KeepPortrait());

            // Highlight the default mode — the binding applies it again later.
            SetFramingMode(framingMode);
        }

        /// <summary>Bookkeeping only — the caller owns the actual world move.</summary>
        public void SetFramingMode(PreviewFramingMode mode)
        {
            framingMode = mode;
            framingWhole.EnableInClassList(FRAMING_SELECTED, mode == PreviewFramingMode.WholeBody);
            framingPart .EnableInClassList(FRAMING_SELECTED, mode == PreviewFramingMode.BodyPart);
        }

        /// <summary>A user change: updates the highlight and reports the mode.</summary>
        public void SelectFramingMode(PreviewFramingMode mode)
        {
            // Reselecting the current mode neither re-raises the event nor makes the listener move
            // the world again.
            if (mode == framingMode) return;
            SetFramingMode(mode);
            onFramingModeChanged?.Invoke(mode);
        }

        /// <summary>Rotates the preview one discrete step (Figma ±30°).</summary>
        public void RotateStep(int direction) =>
            Preview?.Rotate(direction < 0 ? STEP_DEGREES : -STEP_DEGREES);

        /// <summary>Degrees for a horizontal drag of <paramref name="deltaX"/> pixels.</summary>
        public static float DragToDegrees(float deltaX) => -deltaX * DEGREES_PER_PIXEL;

        /// <summary>Arms the drag tracking without pointer capture — tests feed moves by hand.</summary>
        public void BeginDrag(int pointerId, float x)
        {
            dragPointer = pointerId;
            lastX       = x;
        }

        public void ContinueDrag(int pointerId, float x)
        {
            // Moves before BeginDrag, or after OnPointerUp resets the id, fall through here.
            if (pointerId != dragPointer) return;
            float deltaX = x - lastX;
            // lastX advances on every accepted move, so each rotation covers only the movement
            // since the previous event.
            lastX = x;
            // With no Preview registered, drags still update lastX but rotate nothing.
            if (deltaX != 0f) Preview?.Rotate(DragToDegrees(deltaX));
        }

        /// <summary>
        /// Keeps the viewport's aspect matching the render texture: the height
        /// left under the controls and the width left beside the siblings bound
        /// the viewport, which takes the largest fitting size.
        /// </summary>
        private void KeepPortrait()
        {
            // Compact mode hides the controls, so they take no height from the viewport.
            float near = compact
                ? 0f
                : controls.resolvedStyle.height + controls.resolvedStyle.marginTop + controls.resolvedStyle.marginBottom;
            float height = contentRect.height - near;
            // Before the first layout the content height can be NaN; sizing waits for a real
            // height.
            if (float.IsNaN(height) || height <= 0f) return;

            // Example: a height of 400 at aspect 0.75 gives 300, unless the row leaves less width;
            // flooring keeps whole pixels.
            float width = Mathf.Floor(Mathf.Min(height * aspect, WidthLeft()));
            if (width <= 0f) return;
            // Height is derived back from the floored width so the ratio holds; a width of 300 at
            // 0.75 gives 400.
            float fitHeight = Mathf.Floor(width / aspect);

            // Skip when the size is already applied, so the geometry change does not repeat.
            if (IsLength(viewport.style.width, width) && IsLength(viewport.style.height, fitHeight)) return;
            viewport.style.width  = width;
            viewport.style.height = fitHeight;
            // The element is pinned to the viewport's width so the parent row lays out around the
            // fitted column.
            style.width = width;
        }

        /// <summary>The preview's column in the parent's row: the space the
        /// parent has beyond the siblings' minimum widths. Defaults to unbounded
        /// when there is no parent.</summary>
        private float WidthLeft()
        {
            // With no parent nothing limits the width, and height alone decides the size.
            if (parent == null) return float.MaxValue;

            float width = parent.contentRect.width - resolvedStyle.marginLeft - resolvedStyle.marginRight;
            foreach (VisualElement sibling in parent.Children())
            {
                // Hidden siblings take no room, so they are not subtracted.
                if (sibling == this || sibling.resolvedStyle.display == DisplayStyle.None) continue;
                width -= sibling.resolvedStyle.minWidth.value + sibling.resolvedStyle.marginLeft + sibling.resolvedStyle.marginRight;
            }
            return width;
        }

        /// <summary>
        /// Only an explicit length counts; auto or unset styles always return false, so the size
        /// gets written.
        /// </summary>
        private static bool IsLength(StyleLength style, float value) =>
            style.keyword == StyleKeyword.Undefined && Mathf.Approximately(style.value.value, value);

        private void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button starts a drag.
            if (evt.button != 0) return;
            BeginDrag(evt.pointerId, evt.position.x);
            viewport.CapturePointer(dragPointer);
            // Stopping the event here keeps ancestors from acting on the press that started a
            // rotation.
            evt.StopPropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt) => ContinueDrag(evt.pointerId, evt.position.x);

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (evt.pointerId != dragPointer) return;
            // Capture may already be gone when the pointer comes up, so it is released only while
            // still held.
            if (viewport.HasPointerCapture(dragPointer)) viewport.ReleasePointer(dragPointer);
            dragPointer = PointerId.invalidPointerId;
        }
    }
}
