// Stand-in for UI Toolkit's UXML: VisualTreeAsset read from .uxml files (Resources), CloneTree creating Unity's controls and the project's [UxmlElement] types by tag, attributes set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements {
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class UxmlElementAttribute : Attribute {
        public UxmlElementAttribute() { }
        public UxmlElementAttribute(string _name) { name = _name; }
        public string name { get; set; }
        public string[] visibility { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute {
        public UxmlAttributeAttribute() { }
        public UxmlAttributeAttribute(string _name) { name = _name; }
        public UxmlAttributeAttribute(string _name, params string[] _obsoleteNames) { name = _name; obsoleteNames = _obsoleteNames; }
        public string name { get; set; }
        public string[] obsoleteNames { get; set; }
    }

    /// <summary>What UXML builds an element from; a [UxmlElement] type's CreateInstance makes the element.</summary>
    [Serializable]
    public abstract class UxmlSerializedData {
        public abstract object CreateInstance();
    }

    /// <summary>A .uss file: its text is kept, its rules are not applied.</summary>
    public class StyleSheet : ScriptableObject {
        public string text { get; internal set; } = "";
    }

    /// <summary>A parsed .uxml layout. CloneTree builds its elements afresh each time.</summary>
    public class VisualTreeAsset : ScriptableObject {
        XElement uxml;
        string file;

        public VisualTreeAsset() { }

        static VisualTreeAsset() { UxmlLoader.Register(); }

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree() {
            var container = new TemplateContainer(name) { templateSource = this };
            CloneTree(container);
            return container;
        }

        /// <summary>Adds the layout's top elements to _target through target.hierarchy (its contentContainer is bypassed).</summary>
        public void CloneTree(VisualElement _target) => CloneTree(_target, out _, out _);

        public void CloneTree(VisualElement _target, out int _firstElementIndex, out int _elementAddedCount) {
            if (_target == null) throw new ArgumentNullException(nameof(_target));
            _firstElementIndex = _target.hierarchy.childCount;
            _elementAddedCount = 0;
            if (uxml == null) return;
            var context = new UxmlLoader.Context(this, file);
            foreach (XElement x in UxmlLoader.TopElements(uxml, context)) {
                VisualElement e = UxmlLoader.Create(x, context);
                if (e == null) continue;
                _target.hierarchy.Add(e);
                _elementAddedCount++;
            }
        }

        internal static VisualTreeAsset FromFile(string _file) {
            XElement root = UxmlLoader.Parse(_file);
            if (root == null) return null;
            var asset = CreateInstance<VisualTreeAsset>();
            asset.uxml = root;
            asset.file = _file;
            asset.name = Path.GetFileNameWithoutExtension(_file);
            return asset;
        }
    }

    /// <summary>
    /// Reads UXML. Tags: ui:/engine: (or an xmlns naming UnityEngine.UIElements) and bare names are Unity's controls,
    /// else [UxmlElement] types by full name (chronicle.UI.LobbyPlay) or by their short name when only one has it.
    /// Attributes: name, class, style (inline, with --custom properties), the type's [UxmlAttribute] members
    /// (kebab-case of the member name or the name given), and Unity's control properties in kebab-case.
    /// </summary>
    internal static class UxmlLoader {
        const string UiNamespace = "UnityEngine.UIElements";
        static bool registered;
        static readonly Dictionary<string, VisualTreeAsset> byFile = new();
        static Dictionary<string, Type> typesByName;
        static int scannedAssemblies;
        static readonly Dictionary<Type, List<(string name, MemberInfo member)>> uxmlAttributes = new();
        [ThreadStatic] static int depth;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() {
            if (registered) return;
            registered = true;
            Resources.loaders.Add((".uxml", _t => _t == typeof(VisualTreeAsset) || _t == typeof(Object), (_file, _t) => Load(_file)));
            Resources.loaders.Add((".uss", _t => _t == typeof(StyleSheet), (_file, _t) => {
                var sheet = ScriptableObject.CreateInstance<StyleSheet>();
                sheet.text = File.ReadAllText(_file);
                return sheet;
            }));
        }

        internal sealed class Context {
            public readonly VisualTreeAsset asset;
            public readonly string file;
            public readonly Dictionary<string, VisualTreeAsset> templates = new();
            public Context(VisualTreeAsset _asset, string _file) { asset = _asset; file = _file; }
        }

        static VisualTreeAsset Load(string _file) {
            string full = Path.GetFullPath(_file);
            if (byFile.TryGetValue(full, out VisualTreeAsset hit)) return hit;
            VisualTreeAsset asset = VisualTreeAsset.FromFile(full);
            if (asset != null) byFile[full] = asset;
            return asset;
        }

        // ---- parsing ----
        internal static XElement Parse(string _file) {
            string text = File.ReadAllText(_file);
            try {
                return XDocument.Parse(DeclarePrefixes(text)).Root;
            } catch (System.Xml.XmlException e) {
                Debug.LogError($"UXML {_file}: {e.Message}");
                return null;
            }
        }

        /// <summary>Prefixes used without an xmlns declaration get one: ui / engine are UnityEngine.UIElements, others their own name.</summary>
        static string DeclarePrefixes(string _text) {
            var used = new HashSet<string>();
            foreach (Match m in Regex.Matches(_text, @"</?([A-Za-z_][\w\-]*):[A-Za-z_]")) used.Add(m.Groups[1].Value);
            foreach (Match m in Regex.Matches(_text, @"\s([A-Za-z_][\w\-]*):[\w\-.]+\s*=")) if (m.Groups[1].Value != "xmlns") used.Add(m.Groups[1].Value);
            used.Remove("xml");
            foreach (Match m in Regex.Matches(_text, @"xmlns:([\w\-]+)\s*=")) used.Remove(m.Groups[1].Value);
            if (used.Count == 0) return _text;
            Match root = Regex.Match(_text, @"<([A-Za-z_][\w\-.:]*)");
            if (!root.Success) return _text;
            string decl = string.Concat(used.Select(_p => $" xmlns:{_p}=\"{(_p == "ui" || _p == "engine" ? UiNamespace : _p == "uie" || _p == "editor" ? "UnityEditor.UIElements" : _p)}\""));
            return _text.Insert(root.Index + root.Length, decl);
        }

        /// <summary>The layout's elements: the children of the UXML root (templates registered, styles skipped).</summary>
        internal static IEnumerable<XElement> TopElements(XElement _root, Context _context) {
            if (_root.Name.LocalName != "UXML") return new[] { _root };
            foreach (XElement t in _root.Elements().Where(_x => _x.Name.LocalName == "Template")) RegisterTemplate(t, _context);
            return _root.Elements().Where(_x => !Skipped(_x));
        }

        /// <summary>
        /// Style and AttributeOverrides children are dropped here. A layout's &lt;Style src&gt;
        /// sheet is therefore never attached, and a template's attribute overrides never reach the
        /// instanced elements. Unity adds the sheet to the parent element and applies the
        /// overrides.
        /// </summary>
        static bool Skipped(XElement _x) => _x.Name.LocalName is "Template" or "Style" or "AttributeOverrides";

        static void RegisterTemplate(XElement _t, Context _context) {
            string name = (string)_t.Attribute("name");
            string path = (string)_t.Attribute("path");
            string src = (string)_t.Attribute("src");
            VisualTreeAsset asset = null;
            if (!string.IsNullOrEmpty(path)) asset = Resources.Load<VisualTreeAsset>(StripExtension(path));
            else if (!string.IsNullOrEmpty(src)) asset = ResolveSource(src, _context.file);
            if (asset == null) Debug.LogError($"UXML {_context.file}: template '{name}' ({path ?? src}) not found");
            else if (name != null) _context.templates[name] = asset;
        }

        static VisualTreeAsset ResolveSource(string _src, string _from) {
            string s = Uri.UnescapeDataString(_src);
            int q = s.IndexOf('?');
            if (q >= 0) s = s.Substring(0, q);
            if (s.StartsWith("project://database/")) s = s.Substring("project://database/".Length);
            int r = s.LastIndexOf("Resources/", StringComparison.Ordinal);
            if (r >= 0) {
                VisualTreeAsset viaResources = Resources.Load<VisualTreeAsset>(StripExtension(s.Substring(r + "Resources/".Length)));
                if (viaResources != null) return viaResources;
            }
            string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_from) ?? "", s));
            return File.Exists(file) ? Load(file) : null;
        }

        static string StripExtension(string _path) => _path.EndsWith(".uxml", StringComparison.OrdinalIgnoreCase) ? _path.Substring(0, _path.Length - 5) : _path;

        // ---- elements ----
        internal static VisualElement Create(XElement _x, Context _context) {
            if (Skipped(_x)) return null;
            if (depth > 64) {
                Debug.LogError($"UXML {_context.file}: layouts nest too deep (a layout containing itself?) at <{_x.Name.LocalName}>");
                return null;
            }
            depth++;
            try {
                VisualElement element;
                if (_x.Name.LocalName == "Instance") {
                    string id = (string)_x.Attribute("template");
                    if (id == null || !_context.templates.TryGetValue(id, out VisualTreeAsset template)) {
                        Debug.LogError($"UXML {_context.file}: no template named '{id}'");
                        return null;
                    }
                    var container = new TemplateContainer(id) { templateSource = template };
                    template.CloneTree(container);
                    element = container;
                } else {
                    Type type = ResolveType(_x.Name);
                    if (type == null) {
                        Debug.LogError($"UXML {_context.file}: element '{_x.Name.LocalName}' ({_x.Name.NamespaceName}) has no type");
                        return null;
                    }
                    try {
                        // The element comes from its parameterless constructor, and its
                        // [UxmlAttribute] members are then set by reflection.
                        // UxmlSerializedData.CreateInstance is never called here, whereas Unity
                        // builds [UxmlElement] types through their generated serialized data.
                        element = (VisualElement)Activator.CreateInstance(type);
                    } catch (TargetInvocationException e) {
                        Debug.LogException(e.InnerException ?? e);
                        return null;
                    }
                }
                foreach (XAttribute a in _x.Attributes()) {
                    if (a.IsNamespaceDeclaration || a.Name.NamespaceName.Length > 0) continue;
                    SetAttribute(element, a.Name.LocalName, a.Value, _context);
                }
                foreach (XElement c in _x.Elements()) {
                    VisualElement child = Create(c, _context);
                    if (child != null) element.Add(child);
                }
                return element;
            } finally {
                depth--;
            }
        }

        static Type ResolveType(XName _name) {
            string local = _name.LocalName, ns = _name.NamespaceName;
            string full = ns.Length > 0 ? ns + "." + local : local;
            for (int pass = 0; pass < 2; pass++) {
                if (typesByName == null || pass == 1 && AppDomain.CurrentDomain.GetAssemblies().Length != scannedAssemblies) ScanTypes();
                if (typesByName.TryGetValue(full, out Type t)) return t;
                if ((ns.Length == 0 || ns == UiNamespace) && typesByName.TryGetValue(local, out t)) return t;
            }
            return null;
        }

        /// <summary>Every type a tag may name: Unity's controls, and the loaded assemblies' [UxmlElement] elements (full name, or short name where unique).</summary>
        static void ScanTypes() {
            var map = new Dictionary<string, Type>();
            var shortNames = new Dictionary<string, List<Type>>();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            scannedAssemblies = assemblies.Length;
            foreach (Assembly a in assemblies) {
                string an = a.GetName().Name;
                if (an.StartsWith("System") || an.StartsWith("Microsoft") || an == "mscorlib" || an == "netstandard" || an.StartsWith("Newtonsoft")) continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(_t => _t != null).ToArray(); }
                foreach (Type t in types) {
                    if (t.IsAbstract || t.IsGenericTypeDefinition || !typeof(VisualElement).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null) continue;
                    bool builtIn = t.Assembly == typeof(VisualElement).Assembly && t.Namespace == UiNamespace && t.IsPublic;
                    var attr = t.GetCustomAttribute<UxmlElementAttribute>(false);
                    if (!builtIn && attr == null) continue;
                    map[t.FullName.Replace('+', '.')] = t;
                    if (!string.IsNullOrEmpty(attr?.name)) map[attr.name] = t;
                    if (!shortNames.TryGetValue(t.Name, out List<Type> list)) shortNames[t.Name] = list = new List<Type>();
                    list.Add(t);
                }
            }
            foreach (var kv in shortNames) {
                if (map.ContainsKey(kv.Key)) continue;
                Type ui = kv.Value.FirstOrDefault(_t => _t.Namespace == UiNamespace);
                if (ui != null) map[kv.Key] = ui;
                else if (kv.Value.Count == 1) map[kv.Key] = kv.Value[0];
            }
            typesByName = map;
        }

        // ---- attributes ----
        static void SetAttribute(VisualElement _e, string _name, string _value, Context _context) {
            switch (_name) {
                case "name": _e.name = _value; return;
                case "class":
                    foreach (string c in _value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) _e.AddToClassList(c);
                    return;
                case "style": StyleParser.ApplyInline(_e, _value, _context.file); return;
                case "template" when _e is TemplateContainer: return;
                case "content-container": return;
                case "enabled":
                    if (bool.TryParse(_value, out bool on)) _e.SetEnabled(on);
                    return;
            }
            MemberInfo member = FindUxmlAttribute(_e.GetType(), _name) ?? FindBuiltIn(_e.GetType(), _name);
            if (member == null) return;
            Type type = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
            if (!TryConvert(_value, type, out object converted)) {
                Debug.LogWarning($"UXML {_context.file}: attribute {_name}=\"{_value}\" of {_e.GetType().Name} is not a {type.Name}");
                return;
            }
            try {
                if (member is PropertyInfo prop) prop.GetSetMethod(true).Invoke(_e, new[] { converted });
                else ((FieldInfo)member).SetValue(_e, converted);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        static MemberInfo FindUxmlAttribute(Type _type, string _name) {
            if (!uxmlAttributes.TryGetValue(_type, out var list)) {
                list = new List<(string, MemberInfo)>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = _type; t != null && t != typeof(VisualElement); t = t.BaseType)
                    foreach (MemberInfo m in t.GetProperties(flags).Cast<MemberInfo>().Concat(t.GetFields(flags))) {
                        var a = m.GetCustomAttribute<UxmlAttributeAttribute>();
                        if (a == null || m is PropertyInfo pi && pi.GetSetMethod(true) == null) continue;
                        list.Add((string.IsNullOrEmpty(a.name) ? Kebab(m.Name) : a.name, m));
                        foreach (string old in a.obsoleteNames ?? Array.Empty<string>()) list.Add((old, m));
                    }
                uxmlAttributes[_type] = list;
            }
            foreach (var (n, m) in list) if (n == _name) return m;
            string wanted = Loose(_name);
            foreach (var (n, m) in list) if (Loose(n) == wanted) return m;
            return null;
        }

        static readonly Dictionary<string, string> aliases = new() {
            ["password"] = "isPasswordField", ["readonly"] = "isReadOnly", ["tabindex"] = "tabIndex",
            ["show-input-field"] = "showInputField", ["mask-character"] = "maskChar", ["src"] = "image",
        };

        /// <summary>A settable public property of Unity's own classes (tooltip, focusable, picking-mode, text, label, value, max-length ...).</summary>
        static MemberInfo FindBuiltIn(Type _type, string _name) {
            string camel = aliases.TryGetValue(_name, out string a) ? a : Camel(_name);
            for (Type t = _type; t != null; t = t.BaseType) {
                if (t.Namespace != UiNamespace) continue;
                PropertyInfo p = t.GetProperty(camel, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
                if (p != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0) return p;
            }
            return null;
        }

        internal static string Kebab(string _name) => Regex.Replace(_name, @"(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", "-$1$2").ToLowerInvariant();
        internal static string Camel(string _kebab) {
            string[] parts = _kebab.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return _kebab;
            return parts[0] + string.Concat(parts.Skip(1).Select(_p => char.ToUpperInvariant(_p[0]) + _p.Substring(1)));
        }
        static string Loose(string _name) => _name.Replace("-", "").Replace("_", "").ToLowerInvariant();

        internal static bool TryConvert(string _s, Type _type, out object _value) {
            _value = null;
            Type t = Nullable.GetUnderlyingType(_type) ?? _type;
            string s = _s.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) { _value = _s; return true; }
            if (t == typeof(bool)) { if (!bool.TryParse(s, out bool b)) return false; _value = b; return true; }
            if (t == typeof(int)) { if (!int.TryParse(s, NumberStyles.Integer, inv, out int i)) return false; _value = i; return true; }
            if (t == typeof(uint)) { if (!uint.TryParse(s, NumberStyles.Integer, inv, out uint u)) return false; _value = u; return true; }
            if (t == typeof(long)) { if (!long.TryParse(s, NumberStyles.Integer, inv, out long l)) return false; _value = l; return true; }
            if (t == typeof(float)) { if (!float.TryParse(s, NumberStyles.Float, inv, out float f)) return false; _value = f; return true; }
            if (t == typeof(double)) { if (!double.TryParse(s, NumberStyles.Float, inv, out double d)) return false; _value = d; return true; }
            if (t == typeof(char)) { if (s.Length == 0) return false; _value = s[0]; return true; }
            if (t.IsEnum) return TryEnum(s, t, out _value);
            if (t == typeof(Color)) { if (!StyleParser.TryColor(s, out Color c)) return false; _value = c; return true; }
            if (t == typeof(List<string>) || t == typeof(IList<string>) || t == typeof(IEnumerable<string>)) {
                _value = s.Length == 0 ? new List<string>() : s.Split(',').Select(_p => _p.Trim()).ToList();
                return true;
            }
            if (t == typeof(string[])) { _value = s.Length == 0 ? Array.Empty<string>() : s.Split(',').Select(_p => _p.Trim()).ToArray(); return true; }
            return false;
        }

        /// <summary>An enum by name (kebab-case or not, any case), by number, or flags joined with | or ,.</summary>
        internal static bool TryEnum(string _s, Type _type, out object _value) {
            _value = null;
            long bits = 0;
            foreach (string part in _s.Split('|', ',').Select(_p => _p.Trim()).Where(_p => _p.Length > 0)) {
                if (long.TryParse(part, out long n)) { bits |= n; continue; }
                string name = Enum.GetNames(_type).FirstOrDefault(_n => Loose(_n) == Loose(part));
                if (name == null) return false;
                bits |= Convert.ToInt64(Enum.Parse(_type, name));
            }
            _value = Enum.ToObject(_type, bits);
            return true;
        }
    }

    /// <summary>Inline USS (the style attribute) and USS values: lengths, numbers, colors, keywords, resource() images.</summary>
    internal static class StyleParser {
        internal static void ApplyInline(VisualElement _e, string _css, string _file) {
            foreach (string declaration in _css.Split(';')) {
                int colon = declaration.IndexOf(':');
                if (colon <= 0) continue;
                string prop = declaration.Substring(0, colon).Trim(), value = declaration.Substring(colon + 1).Trim();
                if (prop.StartsWith("--")) {
                    (_e.inlineStyle.custom ??= new Dictionary<string, string>())[prop] = value;
                    continue;
                }
                // Properties that only change drawing (fonts, text alignment, transitions ...) are not kept.
                if (Apply(_e.inlineStyle, prop, value) == false) Debug.LogWarning($"UXML {_file}: style '{prop}: {value}' has a value that is not understood");
            }
        }

        static readonly string[] sides = { "Top", "Right", "Bottom", "Left" };

        /// <summary>False when a kept property has a value that does not parse; null when the property is not kept.</summary>
        static bool? Apply(InlineStyle _style, string _prop, string _value) {
            string[] parts = Regex.Split(_value.Trim(), @"\s+(?![^(]*\))");
            switch (_prop) {
                case "margin":
                case "padding":
                    return FourSides(parts, _i => _prop + sides[_i], _style);
                case "border-width":
                    return FourSides(parts, _i => "border" + sides[_i] + "Width", _style);
                case "border-color":
                    return FourSides(parts, _i => "border" + sides[_i] + "Color", _style);
                case "border-radius":
                    string[] corners = { "borderTopLeftRadius", "borderTopRightRadius", "borderBottomRightRadius", "borderBottomLeftRadius" };
                    return FourSides(parts, _i => corners[_i], _style);
                case "flex":
                    bool ok = Set(_style, "flexGrow", parts[0]);
                    if (parts.Length > 1) ok &= Set(_style, "flexShrink", parts[1]);
                    if (parts.Length > 2) ok &= Set(_style, "flexBasis", parts[2]);
                    return ok;
            }
            string name = UxmlLoader.Camel(_prop.TrimStart('-'));
            if (typeof(InlineStyle).GetProperty(name) == null) return null;
            return Set(_style, name, _value.Trim());
        }

        static bool FourSides(string[] _parts, Func<int, string> _name, InlineStyle _style) {
            if (_parts.Length < 1 || _parts.Length > 4) return false;
            bool ok = true;
            for (int i = 0; i < 4; i++) {
                int from = _parts.Length switch { 1 => 0, 2 => i % 2, 3 => i == 3 ? 1 : i, _ => i };
                ok &= Set(_style, _name(i), _parts[from]);
            }
            return ok;
        }

        static bool Set(InlineStyle _style, string _name, string _value) {
            PropertyInfo p = typeof(InlineStyle).GetProperty(_name);
            if (p == null || !TryValue(_value, p.PropertyType, out object v)) return false;
            _style.SetRaw(_name, v);
            return true;
        }

        static bool TryValue(string _s, Type _type, out object _value) {
            _value = null;
            string s = _s.Trim();
            StyleKeyword? keyword = s switch { "initial" => StyleKeyword.Initial, "auto" => StyleKeyword.Auto, "none" => StyleKeyword.None, _ => null };
            if (_type.IsGenericType && _type.GetGenericTypeDefinition() == typeof(StyleEnum<>)) {
                Type enumType = _type.GetGenericArguments()[0];
                if (UxmlLoader.TryEnum(s, enumType, out object e)) { _value = Activator.CreateInstance(_type, e); return true; }
                if (keyword == null) return false;
            }
            if (keyword != null) { _value = Activator.CreateInstance(_type, keyword.Value); return true; }
            if (_type == typeof(StyleLength)) { if (!TryLength(s, out Length l)) return false; _value = new StyleLength(l); return true; }
            if (_type == typeof(StyleFloat)) { if (!TryFloat(s, out float f)) return false; _value = new StyleFloat(f); return true; }
            if (_type == typeof(StyleInt)) { if (!TryFloat(s, out float i)) return false; _value = new StyleInt((int)i); return true; }
            if (_type == typeof(StyleColor)) { if (!TryColor(s, out Color c)) return false; _value = new StyleColor(c); return true; }
            if (_type == typeof(StyleBackground)) { _value = new StyleBackground(Resource(s)); return true; }
            if (_type == typeof(StyleRotate)) { if (!TryAngle(s, out Angle a)) return false; _value = new StyleRotate(new Rotate(a)); return true; }
            if (_type == typeof(StyleScale)) {
                string[] xy = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (!TryFloat(xy[0], out float x)) return false;
                float y = x;
                if (xy.Length > 1 && !TryFloat(xy[1], out y)) return false;
                _value = new StyleScale(new Scale(new Vector2(x, y)));
                return true;
            }
            if (_type == typeof(StyleTranslate)) {
                string[] xy = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (!TryLength(xy[0], out Length x)) return false;
                Length y = 0f;
                if (xy.Length > 1 && !TryLength(xy[1], out y)) return false;
                _value = new StyleTranslate(new Translate(x, y));
                return true;
            }
            return false;
        }

        internal static bool TryLength(string _s, out Length _length) {
            string s = _s.Trim();
            bool percent = s.EndsWith("%");
            if (percent) s = s.Substring(0, s.Length - 1);
            else if (s.EndsWith("px")) s = s.Substring(0, s.Length - 2);
            _length = default;
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return false;
            _length = new Length(v, percent ? LengthUnit.Percent : LengthUnit.Pixel);
            return true;
        }

        internal static bool TryFloat(string _s, out float _value) {
            string s = _s.Trim();
            if (s.EndsWith("px")) s = s.Substring(0, s.Length - 2);
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _value);
        }

        static bool TryAngle(string _s, out Angle _angle) {
            var m = Regex.Match(_s.Trim(), @"^(-?[\d.]+)\s*(deg|rad|grad|turn)?$");
            _angle = default;
            if (!m.Success || !float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return false;
            _angle = m.Groups[2].Value switch { "rad" => Angle.Radians(v), "grad" => Angle.Gradians(v), "turn" => Angle.Turns(v), _ => Angle.Degrees(v) };
            return true;
        }

        /// <summary>
        /// Only these names are recognised. Any other USS color keyword fails to parse, so the
        /// attribute or style declaration draws a warning. Unity's USS accepts the full CSS set of
        /// color keywords.
        /// </summary>
        static readonly Dictionary<string, Color> named = new() {
            ["black"] = Color.black, ["white"] = Color.white, ["red"] = new Color(1, 0, 0, 1), ["green"] = new Color(0, 1, 0, 1),
            ["lime"] = new Color(0, 1, 0, 1), ["blue"] = new Color(0, 0, 1, 1), ["yellow"] = new Color(1, 0.92f, 0.016f, 1),
            ["cyan"] = new Color(0, 1, 1, 1), ["magenta"] = new Color(1, 0, 1, 1), ["gray"] = new Color(0.5f, 0.5f, 0.5f, 1),
            ["grey"] = new Color(0.5f, 0.5f, 0.5f, 1), ["orange"] = new Color(1, 0.647f, 0, 1), ["clear"] = Color.clear,
            ["transparent"] = Color.clear,
        };

        /// <summary>#rgb, #rgba, #rrggbb, #rrggbbaa, rgb(r, g, b), rgba(r, g, b, a) (channels 0-255, alpha 0-1) or a color name.</summary>
        internal static bool TryColor(string _s, out Color _color) {
            string s = _s.Trim().ToLowerInvariant();
            _color = Color.clear;
            if (named.TryGetValue(s, out _color)) return true;
            if (s.StartsWith("#")) {
                string h = s.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(_c => new string(_c, 2)));
                if (h.Length != 6 && h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
                if (h.Length == 6) v = v << 8 | 0xff;
                _color = new Color((v >> 24 & 0xff) / 255f, (v >> 16 & 0xff) / 255f, (v >> 8 & 0xff) / 255f, (v & 0xff) / 255f);
                return true;
            }
            var m = Regex.Match(s, @"^rgba?\(([^)]*)\)$");
            if (!m.Success) return false;
            string[] parts = m.Groups[1].Value.Split(',');
            if (parts.Length < 3 || parts.Length > 4) return false;
            var n = new float[4] { 0, 0, 0, 1 };
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
            _color = new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n[3]);
            return true;
        }

        /// <summary>An image named by resource("path") or a url(...) under a Resources folder, loaded through Resources.</summary>
        internal static Texture2D Resource(string _s) {
            var m = Regex.Match(_s.Trim(), @"^(resource|url)\(\s*[""']?([^""')]*)[""']?\s*\)$");
            if (!m.Success) return null;
            string path = Uri.UnescapeDataString(m.Groups[2].Value);
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            // A url() is honoured only when its path runs through a Resources folder, and only a
            // Texture2D is loaded. Unity resolves url() relative to the stylesheet or by project
            // path, and resource() may also name sprites or vector images.
            if (m.Groups[1].Value == "url") {
                int r = path.LastIndexOf("Resources/", StringComparison.Ordinal);
                if (r < 0) return null;
                path = path.Substring(r + "Resources/".Length);
            }
            return Resources.Load<Texture2D>(Path.ChangeExtension(path, null).Replace('\\', '/'));
        }
    }
}
