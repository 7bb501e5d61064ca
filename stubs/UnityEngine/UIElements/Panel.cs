// Stand-in for UI Toolkit's runtime panel, PanelSettings and UIDocument: a root tree per panel, updated from the player loop (scheduler, custom styles, geometry, repaint).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements {
    public enum ContextType { Player = 0, Editor = 1 }

    public interface IPanel : IDisposable {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 _point);
    }

    /// <summary>One panel: its root element, focus, pointer captures and scheduled items; every panel updates once a frame after Update.</summary>
    internal sealed class Panel : IPanel {
        static readonly List<Panel> panels = new();
        static bool hooked;

        readonly List<ScheduledItem> scheduled = new();
        readonly Dictionary<int, VisualElement> captures = new();

        public Panel() {
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.elementPanel = this;
            panels.Add(this);
            if (!hooked) { hooked = true; Headless.onUpdate += UpdateAll; }
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;

        public void Dispose() {
            visualTree.hierarchy.Clear();
            panels.Remove(this);
        }

        internal static long NowMs => (long)(Time.unscaledTimeAsDouble * 1000.0);

        /// <summary>The topmost displayed, pickable element under a panel point (last child drawn on top).</summary>
        public VisualElement Pick(Vector2 _point) => Pick(visualTree, _point);

        static VisualElement Pick(VisualElement _e, Vector2 _point) {
            if (_e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = _e.hierarchy.childCount - 1; i >= 0; i--) {
                VisualElement hit = Pick(_e.hierarchy[i], _point);
                if (hit != null) return hit;
            }
            return _e.pickingMode == PickingMode.Position && _e.visible && _e.worldBound.Contains(_point) ? _e : null;
        }

        // ---- pointer capture ----
        internal VisualElement GetCapturingElement(int _pointerId) => captures.TryGetValue(_pointerId, out VisualElement v) ? v : null;

        internal void CapturePointer(VisualElement _element, int _pointerId) {
            VisualElement old = GetCapturingElement(_pointerId);
            if (old == _element) return;
            captures[_pointerId] = _element;
            if (old != null) old.SendEvent(PointerCaptureOutEvent.GetPooled(old, _element, _pointerId));
            _element.SendEvent(PointerCaptureEvent.GetPooled(_element, old, _pointerId));
        }

        internal void ReleasePointer(int _pointerId) {
            VisualElement old = GetCapturingElement(_pointerId);
            if (old == null) return;
            captures.Remove(_pointerId);
            old.SendEvent(PointerCaptureOutEvent.GetPooled(old, null, _pointerId));
        }

        internal void ReleaseCapturesOf(VisualElement _element) {
            foreach (var kv in new List<KeyValuePair<int, VisualElement>>(captures))
                if (kv.Value == _element) captures.Remove(kv.Key);
        }

        // ---- scheduler ----
        internal void Schedule(ScheduledItem _item) {
            if (scheduled.Contains(_item)) return;
            _item.startMs = NowMs;
            _item.hasRun = false;
            scheduled.Add(_item);
        }

        internal void Unschedule(ScheduledItem _item) => scheduled.Remove(_item);

        // ---- the frame ----
        static void UpdateAll() {
            foreach (Panel p in panels.ToArray()) p.Update();
        }

        internal void Update() {
            long now = NowMs;
            foreach (ScheduledItem item in scheduled.ToArray())
                if (scheduled.Contains(item)) item.Tick(now);

            var all = new List<VisualElement>();
            VisualElement.Collect(visualTree, all);
            foreach (VisualElement e in all) {
                if (e.elementPanel != this || !e.customStyleDirty) continue;
                e.customStyleDirty = false;
                if (((CustomStyle)e.customStyle).Any()) e.SendEvent(CustomStyleResolvedEvent.GetPooled());
            }
            foreach (VisualElement e in all) {
                if (e.elementPanel != this) continue;
                Rect r = e.layout;
                if (r == e.lastLayout) continue;
                Rect old = e.lastLayout;
                e.lastLayout = r;
                e.SendEvent(GeometryChangedEvent.GetPooled(old, r));
            }
            foreach (VisualElement e in all) {
                if (e.elementPanel != this || !e.repaintDirty || !e.displayedInHierarchy) continue;
                e.repaintDirty = false;
                if (e.generateVisualContent == null) continue;
                try { e.generateVisualContent(new MeshGenerationContext(e)); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    /// <summary>
    /// ScreenToPanel in this stub ignores its panel argument and any panel scaling, and only flips
    /// y against Screen.height. Unity's version also applies the panel's scale, so the two give the
    /// same result only for an unscaled panel.
    /// </summary>
    public static class RuntimePanelUtils {
        /// <summary>Screen pixels (origin bottom-left) to panel pixels (origin top-left); the panel is the size of the screen.</summary>
        public static Vector2 ScreenToPanel(IPanel _panel, Vector2 _screenPosition) => new Vector2(_screenPosition.x, Screen.height - _screenPosition.y);
    }

    public class PanelSettings : ScriptableObject {
        static PanelSettings shared;
        Panel panelField;
        float sortingOrderField;

        /// <summary>The panel used by documents that have no PanelSettings set (so a headless scene needs none).</summary>
        internal static PanelSettings Shared => shared ??= CreateInstance<PanelSettings>();
        internal Panel panel => panelField ??= new Panel();

        /// <summary>
        /// Here sortingOrder is only stored and does not order one panel against another. In Unity
        /// it decides which panel draws on top and gets input first.
        /// </summary>
        public float sortingOrder {
            get => sortingOrderField;
            set => sortingOrderField = value;
        }
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// In this stub targetTexture and scale are only stored, and Panel, UIDocument and
        /// ScreenToPanel here never read them. In Unity they redirect the panel's rendering and
        /// change its scaling.
        /// </summary>
        public float scale { get; set; } = 1f;
    }

    [DefaultExecutionOrder(-100)]
    public sealed class UIDocument : MonoBehaviour {
        /// <summary>A document's root: fills its panel.</summary>
        internal sealed class DocumentRoot : TemplateContainer {
            public UIDocument document;
        }

        PanelSettings panelSettingsField;
        VisualTreeAsset visualTreeAssetField;
        VisualTreeAsset clonedAsset;
        DocumentRoot root;
        float sortingOrderField;


        public VisualTreeAsset visualTreeAsset {
            get => visualTreeAssetField;
            set {
                visualTreeAssetField = value;
                if (root != null) Fill();
            }
        }

        public float sortingOrder {
            get => sortingOrderField;
            set {
                sortingOrderField = value;
                if (root?.panel != null) { root.RemoveFromHierarchy(); Attach(); }
            }
        }

        /// <summary>The document's root element, holding the clone of visualTreeAsset.</summary>
        public VisualElement rootVisualElement {
            get {
                if (root == null) Fill();
                return root;
            }
        }

        void OnEnable() {
            if (root == null || clonedAsset != visualTreeAssetField) Fill();
            Attach();
        }

        void OnDisable() {
            root?.RemoveFromHierarchy();
        }

        void Fill() {
            root ??= new DocumentRoot { document = this, name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            root.fillsParent = true;
            root.hierarchy.Clear();
            clonedAsset = visualTreeAssetField;
            visualTreeAssetField?.CloneTree(root);
        }

        void Attach() {
            VisualElement tree = (panelSettingsField != null ? panelSettingsField : PanelSettings.Shared).panel.visualTree;
            int index = tree.hierarchy.childCount;
            for (int i = 0; i < tree.hierarchy.childCount; i++)
                if (tree.hierarchy[i] is DocumentRoot other && other.document != null && other.document.sortingOrderField > sortingOrderField) { index = i; break; }
            tree.hierarchy.Insert(index, root);
        }
    }

    // ---- scheduler ----

    public struct TimerState : IEquatable<TimerState> {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
        public bool Equals(TimerState _other) => start == _other.start && now == _other.now;
        public override bool Equals(object _obj) => _obj is TimerState t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(start, now);
    }

    public interface IVisualElementScheduler {
        IVisualElementScheduledItem Execute(Action<TimerState> _timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action _updateEvent);
    }

    public interface IVisualElementScheduledItem {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long _delayMs);
        IVisualElementScheduledItem StartingIn(long _delayMs);
        IVisualElementScheduledItem Every(long _intervalMs);
        IVisualElementScheduledItem Until(Func<bool> _stopCondition);
        IVisualElementScheduledItem ForDuration(long _durationMs);
    }

    /// <summary>An element's scheduled items: they run from the panel only while the element is on one.</summary>
    internal sealed class Scheduler : IVisualElementScheduler {
        readonly VisualElement owner;
        internal readonly List<ScheduledItem> items = new();
        public Scheduler(VisualElement _owner) { owner = _owner; }

        public IVisualElementScheduledItem Execute(Action<TimerState> _timerUpdateEvent) => Add(new ScheduledItem(owner, this, _timerUpdateEvent));
        public IVisualElementScheduledItem Execute(Action _updateEvent) => Add(new ScheduledItem(owner, this, _ => _updateEvent()));

        ScheduledItem Add(ScheduledItem _item) {
            _item.Resume();
            return _item;
        }

        internal void Attach(Panel _panel) { foreach (ScheduledItem i in items.ToArray()) if (i.isActive) _panel.Schedule(i); }
        internal void Detach(Panel _panel) { foreach (ScheduledItem i in items.ToArray()) _panel.Unschedule(i); }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem {
        readonly Scheduler scheduler;
        readonly Action<TimerState> action;
        long delayMs, intervalMs, durationMs = -1;
        bool repeat;
        Func<bool> until;
        internal long startMs, lastRunMs;
        internal bool hasRun;

        public ScheduledItem(VisualElement _element, Scheduler _scheduler, Action<TimerState> _action) {
            element = _element;
            scheduler = _scheduler;
            action = _action;
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume() {
            isActive = true;
            if (!scheduler.items.Contains(this)) scheduler.items.Add(this);
            element.elementPanel?.Schedule(this);
        }

        public void Pause() {
            isActive = false;
            element.elementPanel?.Unschedule(this);
        }

        void Finish() {
            Pause();
            scheduler.items.Remove(this);
        }

        public void ExecuteLater(long _delayMs) {
            if (!isActive) Resume();
            delayMs = _delayMs;
            startMs = Panel.NowMs;
            hasRun = false;
        }

        public IVisualElementScheduledItem StartingIn(long _delayMs) { delayMs = _delayMs; return this; }
        public IVisualElementScheduledItem Every(long _intervalMs) { intervalMs = _intervalMs; repeat = true; return this; }
        public IVisualElementScheduledItem Until(Func<bool> _stopCondition) { until = _stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long _durationMs) { durationMs = _durationMs; return this; }

        /// <summary>One panel update: stop when Until says so or the duration is over, else run when due.</summary>
        internal void Tick(long _now) {
            if (until != null) {
                bool stop;
                try { stop = until(); } catch (Exception e) { Debug.LogException(e); stop = true; }
                if (stop) { Finish(); return; }
            }
            if (durationMs >= 0 && _now - startMs > delayMs + durationMs) { Finish(); return; }
            long due = hasRun ? lastRunMs + intervalMs : startMs + delayMs;
            if (_now < due) return;
            var state = new TimerState { start = hasRun ? lastRunMs : startMs, now = _now };
            lastRunMs = _now;
            hasRun = true;
            try { action(state); } catch (Exception e) { Debug.LogException(e); }
            // A one-shot item is done, unless its callback restarted it with ExecuteLater (hasRun is false again).
            if (!repeat && durationMs < 0 && hasRun) Finish();
        }
    }
}
