// Stand-in for Unity's Object: identity, the destroyed-equals-null rule, Instantiate / Destroy / Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object _other) => _other is Object o ? this == o : _other == null && destroyed;
        public override int GetHashCode() => instanceId;

        public static bool operator ==(Object _a, Object _b)
        {
            bool aNull = _a is null || _a.destroyed;
            bool bNull = _b is null || _b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(_a, _b);
        }
        public static bool operator !=(Object _a, Object _b) => !(_a == _b);
        public static implicit operator bool(Object _o) => _o != null;

        // ---- creation ----
        public static T Instantiate<T>(T _original) where T : Object => (T)Cloner.Clone(_original, null, null, null);
        public static T Instantiate<T>(T _original, Transform _parent) where T : Object => (T)Cloner.Clone(_original, _parent, null, null);
        /// <summary>
        /// The _worldPositionStays argument is dropped, so the copy always keeps its local pose
        /// under the parent; Unity keeps the world pose when the argument is true.
        /// </summary>
        public static T Instantiate<T>(T _original, Transform _parent, bool _worldPositionStays) where T : Object => (T)Cloner.Clone(_original, _parent, null, null);
        public static T Instantiate<T>(T _original, Vector3 _position, Quaternion _rotation) where T : Object => (T)Cloner.Clone(_original, null, _position, _rotation);
        public static T Instantiate<T>(T _original, Vector3 _position, Quaternion _rotation, Transform _parent) where T : Object => (T)Cloner.Clone(_original, _parent, _position, _rotation);
        public static Object Instantiate(Object _original) => Cloner.Clone(_original, null, null, null);

        // ---- destruction ----
        public static void Destroy(Object _o) => Destroy(_o, 0f);
        public static void Destroy(Object _o, float _t)
        {
            if (_o is null || _o.destroyed) return;
            Headless.ScheduleDestroy(_o, _t);
        }
        public static void DestroyImmediate(Object _o) => DestroyImmediate(_o, false);
        public static void DestroyImmediate(Object _o, bool _allowDestroyingAssets)
        {
            if (_o is null || _o.destroyed) return;
            _o.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object _target)
        {
            GameObject go = _target as GameObject ?? (_target as Component)?.gameObject;
            if (go == null) return;
            // Here the root of any GameObject's hierarchy is moved. Unity only accepts a root
            // GameObject or a component on one, and warns otherwise.
            go.transform.root.gameObject.MoveToScene(SceneManagement.Scene.DontDestroy);
        }

        // ---- finding ----
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive _inactive) where T : Object => FindObjectsByType<T>(_inactive, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode _sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, _sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive _inactive, FindObjectsSortMode _sort) where T : Object
        {
            var list = new List<T>();
            // Only GameObjects in scenes and their components are searched here, so a loaded
            // ScriptableObject or other asset is never found, unlike in Unity.
            foreach (GameObject go in GameObject.AllInScenes())
            {
                if (_inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed && (_inactive == FindObjectsInactive.Include || !(c is Behaviour b) || b.enabled)) list.Add(t);
            }
            if (_sort == FindObjectsSortMode.InstanceID) list.Sort((_a, _b) => _a.GetInstanceID().CompareTo(_b.GetInstanceID()));
            return list.ToArray();
        }
    }

    /// <summary>Instantiate's copy: a GameObject tree with its components' serialized fields,
    /// references inside the copied tree pointed at their copies, as Unity does.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object _original, Transform _parent, Vector3? _position, Quaternion? _rotation)
        {
            if (_original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = _original as GameObject ?? (_original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // A plain asset (ScriptableObject, Material ...): a copy of its fields.
                var copy = (Object)Activator.CreateInstance(_original.GetType(), true);
                CopyFields(_original, copy, new Dictionary<Object, Object>());
                copy.name = _original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, (Component)pair.Value, map);
            Transform t = clone.transform;
            if (_position.HasValue) { t.localPosition = sourceGo.transform.localPosition; }
            // A child shares its root's scene; only a new root is moved into one.
            if (_parent != null) t.SetParent(_parent, _position.HasValue);
            else clone.MoveToScene(SceneManagement.SceneManager.ForNewObjects);
            if (_position.HasValue) { t.position = _position.Value; t.rotation = _rotation.Value; }
            clone.ActivateTree();
            return map[_original];
        }

        static GameObject CloneTree(GameObject _src, Dictionary<Object, Object> _map)
        {
            var go = new GameObject(_src.name, false);
            go.activeSelfField = _src.activeSelf;
            go.tag = _src.tag;
            go.layer = _src.layer;
            _map[_src] = go;
            Transform st = _src.transform, t = go.transform;
            _map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (Component c in _src.components)
            {
                if (c is Transform) continue;
                Component copy = go.AddComponentSilently(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabled;
                _map[c] = copy;
            }
            for (int i = 0; i < st.childCount; i++)
                CloneTree(st.GetChild(i).gameObject, _map).transform.SetParent(t, false);
            return go;
        }

        static readonly Type[] bases = { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        static IEnumerable<FieldInfo> SerializedFields(Type _type)
        {
            for (Type t = _type; t != null && Array.IndexOf(bases, t) < 0; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The engine's own components keep all their state; a script keeps its serialized fields.
                    if (t.Assembly == typeof(Object).Assembly) { yield return f; continue; }
                    if (f.IsNotSerialized || f.IsInitOnly && f.IsPublic == false && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null || f.GetCustomAttribute<SerializeReference>() != null)
                        yield return f;
                }
        }

        /// <summary>
        /// What Unity's serializer gives a new script: no serialized list, array or [Serializable]
        /// class field is left null (to a depth of 10, as Unity stops there).
        /// </summary>
        internal static void InitDefaults(object _target, int _depth = 0)
        {
            if (_depth >= 10) return;
            foreach (FieldInfo f in SerializedFields(_target.GetType()))
            {
                if (f.GetValue(_target) != null || typeof(Object).IsAssignableFrom(f.FieldType) || f.IsInitOnly) continue;
                Type t = f.FieldType;
                object value = null;
                if (t.IsArray) value = Array.CreateInstance(t.GetElementType(), 0);
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(t);
                else if (t.IsClass && t != typeof(string) && !t.IsAbstract && t.GetCustomAttribute<SerializableAttribute>() != null && t.Namespace?.StartsWith("System") != true && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    value = Activator.CreateInstance(t);
                    InitDefaults(value, _depth + 1);
                }
                else if (t == typeof(string)) value = "";
                if (value != null) f.SetValue(_target, value);
            }
        }

        internal static void CopyFields(object _src, object _dst, Dictionary<Object, Object> _map)
        {
            foreach (FieldInfo f in SerializedFields(_src.GetType()))
                f.SetValue(_dst, Copy(f.GetValue(_src), _map));
        }

        static object Copy(object _value, Dictionary<Object, Object> _map)
        {
            switch (_value)
            {
                case null: return null;
                case Object o: return _map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return _value;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), _map), i);
                    return copy;
                }
                case IList l when _value.GetType().IsGenericType && _value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(_value.GetType());
                    foreach (object e in l) copy.Add(Copy(e, _map));
                    return copy;
                }
            }
            Type type = _value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType && type.Assembly == typeof(Object).Assembly) return _value;
            if (type.GetCustomAttribute<SerializableAttribute>() != null && type.Namespace?.StartsWith("System") != true && !type.IsValueType)
            {
                object copy = Activator.CreateInstance(type, true);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsNotSerialized) f.SetValue(copy, Copy(f.GetValue(_value), _map));
                return copy;
            }
            // A value that reaches this line, such as a Dictionary or an instance of a class
            // without [Serializable], is shared by reference between the original and the copy.
            // Unity does not serialize such fields, so its copy keeps whatever the script's own
            // initializer gave.
            return _value;
        }
    }
}
