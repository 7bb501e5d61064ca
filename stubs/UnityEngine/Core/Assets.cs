// Stand-in for Unity's assets: ScriptableObject, TextAsset, Resources (files under Resources/ beside
// the program) and JsonUtility (Unity's field rules, written with Newtonsoft.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type _type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(_type, true);
            Cloner.InitDefaults(so);
            so.name = "";
            MethodInfo awake = _type.GetMethod("Awake", Headless.AnyInstance, null, Type.EmptyTypes, null);
            MethodInfo enable = _type.GetMethod("OnEnable", Headless.AnyInstance, null, Type.EmptyTypes, null);
            awake?.Invoke(so, null);
            enable?.Invoke(so, null);
            return so;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string _text) { text = _text; }
        public string text { get; }
        /// <summary>
        /// The text is re-encoded as UTF-8 here, so a .bytes file that is not valid UTF-8 comes
        /// back altered; Unity returns the file's raw bytes.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
        public override string ToString() => text;
    }

    public static class Resources
    {
        /// <summary>The Resources folder beside the program.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>How each file ending becomes an asset of the asked type (other stand-in parts add theirs).</summary>
        public static readonly List<(string ext, Func<Type, bool> accepts, Func<string, Type, Object> load)> loaders = new()
        {
            (".json", _t => typeof(ScriptableObject).IsAssignableFrom(_t), (_file, _t) => JsonUtility.LoadAsset(_file, _t)),
            (".json", _t => _t == typeof(TextAsset) || _t == typeof(Object), (_file, _t) => new TextAsset(File.ReadAllText(_file))),
            (".txt", _t => _t == typeof(TextAsset) || _t == typeof(Object), (_file, _t) => new TextAsset(File.ReadAllText(_file))),
            (".bytes", _t => _t == typeof(TextAsset) || _t == typeof(Object), (_file, _t) => new TextAsset(File.ReadAllText(_file))),
        };
        static readonly Dictionary<(string, Type), Object> cache = new();

        /// <summary>Assets under Resources that the program builds in code (prefabs, render textures); a prefab's path gives its root object, or its component of the asked type.</summary>
        public static readonly Dictionary<string, Object> built = new();

        public static T Load<T>(string _path) where T : Object => (T)Load(_path, typeof(T));
        public static Object Load(string _path) => Load(_path, typeof(Object));
        public static Object Load(string _path, Type _type)
        {
            if (cache.TryGetValue((_path, _type), out Object hit) && hit != null) return hit;
            if (built.TryGetValue(_path, out Object made))
                return _type.IsInstanceOfType(made) ? made : made is GameObject prefab && typeof(Component).IsAssignableFrom(_type) ? prefab.GetComponent(_type) : null;
            foreach (var l in loaders)
            {
                string file = Path.Combine(Root, _path + l.ext);
                if (!l.accepts(_type) || !File.Exists(file)) continue;
                Object asset = l.load(file, _type);
                if (asset == null) continue;
                asset.name = Path.GetFileName(_path);
                return cache[(_path, _type)] = asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string _path) where T : Object
        {
            string dir = Path.Combine(Root, _path);
            IEnumerable<string> files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(_f => Path.ChangeExtension(Path.GetRelativePath(Root, _f), null).Replace('\\', '/'))
                : Enumerable.Empty<string>();
            return files.Concat(built.Keys.Where(_k => _k.StartsWith(_path.TrimEnd('/') + "/")))
                .Distinct().Select(Load<T>).Where(_a => _a != null).ToArray();
        }

    }

    public static class JsonUtility
    {
        /// <summary>Unity's rules: public fields and [SerializeField] private fields; no properties, no dictionaries.</summary>
        sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type _type)
            {
                var list = new List<MemberInfo>();
                // Fields that hold Unity objects are skipped here, so they are neither written nor
                // read; Unity's JsonUtility writes them as instance IDs.
                for (Type t = _type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && !typeof(Object).IsAssignableFrom(f.FieldType))
                            list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo _member, MemberSerialization _ms)
            {
                JsonProperty p = base.CreateProperty(_member, _ms);
                // Every field is marked writable, so JSON fills readonly fields too; Unity's
                // serializer leaves readonly fields out.
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new() { ContractResolver = new FieldResolver(), ObjectCreationHandling = ObjectCreationHandling.Replace };

        public static string ToJson(object _obj) => ToJson(_obj, false);
        public static string ToJson(object _obj, bool _pretty) => _obj == null ? "" : JsonConvert.SerializeObject(_obj, _pretty ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string _json) => (T)FromJson(_json, typeof(T));
        public static object FromJson(string _json, Type _type) => string.IsNullOrEmpty(_json) ? null : JsonConvert.DeserializeObject(_json, _type, settings);
        public static void FromJsonOverwrite(string _json, object _target) => JsonConvert.PopulateObject(_json, _target, settings);

        internal static Object LoadAsset(string _file, Type _type)
        {
            // Assets built here get neither Awake nor OnEnable, unlike CreateInstance; Unity calls
            // OnEnable when it loads a ScriptableObject.
            var so = (ScriptableObject)Activator.CreateInstance(_type, true);
            Cloner.InitDefaults(so);
            FromJsonOverwrite(File.ReadAllText(_file), so);
            return so;
        }
    }
}
