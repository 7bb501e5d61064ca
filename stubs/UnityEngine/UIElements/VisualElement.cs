// Stand-in for UI Toolkit's VisualElement and Focusable: the element tree, classes, enabled state, focus, panel attach/detach, styles, layout read-back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements {
    public abstract class Focusable : CallbackEventHandler {
        protected Focusable() { focusable = true; }

        public abstract FocusController focusController { get; }
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public virtual bool canGrabFocus => focusable;

        public virtual void Focus() {
            if (focusController == null) return;
            if (canGrabFocus) focusController.SwitchFocus(this);
        }

        public virtual void Blur() {
            if (focusController?.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class FocusController {
        public FocusController(IPanel _panel) { panel = _panel; }
        internal IPanel panel { get; }
        public Focusable focusedElement { get; private set; }

        /// <summary>Moves the focus, then tells both elements: FocusOut (old), FocusIn (new), Blur (old), Focus (new).</summary>
        internal void SwitchFocus(Focusable _next) {
            Focusable previous = focusedElement;
            if (previous == _next) return;
            focusedElement = _next;
            var old = previous is VisualElement p && p.panel == panel ? p : null;
            var now = _next as VisualElement;
            old?.SendEvent(FocusOutEvent.GetPooled(old, _next, FocusChangeDirection.unspecified, this));
            now?.SendEvent(FocusInEvent.GetPooled(now, previous, FocusChangeDirection.unspecified, this));
            old?.SendEvent(BlurEvent.GetPooled(old, _next, FocusChangeDirection.unspecified, this));
            now?.SendEvent(FocusEvent.GetPooled(now, previous, FocusChangeDirection.unspecified, this));
        }

        /// <summary>The focused element left the panel or can no longer hold focus: no one has it.</summary>
        internal void Drop(VisualElement _subtree) {
            if (focusedElement is VisualElement f && (f == _subtree || _subtree.Contains(f))) focusedElement = null;
        }
    }

    public class VisualElement : Focusable {
        // ---- tree ----
        readonly List<VisualElement> children = new();
        VisualElement hierarchyParent;
        VisualElement logicalParent;
        internal Panel elementPanel;

        // ---- state ----
        readonly List<string> classes = new();
        internal readonly InlineStyle inlineStyle = new();
        ResolvedStyle resolved;
        CustomStyle custom;
        Scheduler scheduler;
        internal Rect lastLayout;
        internal bool repaintDirty = true;
        internal bool customStyleDirty = true;
        bool enabledSelfField = true;
        /// <summary>A document root: its layout is its parent's (the panel's) whole area.</summary>
        internal bool fillsParent;

        public VisualElement() { focusable = false; }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => custom ??= new CustomStyle(this);
        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal readonly List<StyleSheet> styleSheetList = new();
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IPanel panel => elementPanel;
        public override FocusController focusController => elementPanel?.focusController;

        public override string ToString() => $"{GetType().Name} {name}";

        // ---- hierarchy ----
        public Hierarchy hierarchy => new Hierarchy(this);

        /// <summary>The element's own children, bypassing contentContainer.</summary>
        public readonly struct Hierarchy {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement _owner) { owner = _owner; }

            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int _index] => owner.children[_index];
            public VisualElement ElementAt(int _index) => owner.children[_index];
            public int IndexOf(VisualElement _element) => owner.children.IndexOf(_element);
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
            public void Add(VisualElement _child) => Insert(owner.children.Count, _child);

            public void Insert(int _index, VisualElement _child) {
                if (_child == null) throw new ArgumentException("Cannot insert null child");
                if (_child == owner) throw new ArgumentException("Cannot insert element as its own child");
                if (_child.hierarchyParent != null) {
                    if (_child.hierarchyParent == owner && owner.children.IndexOf(_child) < _index) _index--;
                    _child.hierarchyParent.hierarchy.Remove(_child);
                }
                // An index outside 0 to childCount is clamped, so inserting at 10 into three
                // children appends at 3; Unity throws ArgumentOutOfRangeException for an index
                // past childCount instead.
                owner.children.Insert(Math.Clamp(_index, 0, owner.children.Count), _child);
                LayoutChanged();
                _child.hierarchyParent = owner;
                _child.logicalParent = owner;
                if (owner.elementPanel != null) _child.SetPanel(owner.elementPanel);
            }

            public void Remove(VisualElement _child) {
                if (_child == null) throw new ArgumentException("Cannot remove null child");
                if (_child.hierarchyParent != owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(owner.children.IndexOf(_child));
            }

            public void RemoveAt(int _index) {
                VisualElement child = owner.children[_index];
                owner.children.RemoveAt(_index);
                LayoutChanged();
                child.hierarchyParent = null;
                child.logicalParent = null;
                if (child.elementPanel != null) child.SetPanel(null);
            }

            public void Clear() {
                while (owner.children.Count > 0) RemoveAt(owner.children.Count - 1);
            }

            public void Sort(Comparison<VisualElement> _comp) { owner.children.Sort(_comp); LayoutChanged(); }
        }

        public virtual VisualElement contentContainer => this;

        /// <summary>The logical parent: the element Add was called on (a ScrollView, not its content container).</summary>
        public VisualElement parent => logicalParent ?? hierarchyParent;

        public int childCount => contentContainer == this ? children.Count : contentContainer?.childCount ?? 0;
        public VisualElement this[int _key] => contentContainer == this ? children[_key] : contentContainer[_key];
        public VisualElement ElementAt(int _index) => this[_index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer?.Children() ?? Enumerable.Empty<VisualElement>();
        public int IndexOf(VisualElement _element) => contentContainer == this ? children.IndexOf(_element) : contentContainer?.IndexOf(_element) ?? -1;

        public void Add(VisualElement _child) => Insert(childCount, _child);

        public void Insert(int _index, VisualElement _element) {
            if (_element == null) throw new ArgumentException("Cannot insert null element");
            VisualElement c = contentContainer;
            if (c == this) hierarchy.Insert(_index, _element);
            else {
                if (c == null) throw new InvalidOperationException("You can't add directly to this VisualElement. Use hierarchy.Add() if you know what you're doing.");
                c.Insert(_index, _element);
            }
            _element.logicalParent = this;
        }

        public void Remove(VisualElement _element) {
            VisualElement c = contentContainer;
            if (c == this) hierarchy.Remove(_element);
            else c?.Remove(_element);
        }

        public void RemoveAt(int _index) {
            VisualElement c = contentContainer;
            if (c == this) hierarchy.RemoveAt(_index);
            else c?.RemoveAt(_index);
        }

        public void Clear() {
            VisualElement c = contentContainer;
            if (c == this) hierarchy.Clear();
            else c?.Clear();
        }

        public void RemoveFromHierarchy() => hierarchyParent?.hierarchy.Remove(this);

        /// <summary>True when _child is below this element (not the element itself).</summary>
        public bool Contains(VisualElement _child) {
            for (VisualElement p = _child?.hierarchyParent; p != null; p = p.hierarchyParent)
                if (p == this) return true;
            return false;
        }



        public void Sort(Comparison<VisualElement> _comp) { if (contentContainer == this) hierarchy.Sort(_comp); else contentContainer?.Sort(_comp); }

        public T GetFirstAncestorOfType<T>() where T : class {
            for (VisualElement p = hierarchyParent; p != null; p = p.hierarchyParent)
                if (p is T t) return t;
            return null;
        }

        public T GetFirstOfType<T>() where T : class => this as T ?? GetFirstAncestorOfType<T>();

        // ---- panel ----
        /// <summary>Moves this subtree onto _panel (or off any panel), sending DetachFromPanel / AttachToPanel to every element.</summary>
        internal void SetPanel(Panel _panel) {
            Panel old = elementPanel;
            if (old == _panel) return;
            var subtree = new List<VisualElement>();
            Collect(this, subtree);
            if (old != null) {
                old.focusController.Drop(this);
                foreach (VisualElement e in subtree)
                    if (e.elementPanel == old)
                        using (var evt = DetachFromPanelEvent.GetPooled(old, _panel)) { evt.target = e; e.SendEvent(evt); }
                foreach (VisualElement e in subtree) {
                    if (e.elementPanel != old) continue;
                    old.ReleaseCapturesOf(e);
                    e.scheduler?.Detach(old);
                    e.elementPanel = null;
                }
            }
            LayoutChanged();
            if (_panel == null) return;
            foreach (VisualElement e in subtree) {
                e.elementPanel = _panel;
                e.repaintDirty = true;
                e.customStyleDirty = true;
                e.scheduler?.Attach(_panel);
            }
            foreach (VisualElement e in subtree)
                if (e.elementPanel == _panel)
                    using (var evt = AttachToPanelEvent.GetPooled(old, _panel)) { evt.target = e; e.SendEvent(evt); }
        }

        internal static void Collect(VisualElement _root, List<VisualElement> _into) {
            _into.Add(_root);
            foreach (VisualElement c in _root.children) Collect(c, _into);
        }

        // ---- events ----
        public override void SendEvent(EventBase _e) {
            if (_e == null) return;
            EventDispatcher.Dispatch(_e, this);
        }

        // ---- classes ----
        public void AddToClassList(string _className) {
            if (string.IsNullOrEmpty(_className) || classes.Contains(_className)) return;
            classes.Add(_className);
        }
        public void RemoveFromClassList(string _className) => classes.Remove(_className);
        public void EnableInClassList(string _className, bool _enable) { if (_enable) AddToClassList(_className); else RemoveFromClassList(_className); }
        public bool ClassListContains(string _className) => classes.Contains(_className);
        public IEnumerable<string> GetClasses() => classes;

        // ---- enabled, visible ----
        public const string disabledUssClassName = "unity-disabled";
        public bool enabledInHierarchy {
            get {
                for (VisualElement e = this; e != null; e = e.hierarchyParent)
                    if (!e.enabledSelfField) return false;
                return true;
            }
        }

        public void SetEnabled(bool _value) {
            if (enabledSelfField == _value) return;
            enabledSelfField = _value;
            EnableInClassList(disabledUssClassName, !_value);
            if (!_value) elementPanel?.focusController.Drop(this);
        }

        public bool visible {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>This element and its ancestors are displayed (no display: none up the tree).</summary>
        internal bool displayedInHierarchy {
            get {
                for (VisualElement e = this; e != null; e = e.hierarchyParent)
                    if (e.resolvedStyle.display == DisplayStyle.None) return false;
                return true;
            }
        }

        public override bool canGrabFocus => focusable && elementPanel != null && enabledInHierarchy && displayedInHierarchy && visible;

        // ---- layout: a plain flow, as Yoga lays out elements no style sheet sizes (none are applied here) ----
        // An in-flow element follows its earlier siblings along its parent's flex direction (a column
        // unless set inline) and stretches across it; its own size is the inline one, else its content's
        // (its in-flow children, or its text at a fixed glyph size). Absolute elements sit at their inline
        // left/top. A scroll view's viewport is not sized by its content. Results are kept until something
        // that can move an element changes.
        static int layoutVersion;
        static Vector2Int layoutScreen;
        int layoutAt = -1, contentAt = -1;
        Rect layoutKept;
        Vector2 contentKept;

        /// <summary>Drops every kept layout: a style, the tree or a text changed.</summary>
        internal static void LayoutChanged() => layoutVersion++;

        static bool LayoutCurrent(int _at) {
            var screen = new Vector2Int(Screen.width, Screen.height);
            if (screen != layoutScreen) { layoutScreen = screen; layoutVersion++; }
            return _at == layoutVersion;
        }

        bool InFlow => resolvedStyle.display != DisplayStyle.None && resolvedStyle.position != Position.Absolute;

        /// <summary>An inline length in pixels (a percent counts as unset here, as it is while content is measured).</summary>
        float Px(string _name) => PxSet(_name, out float px) ? px : 0f;
        bool PxSet(string _name, out float _px) {
            bool set = inlineStyle.Has(_name, out StyleLength v) && v.value.unit != LengthUnit.Percent && !v.value.IsAuto() && !v.value.IsNone();
            _px = set ? v.value.value : 0f;
            return set;
        }
        float Edge(string _side) => Px("padding" + _side) + (inlineStyle.Has("border" + _side + "Width", out StyleFloat b) ? b.value : 0f);

        /// <summary>The element's own size with nothing stretching it: the inline size, else its content's, padding and border included.</summary>
        Vector2 ContentSize() {
            if (LayoutCurrent(contentAt)) return contentKept;
            float w = 0f, h = 0f;
            if (this is TextElement t && t.text.Length > 0) {
                string[] lines = t.text.Split('\n');
                float size = resolvedStyle.fontSize;
                // Text is measured at a fixed glyph box, whatever the font: two lines of 10 and 4
                // characters at font size 20 give 10 × 20 × 0.6 = 120 wide and 2 × 20 × 1.25 = 50
                // high, while Unity measures the font's real glyphs.
                w = lines.Max(_l => _l.Length) * size * 0.6f;
                h = lines.Length * size * 1.25f;
            }
            bool row = IsRow;
            // A scroll view's viewport takes the size it is given; its content overflows it (and scrolls).
            bool viewport = hierarchyParent is ScrollView sv && sv.contentViewport == this;
            foreach (VisualElement c in viewport ? Enumerable.Empty<VisualElement>() : children.Where(_c => _c.InFlow)) {
                Vector2 cs = c.ContentSize();
                float cw = cs.x + c.Px("marginLeft") + c.Px("marginRight"), ch = cs.y + c.Px("marginTop") + c.Px("marginBottom");
                if (row) { w += cw; h = Mathf.Max(h, ch); } else { w = Mathf.Max(w, cw); h += ch; }
            }
            w += Edge("Left") + Edge("Right");
            h += Edge("Top") + Edge("Bottom");
            if (PxSet("width", out float iw)) w = iw;
            if (PxSet("height", out float ih)) h = ih;
            contentKept = new Vector2(Mathf.Max(w, Px("minWidth")), Mathf.Max(h, Px("minHeight")));
            contentAt = layoutVersion;
            return contentKept;
        }

        bool IsRow => resolvedStyle.flexDirection == FlexDirection.Row || resolvedStyle.flexDirection == FlexDirection.RowReverse;

        /// <summary>The element's rectangle in its parent; the panel root is the screen.</summary>
        public Rect layout {
            // The rectangle is worked out when it is read, from inline styles only, so style
            // sheets never change it; in Unity, layout returns the rectangle from the last layout
            // pass, where style sheets do apply.
            get {
                if (LayoutCurrent(layoutAt)) return layoutKept;
                layoutKept = ComputeLayout();
                layoutAt = layoutVersion;
                return layoutKept;
            }
        }

        Rect ComputeLayout() {
            if (elementPanel != null && elementPanel.visualTree == this) return new Rect(0, 0, Screen.width, Screen.height);
            Rect p = hierarchyParent?.layout ?? new Rect(0, 0, Screen.width, Screen.height);
            if (fillsParent) return new Rect(0, 0, p.width, p.height);
            if (resolvedStyle.display == DisplayStyle.None) return new Rect(0, 0, 0, 0);
            Vector2 own = ContentSize();
            bool hasW = inlineStyle.Has("width", out StyleLength sw), hasH = inlineStyle.Has("height", out StyleLength sh);
            float w = hasW ? ResolveLength(sw.value, true) : own.x;
            float h = hasH ? ResolveLength(sh.value, false) : own.y;
            float x = inlineStyle.Has("left", out StyleLength sl) ? ResolveLength(sl.value, true) : 0f;
            float y = inlineStyle.Has("top", out StyleLength st) ? ResolveLength(st.value, false) : 0f;
            VisualElement parentElement = hierarchyParent;
            if (parentElement != null && InFlow) {
                bool row = parentElement.IsRow;
                Align align = resolvedStyle.alignSelf == Align.Auto ? parentElement.resolvedStyle.alignItems : resolvedStyle.alignSelf;
                float inset = parentElement.Edge(row ? "Top" : "Left") + parentElement.Edge(row ? "Bottom" : "Right");
                if (align == Align.Stretch && row && !hasH) h = p.height - inset - Px("marginTop") - Px("marginBottom");
                if (align == Align.Stretch && !row && !hasW) w = p.width - inset - Px("marginLeft") - Px("marginRight");
                float along = parentElement.Edge(row ? "Left" : "Top");
                foreach (VisualElement c in parentElement.children) {
                    if (c == this) break;
                    if (!c.InFlow) continue;
                    Rect r = c.layout;
                    along += row ? c.Px("marginLeft") + r.width + c.Px("marginRight") : c.Px("marginTop") + r.height + c.Px("marginBottom");
                }
                if (row) { x += along + Px("marginLeft"); y += parentElement.Edge("Top") + Px("marginTop"); }
                else { y += along + Px("marginTop"); x += parentElement.Edge("Left") + Px("marginLeft"); }
            }
            if (inlineStyle.Has("minWidth", out StyleLength mw)) w = Mathf.Max(w, ResolveLength(mw.value, true));
            if (inlineStyle.Has("minHeight", out StyleLength mh)) h = Mathf.Max(h, ResolveLength(mh.value, false));
            return new Rect(x, y, Mathf.Max(0f, w), Mathf.Max(0f, h));
        }

        internal float ResolveLength(Length _length, bool _horizontal) {
            if (_length.IsAuto() || _length.IsNone()) return 0f;
            if (_length.unit != LengthUnit.Percent) return _length.value;
            Rect p = hierarchyParent?.layout ?? new Rect(0, 0, Screen.width, Screen.height);
            return (_horizontal ? p.width : p.height) * _length.value / 100f;
        }

        public Rect contentRect {
            get {
                Rect l = layout;
                IResolvedStyle s = resolvedStyle;
                float left = s.paddingLeft + s.borderLeftWidth, top = s.paddingTop + s.borderTopWidth;
                return new Rect(left, top,
                    Mathf.Max(0f, l.width - left - s.paddingRight - s.borderRightWidth),
                    Mathf.Max(0f, l.height - top - s.paddingBottom - s.borderBottomWidth));
            }
        }



        public Rect worldBound {
            get {
                // Only the ancestors' layout offsets are added up; Unity's worldBound also applies
                // each element's transform (translate, rotate, scale), so the two differ for any
                // element with a transform.
                Rect l = layout;
                Vector2 origin = hierarchyParent != null ? hierarchyParent.worldBound.position : Vector2.zero;
                return new Rect(origin.x + l.x, origin.y + l.y, l.width, l.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 _p) => _p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 _p) => _p + worldBound.position;
        public Rect WorldToLocal(Rect _r) { Vector2 o = worldBound.position; return new Rect(_r.x - o.x, _r.y - o.y, _r.width, _r.height); }
        public Rect LocalToWorld(Rect _r) { Vector2 o = worldBound.position; return new Rect(_r.x + o.x, _r.y + o.y, _r.width, _r.height); }
        public Vector2 ChangeCoordinatesTo(VisualElement _dest, Vector2 _point) => _dest.WorldToLocal(LocalToWorld(_point));
        public Rect ChangeCoordinatesTo(VisualElement _dest, Rect _rect) => _dest.WorldToLocal(LocalToWorld(_rect));


        // ---- drawing (nothing is drawn; generateVisualContent still runs on repaint) ----
        public void MarkDirtyRepaint() => repaintDirty = true;

        // ---- UXML ----
        [Serializable]
        public class UxmlSerializedData : UnityEngine.UIElements.UxmlSerializedData {
            public override object CreateInstance() => new VisualElement();
        }
    }

    public readonly struct VisualElementStyleSheetSet {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement _owner) { owner = _owner; }
        public int count => owner.styleSheetList.Count;
        public StyleSheet this[int _index] => owner.styleSheetList[_index];
        public void Add(StyleSheet _styleSheet) {
            if (_styleSheet == null) throw new ArgumentNullException(nameof(_styleSheet));
            if (!owner.styleSheetList.Contains(_styleSheet)) owner.styleSheetList.Add(_styleSheet);
        }
        public bool Remove(StyleSheet _styleSheet) => owner.styleSheetList.Remove(_styleSheet);
        public bool Contains(StyleSheet _styleSheet) => owner.styleSheetList.Contains(_styleSheet);
        public void Clear() => owner.styleSheetList.Clear();
    }

    public interface IManipulator {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator {
        VisualElement targetField;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
        public VisualElement target {
            get => targetField;
            set {
                if (targetField != null) UnregisterCallbacksFromTarget();
                targetField = value;
                if (targetField != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public static class VisualElementExtensions {
        public static void AddManipulator(this VisualElement _ele, IManipulator _manipulator) { if (_manipulator != null) _manipulator.target = _ele; }
        public static void RemoveManipulator(this VisualElement _ele, IManipulator _manipulator) { if (_manipulator != null && _manipulator.target == _ele) _manipulator.target = null; }
    }

    public static class PointerCaptureHelper {
        public static bool HasPointerCapture(this IEventHandler _handler, int _pointerId) =>
            _handler is VisualElement v && v.elementPanel != null && v.elementPanel.GetCapturingElement(_pointerId) == _handler;

        public static void CapturePointer(this IEventHandler _handler, int _pointerId) {
            if (_handler is VisualElement v) v.elementPanel?.CapturePointer(v, _pointerId);
        }

        public static void ReleasePointer(this IEventHandler _handler, int _pointerId) {
            if (_handler is VisualElement v && v.HasPointerCapture(_pointerId)) v.elementPanel.ReleasePointer(_pointerId);
        }

        public static IEventHandler GetCapturingElement(this IPanel _panel, int _pointerId) => (_panel as Panel)?.GetCapturingElement(_pointerId);
        public static void ReleasePointer(this IPanel _panel, int _pointerId) => (_panel as Panel)?.ReleasePointer(_pointerId);
    }
}
