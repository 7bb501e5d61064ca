// Stand-in for Unity's textures, materials, shaders, cameras and the screen: state holders, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int _width, int _height) : this(_width, _height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int _width, int _height, TextureFormat _format, bool _mipChain) : this(_width, _height, _format, _mipChain, false) { }
        public Texture2D(int _width, int _height, TextureFormat _format, bool _mipChain, bool _linear)
        {
            width = _width; height = _height; format = _format;
            pixels = new Color[_width * _height];
        }
        public TextureFormat format { get; }
        public void SetPixels(Color[] _colors) => Array.Copy(_colors, pixels, Math.Min(_colors.Length, pixels.Length));
        /// <summary>
        /// Empty here; Unity uploads the pixel data to the GPU on Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(int _width, int _height, int _depth) { width = _width; height = _height; }
        /// <summary>
        /// The depth and format arguments are dropped here, and Create below only sets a flag,
        /// where Unity allocates the texture on the GPU.
        /// </summary>
        public RenderTexture(int _width, int _height, int _depth, RenderTextureFormat _format) : this(_width, _height, _depth) { }
        public bool IsCreated() => created;
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> found = new();
        public static int PropertyToID(string _name)
        {
            lock (ids) { if (!ids.TryGetValue(_name, out int id)) ids[_name] = id = ids.Count + 1; return id; }
        }
        /// <summary>Every shader the game names is there: a headless build draws nothing with it.</summary>
        public static Shader Find(string _name)
        {
            if (!found.TryGetValue(_name, out Shader s)) found[_name] = s = new Shader { name = _name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new();
        public Material(Shader _shader) { shader = _shader; }
        public Material(Material _source) { shader = _source.shader; CopyPropertiesFromMaterial(_source); name = _source.name; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void CopyPropertiesFromMaterial(Material _source) { foreach (var kv in _source.values) values[kv.Key] = kv.Value; }
        /// <summary>
        /// True here only once the property was set on or copied into this material; Unity's
        /// HasProperty asks whether the shader declares the property, whatever was set.
        /// </summary>
        public bool HasProperty(string _name) => values.ContainsKey(Shader.PropertyToID(_name));
        public bool HasProperty(int _id) => values.ContainsKey(_id);
        public void SetFloat(string _name, float _value) => values[Shader.PropertyToID(_name)] = _value;
        public void SetFloat(int _id, float _value) => values[_id] = _value;
        public float GetFloat(string _name) => GetFloat(Shader.PropertyToID(_name));
        public float GetFloat(int _id) => values.TryGetValue(_id, out object v) && v is float f ? f : 0f;
        public void SetInt(string _name, int _value) => SetFloat(_name, _value);
        public void SetColor(string _name, Color _value) => values[Shader.PropertyToID(_name)] = _value;
        public void SetColor(int _id, Color _value) => values[_id] = _value;
        public Color GetColor(string _name) => GetColor(Shader.PropertyToID(_name));
        public Color GetColor(int _id) => values.TryGetValue(_id, out object v) && v is Color c ? c : Color.white;
        public void SetVector(string _name, Vector4 _value) => values[Shader.PropertyToID(_name)] = _value;
        public void SetVector(int _id, Vector4 _value) => values[_id] = _value;
        public void SetTexture(string _name, Texture _value) => values[Shader.PropertyToID(_name)] = _value;
        public void SetTexture(int _id, Texture _value) => values[_id] = _value;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        /// <summary>
        /// The pivot is dropped in this stub; Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D _texture, Rect _rect, Vector2 _pivot) => new Sprite { texture = _texture, rect = _rect };
    }


    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new();
        public Camera() { cameras.Add(this); }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => cameras.Find(_c => _c != null && _c.isActiveAndEnabled && _c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Empty here; Unity renders the camera's view into its target at once.
        /// </summary>
        public void Render() { }

        public Vector3 WorldToScreenPoint(Vector3 _world)
        {
            Vector3 local = transform.InverseTransformPoint(_world);
            float halfH = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            // The width comes from the pixel size here, so a set aspect and the viewport rect are
            // ignored; Unity's projection uses both.
            float halfW = halfH * pixelWidth / Mathf.Max(1, pixelHeight);
            if (halfH == 0) return new Vector3(0, 0, local.z);
            return new Vector3((local.x / halfW * 0.5f + 0.5f) * pixelWidth, (local.y / halfH * 0.5f + 0.5f) * pixelHeight, local.z);
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    /// <summary>
    /// A headless screen: a window of the last size and mode set, which Unity keeps across runs in
    /// PlayerPrefs under its "Screenmanager" keys.
    /// </summary>
    public static class Screen
    {
        const string WIDTH = "Screenmanager Resolution Width", HEIGHT = "Screenmanager Resolution Height", MODE = "Screenmanager Fullscreen mode";
        public static int width => PlayerPrefs.GetInt(WIDTH, 1920);
        public static int height => PlayerPrefs.GetInt(HEIGHT, 1080);
        public static FullScreenMode fullScreenMode
        {
            get => (FullScreenMode)PlayerPrefs.GetInt(MODE, (int)FullScreenMode.FullScreenWindow);
            set { PlayerPrefs.SetInt(MODE, (int)value); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// A fixed list of three 60 Hz modes here; Unity lists the modes the display reports.
        /// </summary>
        public static Resolution[] resolutions { get; } =
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1600, height = 900, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static void SetResolution(int _width, int _height, FullScreenMode _mode)
        {
            PlayerPrefs.SetInt(WIDTH, _width);
            PlayerPrefs.SetInt(HEIGHT, _height);
            fullScreenMode = _mode;
        }
        public static void SetResolution(int _width, int _height, bool _fullscreen) => SetResolution(_width, _height, _fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
}
