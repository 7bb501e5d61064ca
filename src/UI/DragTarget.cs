/*
 * A UI Toolkit element that accepts drops from Draggable elements. Each instance adds itself to a
 * shared static list while attached to a panel. Draggable walks that list on every drag move
 * (CheckHover) and on release (CheckHit). Each check tests the pointer against the element's world
 * bounds. On a match or a change, the protected virtual hook runs first and the public event
 * second. Pointer enter and leave events on the element also raise the enter and leave hooks while
 * a drag is in progress.
 */
using UnityEngine.UIElements;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class DragTarget : VisualElement
    {
        /// <summary>
        /// worldBound is in panel space, the same space as the pointer positions that Draggable
        /// passes in.
        /// </summary>
        public Rect TargetArea
        {
            get => worldBound;
        }

        /// <summary>
        /// Updated only by CheckHover; the pointer enter and leave callbacks do not touch it.
        /// </summary>
        public bool hovered = false;

        public event Action<DragTarget, Draggable> onDrop;
        public event Action<DragTarget, Draggable> onDragEnter;
        public event Action<DragTarget, Draggable> onDragLeave;

        /// <summary>
        /// Shared by every instance and kept by the attach and detach callbacks, so only elements
        /// currently in a panel are hit-tested.
        /// </summary>
        public static List<DragTarget> dragTargets = new();

        public DragTarget()
        {
            this.RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            this.RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            this.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            this.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        public bool Contains(Vector2 _pos)
        {
            return TargetArea.Contains(_pos);
        }

        /// <summary>
        /// Returns true only when the position lies inside the bounds. Draggable calls this on
        /// every registered target, so overlapping targets each receive the drop.
        /// </summary>
        public bool CheckHit(Vector2 _pos, Draggable _item)
        {
            if (Contains(_pos))
            {
                OnDrop(_pos, _item);
                onDrop?.Invoke(this, _item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Edge-triggered. Moving from outside to inside raises enter once, further moves inside
        /// raise nothing, and the first move back outside raises leave.
        /// </summary>
        public void CheckHover(Vector2 _pos, Draggable _item)
        {
            //Hover
            if (!hovered)
            {
                if (Contains(_pos))
                {
                    hovered = true;
                    OnDragEnter(_item);
                    onDragEnter?.Invoke(this, _item);
                }
            }
            //Leave
            else if (hovered)
            {
                if (!Contains(_pos))
                {
                    hovered = false;
                    OnDragLeave(_item);
                    onDragLeave?.Invoke(this, _item);
                }
            }
        }

        protected virtual void OnDrop(Vector2 _pos, Draggable _item)
        {

        }

        protected virtual void OnDragEnter(Draggable _item)
        {

        }

        protected virtual void OnDragLeave(Draggable _item)
        {

        }

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            dragTargets.Add(this);
        }

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            dragTargets.Remove(this);
        }

        /// <summary>
        /// Reacts only while some Draggable is mid-drag. It does not consult or change hovered.
        /// </summary>
        void OnPointerEnter(PointerEnterEvent evt)
        {
            if (Draggable.currentlyDraggedItem != null)
            {
                OnDragEnter(Draggable.currentlyDraggedItem);
                onDragEnter?.Invoke(this, Draggable.currentlyDraggedItem);
            }
        }

        void OnPointerLeave(PointerLeaveEvent evt)
        {
            if (Draggable.currentlyDraggedItem != null)
            {
                OnDragLeave(Draggable.currentlyDraggedItem);
                onDragLeave?.Invoke(this, Draggable.currentlyDraggedItem);
            }
        }
    }
}
