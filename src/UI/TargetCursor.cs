using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The crosshair along the cast ray. Its geometry lives in a UXML template
    /// loaded from resources; this element only switches it between hidden, idle
    /// and valid-target states.
    /// </summary>
    [UxmlElement]
    public partial class TargetCursor : VisualElement
    {
        public const string CLASS = "targetCursor";

        /// <summary>Applied while the ray holds a valid target, so the crosshair can
        /// recolour without hiding.</summary>
        public const string CLASS_VALID = "targetCursor_valid";

        public TargetCursorState State { get; private set; } = TargetCursorState.Idle;

        public TargetCursor()
        {
            // Load returns null if the asset is missing, and CloneTree then throws, so the
            // template must sit at this Resources path.
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/TargetCursor/TargetCursor").CloneTree(this);
            AddToClassList(CLASS);
            // Every layer ignores the pointer, so the crosshair never becomes a
            // pick target of its own.
            this.Query().ForEach(e => e.pickingMode = PickingMode.Ignore);
            // The Query covers the root too, so this repeats that setting explicitly for the root
            // element.
            pickingMode = PickingMode.Ignore;
            focusable = false;
        }

        /// <summary>
        /// The crosshair shows only while the cursor is captured (an ungrabbed
        /// cursor's position is meaningless); then it is valid while the ray holds
        /// a target and idle otherwise.
        /// </summary>
        public static TargetCursorState StateFor(bool _cursorLocked, bool _hasTarget)
        {
            if (!_cursorLocked) return TargetCursorState.Hidden;
            return _hasTarget ? TargetCursorState.Valid : TargetCursorState.Idle;
        }

        public void SetState(TargetCursorState _state)
        {
            State = _state;
            // Hidden uses display none, so the crosshair takes up no layout space; Idle and Valid
            // both show it.
            style.display = _state == TargetCursorState.Hidden ? DisplayStyle.None : DisplayStyle.Flex;
            // The valid class is removed whenever the state is not Valid, so a hidden cursor comes
            // back idle.
            EnableInClassList(CLASS_VALID, _state == TargetCursorState.Valid);
        }
    }
}
