// Stand-in for Unity's GameObject: components, activation with Unity's message order, scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true;
        internal Scene sceneField;
        static readonly List<GameObject> all = new();

        public GameObject() : this("New Game Object") { }
        public GameObject(string _name) : this(_name, true) { }
        public GameObject(string _name, params Type[] _components) : this(_name, true)
        {
            foreach (Type t in _components) AddComponent(t);
        }

        internal GameObject(string _name, bool _inScene)
        {
            name = _name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            if (_inScene) sceneField = SceneManager.ForNewObjects;
            all.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Scene scene => transform.parent != null ? transform.root.gameObject.sceneField : sceneField;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && scene.IsValid() && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        /// <summary>
        /// An undefined tag just gives false here, since only the strings are compared, where Unity
        /// reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string _tag) => tag == _tag;

        internal static IEnumerable<GameObject> AllInScenes() => all.Where(_g => !_g.destroyed && _g.scene.IsValid() && _g.scene.isLoaded).ToList();

        /// <summary>
        /// Matches the whole name only, so a path such as "A/B" finds nothing, unlike Unity, which
        /// follows a slash-separated name down the hierarchy like a path.
        /// </summary>
        public static GameObject Find(string _name) => AllInScenes().FirstOrDefault(_g => _g.activeInHierarchy && _g.name == _name);

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type _type)
        {
            Component c = AddComponentSilently(_type);
            if (activeInHierarchy) Headless.Activate(c);
            return c;
        }

        internal Component AddComponentSilently(Type _type)
        {
            var c = (Component)Activator.CreateInstance(_type, true);
            if (c is MonoBehaviour) Cloner.InitDefaults(c);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type _type) => components.FirstOrDefault(_c => !_c.destroyed && _type.IsInstanceOfType(_c));
        public bool TryGetComponent<T>(out T _component) { _component = GetComponent<T>(); return _component != null && !(_component is Object o && o == null); }
        public T[] GetComponents<T>() => components.Where(_c => !_c.destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> _result) { _result.Clear(); _result.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> _result) => GetComponentsInChildren(false, _result);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> _result) { _result.Clear(); Collect(this, includeInactive, _result); }
        static void Collect<T>(GameObject _go, bool includeInactive, List<T> _list)
        {
            if (!includeInactive && !_go.activeInHierarchy && _go.scene.IsValid()) return;
            _list.AddRange(_go.GetComponents<T>());
            for (int i = 0; i < _go.transform.childCount; i++) Collect(_go.transform.GetChild(i).gameObject, includeInactive, _list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy || !t.gameObject.scene.IsValid()) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        // ---- activation ----
        public void SetActive(bool _value)
        {
            if (activeSelfField == _value) return;
            bool wasActive = activeInHierarchy;
            activeSelfField = _value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive) ActivateTree();
            else if (wasActive && !isActive) DeactivateTree();
        }

        /// <summary>Runs Awake / OnEnable on this tree where it is active in the hierarchy.</summary>
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToList()) Headless.Activate(c);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.ActivateTree();
        }

        internal void DeactivateTree()
        {
            foreach (Component c in components.ToList())
                if (c is Behaviour b) Headless.Deactivate(b);
            Headless.StopCoroutinesOf(this);
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf) child.DeactivateTree();
            }
        }

        internal void MoveToScene(Scene _scene)
        {
            // A child is first unparented, keeping its world pose, and then moved, whereas Unity
            // moves only root objects between scenes.
            if (transform.parent != null) transform.SetParent(null, true);
            bool wasActive = activeInHierarchy;
            sceneField = _scene;
            if (!wasActive && activeInHierarchy) ActivateTree();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyComponent();
            transform.SetParent(null, false);
            destroyed = true;
            all.Remove(this);
        }
    }
}
