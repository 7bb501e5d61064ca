// Stand-in for UI Toolkit's events: callbacks, trickle-down / at-target / bubble-up propagation, the event types the game uses.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements {
    public delegate void EventCallback<in TEventType>(TEventType _evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType _evt, TCallbackArgs _userArgs);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4 }
    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public static class PointerId {
        public static readonly int invalidPointerId = -1;
    }

    public interface IEventHandler {
        void SendEvent(EventBase _e);
        void HandleEvent(EventBase _evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract class EventBase : IDisposable {
        static long nextTypeId;
        protected static long RegisterEventType() => ++nextTypeId;

        public abstract long eventTypeId { get; }
        public long timestamp { get; private set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        /// <summary>Disabled elements on the path get none of this event (pointer, mouse, keyboard, navigation ...).</summary>
        internal bool skipDisabledElements;

        protected EventBase() { Init(); }

        protected virtual void Init() {
            timestamp = (long)(Time.realtimeSinceStartupAsDouble * 1000);
            target = null;
            currentTarget = null;
            propagationPhase = PropagationPhase.None;
            isPropagationStopped = isImmediatePropagationStopped = isDefaultPrevented = false;
            dispatch = false;
        }

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() {
        static readonly long typeId = RegisterEventType();
        public override long eventTypeId => typeId;

        /// <summary>
        /// Each call returns a new instance and Dispose does nothing; Unity takes events from a
        /// pool and Dispose returns them to it, so there a disposed event must not be used again.
        /// </summary>
        public static T GetPooled() => new T();
    }

    /// <summary>Carries an event along its path: trickle-down from the root, the target, bubble-up, then the target's default action.</summary>
    internal static class EventDispatcher {
        public static void Dispatch(EventBase _evt, VisualElement _target) {
            _evt.target ??= _target;
            var path = new List<VisualElement>();
            for (VisualElement p = _target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            _evt.dispatch = true;
            try {
                if (_evt.tricklesDown) {
                    _evt.propagationPhase = PropagationPhase.TrickleDown;
                    for (int i = path.Count - 1; i >= 0 && !_evt.isPropagationStopped; i--) Invoke(_evt, path[i], true, false);
                }
                if (!_evt.isPropagationStopped) {
                    _evt.propagationPhase = PropagationPhase.AtTarget;
                    Invoke(_evt, _target, true, true);
                }
                if (_evt.bubbles) {
                    _evt.propagationPhase = PropagationPhase.BubbleUp;
                    for (int i = 0; i < path.Count && !_evt.isPropagationStopped; i++) Invoke(_evt, path[i], false, true);
                }
                // isDefaultPrevented is never set true in this stub, which has no PreventDefault;
                // in Unity PreventDefault sets it and the default action is skipped. Unity also
                // runs a separate ExecuteDefaultActionAtTarget step, which this stub does not
                // have.
                if (!_evt.isDefaultPrevented && (!_evt.skipDisabledElements || _target.enabledInHierarchy)) {
                    _evt.propagationPhase = PropagationPhase.DefaultAction;
                    _evt.currentTarget = _target;
                    try { _target.ExecuteDefaultActionInternal(_evt); } catch (Exception e) { Debug.LogException(e); }
                }
            } finally {
                _evt.dispatch = false;
                _evt.propagationPhase = PropagationPhase.None;
                _evt.currentTarget = null;
            }
        }

        static void Invoke(EventBase _evt, VisualElement _element, bool _trickle, bool _bubble) {
            if (_evt.skipDisabledElements && !_element.enabledInHierarchy) return;
            _evt.currentTarget = _element;
            _element.callbacks?.Invoke(_evt, _trickle, _bubble);
        }
    }

    /// <summary>The callbacks registered on one element, in registration order.</summary>
    internal sealed class CallbackList {
        sealed class Entry { public Type type; public Delegate callback; public object userArgs; public TrickleDown phase; public Action<EventBase> invoke; public bool removed; }
        readonly List<Entry> entries = new();

        public bool Has(TrickleDown _phase) => entries.Exists(_e => _e.phase == _phase);

        public void Add(Type _type, Delegate _callback, object _userArgs, TrickleDown _phase, Action<EventBase> _invoke) {
            if (entries.Exists(_e => _e.type == _type && _e.callback.Equals(_callback) && _e.phase == _phase)) return;
            entries.Add(new Entry { type = _type, callback = _callback, userArgs = _userArgs, phase = _phase, invoke = _invoke });
        }

        public bool Remove(Type _type, Delegate _callback, TrickleDown _phase) {
            Entry e = entries.Find(_e => _e.type == _type && _e.callback.Equals(_callback) && _e.phase == _phase);
            if (e == null) return false;
            e.removed = true;
            entries.Remove(e);
            return true;
        }

        public void Invoke(EventBase _evt, bool _trickle, bool _bubble) {
            Type type = _evt.GetType();
            foreach (TrickleDown phase in new[] { TrickleDown.TrickleDown, TrickleDown.NoTrickleDown }) {
                if (phase == TrickleDown.TrickleDown && !_trickle || phase == TrickleDown.NoTrickleDown && !_bubble) continue;
                foreach (Entry e in entries.ToArray()) {
                    if (e.removed || e.phase != phase || e.type != type) continue;
                    try { e.invoke(_evt); } catch (Exception ex) { Debug.LogException(ex); }
                    if (_evt.isImmediatePropagationStopped) return;
                }
            }
        }
    }

    public abstract class CallbackEventHandler : IEventHandler {
        internal CallbackList callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> _callback, TrickleDown _useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new() {
            if (_callback == null) throw new ArgumentException("callback parameter is null");
            (callbacks ??= new CallbackList()).Add(typeof(TEventType), _callback, null, _useTrickleDown, _e => _callback((TEventType)_e));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> _callback, TUserArgsType _userArgs, TrickleDown _useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new() {
            if (_callback == null) throw new ArgumentException("callback parameter is null");
            (callbacks ??= new CallbackList()).Add(typeof(TEventType), _callback, _userArgs, _useTrickleDown, _e => _callback((TEventType)_e, _userArgs));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> _callback, TrickleDown _useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks?.Remove(typeof(TEventType), _callback, _useTrickleDown);

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> _callback, TrickleDown _useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => callbacks?.Remove(typeof(TEventType), _callback, _useTrickleDown);

        public abstract void SendEvent(EventBase _e);
        public virtual void HandleEvent(EventBase _evt) { }
        public bool HasTrickleDownHandlers() => callbacks != null && callbacks.Has(TrickleDown.TrickleDown);
        public bool HasBubbleUpHandlers() => callbacks != null && callbacks.Has(TrickleDown.NoTrickleDown);

        /// <summary>Runs after the callbacks along the path, on the target (controls react here).</summary>
        protected virtual void ExecuteDefaultAction(EventBase _evt) { }
        internal void ExecuteDefaultActionInternal(EventBase _evt) => ExecuteDefaultAction(_evt);
    }

    // ---- panel, geometry, style ----

    public interface IPanelChangedEvent { }

    public abstract class PanelChangedEventBase<T> : EventBase<T>, IPanelChangedEvent where T : PanelChangedEventBase<T>, new() {
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }
        public static T GetPooled(IPanel _originPanel, IPanel _destinationPanel) {
            T e = GetPooled();
            e.originPanel = _originPanel;
            e.destinationPanel = _destinationPanel;
            return e;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public static GeometryChangedEvent GetPooled(Rect _oldRect, Rect _newRect) {
            GeometryChangedEvent e = GetPooled();
            e.oldRect = _oldRect;
            e.newRect = _newRect;
            return e;
        }
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent> {
        public ICustomStyle customStyle => (currentTarget as VisualElement ?? target as VisualElement)?.customStyle;
    }

    // ---- values ----

    public interface IChangeEvent { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent {
        public ChangeEvent() { bubbles = true; tricklesDown = true; }
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T _previousValue, T _newValue) {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = _previousValue;
            e.newValue = _newValue;
            return e;
        }
    }

    // ---- focus ----

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new() {
        public Focusable relatedTarget { get; private set; }
        public FocusChangeDirection direction { get; private set; }
        /// <summary>
        /// The focus controller and the delegation flag are ignored here; Unity's focus events keep
        /// both.
        /// </summary>
        public static T GetPooled(IEventHandler _target, Focusable _relatedTarget, FocusChangeDirection _direction, FocusController _focusController, bool _bIsFocusDelegated = false) {
            T e = GetPooled();
            e.target = _target;
            e.relatedTarget = _relatedTarget;
            e.direction = _direction;
            return e;
        }
    }

    public class FocusChangeDirection {
        public static FocusChangeDirection unspecified { get; } = new FocusChangeDirection();
        public static FocusChangeDirection none { get; } = new FocusChangeDirection();
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { public FocusInEvent() { bubbles = true; tricklesDown = true; } }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { public FocusOutEvent() { bubbles = true; tricklesDown = true; } }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { tricklesDown = true; } }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { tricklesDown = true; } }

    // ---- pointer and mouse ----

    public interface IPointerEvent {
        int pointerId { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int button { get; }
        int pressedButtons { get; }
    }

    public interface IMouseEvent {
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        int button { get; }
        int pressedButtons { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new() {
        protected PointerEventBase() { bubbles = true; tricklesDown = true; skipDisabledElements = true; }

        public int pointerId { get; protected set; }
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public Vector3 position { get; protected set; }
        public Vector3 localPosition => currentTarget is VisualElement v ? (Vector3)v.WorldToLocal((Vector2)position) : position;
        public int clickCount { get; protected set; }
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;

        /// <summary>A pointer event at a panel position (what the start uses to press and click).</summary>
        public static T GetPooled(Vector3 _position, int _button = 0, int _pointerId = 0, int _clickCount = 1, EventModifiers _modifiers = EventModifiers.None) {
            T e = GetPooled();
            e.position = _position;
            e.button = _button;
            e.pressedButtons = _button >= 0 ? 1 << _button : 0;
            e.pointerId = _pointerId;
            e.clickCount = _clickCount;
            e.modifiers = _modifiers;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new() {
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }
        public static T GetPooled(IEventHandler _target, IEventHandler _relatedTarget, int _pointerId) {
            T e = GetPooled();
            e.target = _target;
            e.relatedTarget = _relatedTarget;
            e.pointerId = _pointerId;
            return e;
        }
    }

    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new() {
        protected MouseEventBase() { bubbles = true; tricklesDown = true; skipDisabledElements = true; }

        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public Vector2 mousePosition { get; protected set; }
        public Vector2 localMousePosition => currentTarget is VisualElement v ? v.WorldToLocal(mousePosition) : mousePosition;
        public int clickCount { get; protected set; }
        public EventModifiers modifiers { get; protected set; }

        /// <summary>A mouse event at a panel position (what the start uses).</summary>
        public static T GetPooled(Vector2 _mousePosition, int _button = 0, int _clickCount = 1, EventModifiers _modifiers = EventModifiers.None) {
            T e = GetPooled();
            e.mousePosition = _mousePosition;
            e.button = _button;
            e.pressedButtons = _button >= 0 ? 1 << _button : 0;
            e.clickCount = _clickCount;
            e.modifiers = _modifiers;
            return e;
        }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { public MouseEnterEvent() { bubbles = false; tricklesDown = true; } }
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { public MouseLeaveEvent() { bubbles = false; tricklesDown = true; } }

    public sealed class WheelEvent : MouseEventBase<WheelEvent> {
        public Vector3 delta { get; private set; }
        /// <summary>A wheel turn of _delta lines (positive y scrolls down).</summary>
        public static WheelEvent GetPooled(Vector3 _delta, Vector2 _mousePosition = default) {
            WheelEvent e = GetPooled(_mousePosition, -1, 0);
            e.delta = _delta;
            return e;
        }
    }

    // ---- keyboard ----

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new() {
        protected KeyboardEventBase() { bubbles = true; tricklesDown = true; skipDisabledElements = true; }

        public char character { get; protected set; }
        public KeyCode keyCode { get; protected set; }
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;

        public static T GetPooled(char _c, KeyCode _keyCode, EventModifiers _modifiers) {
            T e = GetPooled();
            e.character = _c;
            e.keyCode = _keyCode;
            e.modifiers = _modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    // ---- navigation ----

    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new() {
        protected NavigationEventBase() { bubbles = true; tricklesDown = true; skipDisabledElements = true; }
        public EventModifiers modifiers { get; protected set; }
    }

    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent> {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; private set; }
        public Vector2 move { get; private set; }

        public static NavigationMoveEvent GetPooled(Direction _direction, EventModifiers _modifiers = EventModifiers.None) {
            NavigationMoveEvent e = GetPooled();
            e.direction = _direction;
            e.modifiers = _modifiers;
            e.move = _direction switch {
                Direction.Left => Vector2.left, Direction.Right => Vector2.right,
                Direction.Up => Vector2.up, Direction.Down => Vector2.down, _ => Vector2.zero
            };
            return e;
        }
    }

    public sealed class TooltipEvent : EventBase<TooltipEvent> {
        public TooltipEvent() { bubbles = true; tricklesDown = true; }
        public string tooltip { get; set; }
        public Rect rect { get; set; }
    }
}
