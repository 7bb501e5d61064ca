/*
 * A UI Toolkit element that the user can drag with the primary pointer button. A press records the
 * start point and captures the pointer. A move past DRAG_THRESHOLD starts the drag if the start
 * hooks allow it: the element becomes the single static currentlyDraggedItem, and an optional
 * floating visual is added to the panel root. Later moves update hover on every registered
 * DragTarget and move the visual. Release removes the visual and offers the drop to every target.
 * If no target accepts it, the no-drop hooks run, and then the static is cleared.
 */
using UnityEngine.UIElements;
using UnityEngine;
using System;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class Draggable : VisualElement
    {
        /// <summary>
        /// Distance (panel px) the pointer must travel before a press becomes a drag.
        /// Below this it is treated as a click, so inventory slots stay clickable.
        /// </summary>
        public const float DRAG_THRESHOLD = 5f;

        /// <summary>
        /// Created by onCreateDragVisual at drag start and removed from the hierarchy on release;
        /// null means no visual.
        /// </summary>
        private VisualElement dragVisual;
        // Set on press, cleared when the pointer comes back up.
        private bool tryDrag = false;
        /// <summary>
        /// Panel-space press position, used for the threshold distance and for the visual's first
        /// placement.
        /// </summary>
        private Vector2 posStart = Vector2.zero;

        /// <summary>
        /// Only one drag exists at a time across all Draggables. It is set in InternalStartDrag and
        /// cleared at the end of OnPointerUp.
        /// </summary>
        public static Draggable currentlyDraggedItem { get; protected set; }

        [UxmlAttribute]
        public string draggableType { get; set; } = "";
        public object draggableData { get; set; }
        /// <summary>
        /// Subtracted from the pointer to place the visual's top-left corner; for example, pointer
        /// (100,50) with offset (10,5) gives left 90 and top 45.
        /// </summary>
        public Vector2 offset { get; set; } = Vector2.zero;

        public event Func<bool> onDragStart;
        public event Action onDragEndWithoutDrop;
        /// <summary>
        /// Returning null from the handler starts the drag without a floating visual.
        /// </summary>
        public event Func<Draggable, VisualElement> onCreateDragVisual;

        public Draggable()
        {
            this.RegisterCallback<PointerDownEvent>(OnPointerDown);
            this.RegisterCallback<PointerUpEvent>(OnPointerUp);
            this.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        }

        protected virtual bool OnDragStart()
        {
            // With no subscribers the drag is allowed. With several, the result of the last
            // handler invoked decides, as with any multicast delegate.
            return onDragStart == null || onDragStart();
        }

        protected virtual void OnDragMove(Vector2 _pos)
        {

        }

        protected virtual void OnDragEndWithoutDrop()
        {

        }

        /// <summary>
        /// On a veto tryDrag stays set, so every further move past the threshold asks the start
        /// hooks again.
        /// </summary>
        protected void InternalStartDrag(PointerMoveEvent _event)
        {
            if (!tryDrag)
            {
                return;
            }
            else if (!OnDragStart())
                return;

            currentlyDraggedItem = this;

            dragVisual = onCreateDragVisual?.Invoke(this);
            if (dragVisual != null)
            {
                dragVisual.style.position = Position.Absolute;
                // The visual is first placed at the press point, not the current pointer; the next
                // move brings it to the pointer.
                dragVisual.style.left = posStart.x - offset.x;
                dragVisual.style.top = posStart.y - offset.y;
                // Ignore keeps the floating visual from becoming the picked element under the
                // pointer.
                dragVisual.pickingMode = PickingMode.Ignore;
                // Added to the panel root so that absolute left/top are measured from the panel
                // origin.
                panel.visualTree.Add(dragVisual);
            }

            // Stops any other handlers from running for the move event that started the drag.
            _event.StopImmediatePropagation();
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button (0) arms a drag.
            if (evt.button != 0)
                return;

            posStart = evt.position;
            tryDrag = true;

            // Keep receiving move/up even when the pointer leaves the element, without
            // capturing the whole panel on mere press (which would swallow every click).
            this.CapturePointer(evt.pointerId);
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (evt.button != 0)
                return;

            tryDrag = false;
            // The capture is released on every primary release, whether or not a drag started.
            this.ReleasePointer(evt.pointerId);

            // A press that never passed the threshold ends here, as a plain click.
            if (currentlyDraggedItem != this)
                return;

            if (dragVisual != null)
            {
                dragVisual.RemoveFromHierarchy();
                dragVisual = null;
            }

            bool hit = false;

            // No early exit: every target is checked and the results are ORed, so any single hit
            // counts as a drop.
            DragTarget.dragTargets.ForEach(t =>
            {
                hit |= t.CheckHit(evt.position, this);
            });

            if (!hit)
            {
                OnDragEndWithoutDrop();
                onDragEndWithoutDrop?.Invoke();
            }

            currentlyDraggedItem = null;
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            if (currentlyDraggedItem != this)
            {
                // Press at (100,100): a move to (103,104) is 5 px away and starts the drag;
                // (103,103) is about 4.24 px and does not.
                if (tryDrag && Vector2.Distance(evt.position, posStart) >= DRAG_THRESHOLD)
                    InternalStartDrag(evt);
                else
                    return;

                // Reached when the start hooks vetoed the drag, so this move does nothing more.
                if (currentlyDraggedItem != this)
                    return;
            }

            // When the drag has just started, the same move event continues into hover checks and
            // visual placement.
            OnDragMove(evt.position);

            DragTarget.dragTargets.ForEach(t =>
            {
                t.CheckHover(evt.position, this);
            });

            if (dragVisual != null)
            {
                dragVisual.style.left = evt.position.x - offset.x;
                dragVisual.style.top = evt.position.y - offset.y;
            }
        }
    }
}
