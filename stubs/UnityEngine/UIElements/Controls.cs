// Stand-in for UI Toolkit's controls (Label, Button, fields, sliders, dropdown, scroll view, ...): their values, change events and click/submit handling; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements {
    public interface INotifyValueChanged<T> {
        T value { get; set; }
        void SetValueWithoutNotify(T _newValue);
    }

    public static class INotifyValueChangedExtensions {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> _control, EventCallback<ChangeEvent<T>> _callback) {
            if (!(_control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(_callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> _control, EventCallback<ChangeEvent<T>> _callback) {
            if (!(_control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(_callback);
            return true;
        }
    }

    public class TemplateContainer : VisualElement {
        public TemplateContainer() { }
        public TemplateContainer(string _templateId) { templateId = _templateId; }
        public string templateId { get; }
        public VisualTreeAsset templateSource { get; internal set; }
    }

    public class TextElement : VisualElement, INotifyValueChanged<string> {
        string textField = "";

        public virtual string text {
            get => textField;
            set => ((INotifyValueChanged<string>)this).value = value;
        }
        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value {
            get => textField;
            set {
                value ??= "";
                if (textField == value) return;
                if (panel != null) {
                    using ChangeEvent<string> evt = ChangeEvent<string>.GetPooled(textField, value);
                    evt.target = this;
                    textField = value;
                    LayoutChanged();
                    SendEvent(evt);
                } else { textField = value; LayoutChanged(); }
            }
        }

        public void SetValueWithoutNotify(string _newValue) {
            if (textField == (_newValue ?? "")) return;
            textField = _newValue ?? "";
            LayoutChanged();
        }
    }

    public class Label : TextElement {
        public Label() : this("") { }
        public Label(string _text) { text = _text; }
    }

    /// <summary>Clicks: a left-button ClickEvent on its target (or a submit the target forwards) calls clicked.</summary>
    public class Clickable : Manipulator {
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        public Clickable(Action _handler) { clicked = _handler; }
        public Clickable(Action<EventBase> _handler) { clickedWithEventInfo = _handler; }
        /// <summary>
        /// The delay and interval are ignored in this stub, so the handler runs once per click;
        /// Unity's Clickable given them calls the handler again and again while the pointer stays
        /// pressed.
        /// </summary>
        public Clickable(Action _handler, long _delay, long _interval) : this(_handler) { }

        /// <summary>
        /// Only ClickEvent is listened to here; Unity's Clickable follows mouse and pointer down,
        /// move and up itself, so sending just PointerDownEvent and PointerUpEvent gives no click
        /// in this stub.
        /// </summary>
        protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);
        protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);

        void OnClick(ClickEvent _evt) {
            if (_evt.button != (int)MouseButton.LeftMouse) return;
            Invoke(_evt);
        }

        internal void Invoke(EventBase _evt) {
            clickedWithEventInfo?.Invoke(_evt);
            clicked?.Invoke();
        }
    }

    public class Button : TextElement {
        Clickable clickableField;

        public Button() : this(null) { }
        public Button(Action _clickEvent) {
            focusable = true;
            clickable = new Clickable(_clickEvent);
        }

        public Clickable clickable {
            get => clickableField;
            set {
                if (clickableField != null && clickableField.target == this) this.RemoveManipulator(clickableField);
                clickableField = value;
                if (clickableField != null) this.AddManipulator(clickableField);
            }
        }

        public event Action clicked {
            add { if (clickableField == null) clickable = new Clickable(value); else clickableField.clicked += value; }
            remove { if (clickableField != null) clickableField.clicked -= value; }
        }


        protected override void ExecuteDefaultAction(EventBase _evt) {
            if (_evt is NavigationSubmitEvent) clickableField?.Invoke(_evt);
        }
    }

    public class Image : VisualElement {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
    }

    // ---- fields ----

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType> {
        TValueType valueField;

        protected BaseField(string _label) { focusable = true; label = _label; }

        public string label { get; set; }

        protected TValueType rawValue { get => valueField; set => valueField = value; }

        /// <summary>Setting a different value sends ChangeEvent when the field is on a panel, as Unity does.</summary>
        public virtual TValueType value {
            get => valueField;
            set {
                if (EqualityComparer<TValueType>.Default.Equals(valueField, value)) return;
                if (panel != null) {
                    using ChangeEvent<TValueType> evt = ChangeEvent<TValueType>.GetPooled(valueField, value);
                    evt.target = this;
                    SetValueWithoutNotify(value);
                    SendEvent(evt);
                } else SetValueWithoutNotify(value);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType _newValue) => valueField = _newValue;
    }

    public class TextField : BaseField<string> {
        public TextField() : this(null) { }
        public TextField(string _label) : this(_label, -1, false, false, '*') { }
        public TextField(int _maxLength, bool _multiline, bool _isPasswordField, char _maskChar) : this(null, _maxLength, _multiline, _isPasswordField, _maskChar) { }
        public TextField(string _label, int _maxLength, bool _multiline, bool _isPasswordField, char _maskChar) : base(_label) {
            maxLength = _maxLength;
            multiline = _multiline;
            isPasswordField = _isPasswordField;
            maskChar = _maskChar;
            SetValueWithoutNotify("");
        }

        public int maxLength { get; set; }
        public bool multiline { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }
        public bool isReadOnly { get; set; }
        public string text => value;

        /// <summary>The value is limited to maxLength characters (when maxLength is positive).</summary>
        public override string value {
            get => base.value;
            set => base.value = Limit(value);
        }

        public override void SetValueWithoutNotify(string _newValue) => base.SetValueWithoutNotify(Limit(_newValue));

        string Limit(string _s) {
            _s ??= "";
            return maxLength > 0 && _s.Length > maxLength ? _s.Substring(0, maxLength) : _s;
        }

    }

    public class Toggle : BaseField<bool> {
        public Toggle() : this(null) { }
        public Toggle(string _label) : base(_label) { }

        public string text { get; set; }

        protected override void ExecuteDefaultAction(EventBase _evt) {
            if (_evt is ClickEvent c && c.button == (int)MouseButton.LeftMouse || _evt is NavigationSubmitEvent) value = !value;
        }
    }

    public enum SliderDirection { Horizontal = 0, Vertical = 1 }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType> {
        TValueType low, high;

        protected BaseSlider(string _label, TValueType _start, TValueType _end, SliderDirection _direction, float _pageSize) : base(_label) {
            direction = _direction;
            pageSize = _pageSize;
            low = _start;
            high = _end;
            SetValueWithoutNotify(Clamp(rawValue));
        }

        public TValueType lowValue {
            get => low;
            set { low = value; SetValueWithoutNotify(rawValue); }
        }

        public TValueType highValue {
            get => high;
            set { high = value; SetValueWithoutNotify(rawValue); }
        }

        public SliderDirection direction { get; set; }
        /// <summary>
        /// Stored only in this stub; in Unity a click on the track beside the dragger moves the
        /// value by pageSize.
        /// </summary>
        public virtual float pageSize { get; set; }
        public bool showInputField { get; set; }
        /// <summary>
        /// Both are stored only here; in Unity showInputField adds a text field beside the slider
        /// and fill draws a filled bar.
        /// </summary>
        public bool fill { get; set; }

        public override TValueType value {
            get => base.value;
            set => base.value = Clamp(value);
        }

        /// <summary>Kept between lowValue and highValue (whichever way round they are).</summary>
        public override void SetValueWithoutNotify(TValueType _newValue) => base.SetValueWithoutNotify(Clamp(_newValue));

        TValueType Clamp(TValueType _v) {
            TValueType min = low.CompareTo(high) <= 0 ? low : high, max = low.CompareTo(high) <= 0 ? high : low;
            if (_v.CompareTo(min) < 0) return min;
            if (_v.CompareTo(max) > 0) return max;
            return _v;
        }
    }

    public class Slider : BaseSlider<float> {
        public Slider() : this(null) { }
        public Slider(string _label, float _start = 0f, float _end = 10f, SliderDirection _direction = SliderDirection.Horizontal, float _pageSize = 0f) : base(_label, _start, _end, _direction, _pageSize) { }
        public Slider(float _start, float _end, SliderDirection _direction = SliderDirection.Horizontal, float _pageSize = 0f) : this(null, _start, _end, _direction, _pageSize) { }
    }

    public class SliderInt : BaseSlider<int> {
        public SliderInt() : this(null) { }
        public SliderInt(string _label, int _start = 0, int _end = 10, SliderDirection _direction = SliderDirection.Horizontal, float _pageSize = 0f) : base(_label, _start, _end, _direction, _pageSize) { }
        public SliderInt(int _start, int _end, SliderDirection _direction = SliderDirection.Horizontal, float _pageSize = 0f) : this(null, _start, _end, _direction, _pageSize) { }
    }

    public class DropdownField : BaseField<string> {
        public DropdownField() : this(null) { }
        public DropdownField(string _label) : base(_label) { }
        public DropdownField(List<string> _choices, string _defaultValue) : this(null, _choices, _defaultValue) { }
        public DropdownField(string _label, List<string> _choices, string _defaultValue) : base(_label) {
            choices = _choices;
            SetValueWithoutNotify(_defaultValue);
        }
        public DropdownField(List<string> _choices, int _defaultIndex) : this(null, _choices, _defaultIndex) { }
        public DropdownField(string _label, List<string> _choices, int _defaultIndex) : base(_label) {
            choices = _choices;
            index = _defaultIndex;
        }

        public List<string> choices { get; set; } = new();

        /// <summary>The position of value in choices; setting it picks that choice (-1: none), with a ChangeEvent.</summary>
        public int index {
            get => choices == null || value == null ? -1 : choices.IndexOf(value);
            set => this.value = value >= 0 && choices != null && value < choices.Count ? choices[value] : null;
        }

        public string text => value;
    }

    public class ProgressBar : VisualElement, INotifyValueChanged<float> {
        float valueField;
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public string title { get; set; }

        public float value {
            get => valueField;
            set {
                if (valueField == value) return;
                if (panel != null) {
                    using ChangeEvent<float> evt = ChangeEvent<float>.GetPooled(valueField, value);
                    evt.target = this;
                    valueField = value;
                    SendEvent(evt);
                } else valueField = value;
            }
        }

        public void SetValueWithoutNotify(float _newValue) => valueField = _newValue;
    }

    /// <summary>A titled section whose content shows only while value (expanded) is true; a click on it toggles.</summary>
    public class Foldout : BindableElement, INotifyValueChanged<bool> {
        readonly VisualElement content = new VisualElement { name = "unity-content" };
        bool valueField = true;

        public Foldout() {
            focusable = true;
            hierarchy.Add(content);
        }

        public override VisualElement contentContainer => content;
        /// <summary>
        /// Only stored here; Unity's Foldout shows this text on a header Toggle it creates, and a
        /// click on that Toggle is what expands or collapses. This stub has no header and toggles
        /// only on a left click whose target is the Foldout itself.
        /// </summary>
        public string text { get; set; }

        public bool value {
            get => valueField;
            set {
                if (valueField == value) return;
                bool old = valueField;
                SetValueWithoutNotify(value);
                if (panel != null) {
                    using ChangeEvent<bool> evt = ChangeEvent<bool>.GetPooled(old, value);
                    evt.target = this;
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(bool _newValue) {
            valueField = _newValue;
            content.style.display = _newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }

        protected override void ExecuteDefaultAction(EventBase _evt) {
            if (_evt is ClickEvent c && c.button == (int)MouseButton.LeftMouse && c.target == this || _evt is NavigationSubmitEvent) value = !value;
        }
    }

    /// <summary>
    /// Empty in this stub; Unity's BindableElement carries bindingPath and binding for binding to
    /// serialized properties.
    /// </summary>
    public class BindableElement : VisualElement {
    }

    // ---- scrolling ----

    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }
    public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }

    /// <summary>A scroll bar: value between lowValue and highValue; valueChanged fires on every change.</summary>
    public class Scroller : VisualElement {
        float valueField, low, high;

        public Scroller() : this(0f, 0f, null) { }
        public Scroller(float _lowValue, float _highValue, Action<float> _valueChanged, SliderDirection _direction = SliderDirection.Vertical) {
            direction = _direction;
            low = _lowValue;
            high = _highValue;
            valueChanged += _valueChanged;
        }

        public event Action<float> valueChanged;
        public SliderDirection direction { get; set; }

        public float lowValue { get => low; set { low = value; this.value = valueField; } }
        public float highValue { get => high; set { high = value; this.value = valueField; } }

        public float value {
            get => valueField;
            set {
                float v = Mathf.Clamp(value, Mathf.Min(low, high), Mathf.Max(low, high));
                if (v == valueField) return;
                valueField = v;
                valueChanged?.Invoke(v);
            }
        }

        public void ScrollPageUp() => ScrollPageUp(1f);
        public void ScrollPageDown() => ScrollPageDown(1f);
        /// <summary>
        /// Pages by a fixed 20 units times the factor here; Unity's Scroller pages by its slider's
        /// pageSize instead.
        /// </summary>
        public void ScrollPageUp(float _factor) => value -= _factor * 20f;
        public void ScrollPageDown(float _factor) => value += _factor * 20f;
    }

    /// <summary>Content inside a viewport, moved by two scrollers; their range is the content's size beyond the viewport's.</summary>
    public class ScrollView : VisualElement {
        readonly VisualElement content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode _scrollViewMode) {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            content = new VisualElement { name = "unity-content-container" };
            content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller(0f, 0f, null, SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            verticalScroller = new Scroller(0f, 0f, null, SliderDirection.Vertical) { name = "unity-vertical-scroller" };
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            AddToClassList("unity-scroll-view");
            mode = _scrollViewMode;
            content.RegisterCallback<GeometryChangedEvent>(_ => UpdateScrollers());
            contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateScrollers());
            RegisterCallback<WheelEvent>(OnWheel);
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        /// <summary>
        /// Only stored here: changing mode after construction does not restyle or relayout the view
        /// as it does in Unity. OnWheel still reads it to choose which scrollers move.
        /// </summary>
        public ScrollViewMode mode { get; set; }
        /// <summary>
        /// Stored only; the horizontal scroller stays in the hierarchy whatever this says, whereas
        /// Unity shows or hides it by this setting.
        /// </summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;

        public Vector2 scrollOffset {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set {
                UpdateScrollers();
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        void UpdateScrollers() {
            Rect c = content.layout, v = contentViewport.layout;
            horizontalScroller.highValue = Mathf.Max(0f, c.width - v.width);
            verticalScroller.highValue = Mathf.Max(0f, c.height - v.height);
        }

        /// <summary>Scrolls so the child (anywhere below the content container) is inside the viewport.</summary>
        public void ScrollTo(VisualElement _child) {
            if (_child == null) throw new ArgumentNullException(nameof(_child));
            if (!content.Contains(_child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            UpdateScrollers();
            Rect view = contentViewport.layout;
            Rect at = _child.worldBound;
            Vector2 origin = content.worldBound.position;
            float top = at.y - origin.y, bottom = top + at.height;
            float left = at.x - origin.x, right = left + at.width;
            Vector2 offset = scrollOffset;
            if (top < offset.y) offset.y = top;
            else if (bottom > offset.y + view.height) offset.y = bottom - view.height;
            if (left < offset.x) offset.x = left;
            else if (right > offset.x + view.width) offset.x = right - view.width;
            scrollOffset = offset;
        }

        void OnWheel(WheelEvent _evt) {
            Vector2 before = scrollOffset;
            if (mode != ScrollViewMode.Horizontal) verticalScroller.value += _evt.delta.y * mouseWheelScrollSize;
            if (mode != ScrollViewMode.Vertical) horizontalScroller.value += _evt.delta.x * mouseWheelScrollSize;
            if (scrollOffset != before) _evt.StopPropagation();
        }
    }
}
