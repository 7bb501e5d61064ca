// Stand-in for UI Toolkit's styles: inline IStyle values, resolvedStyle read back from them, custom properties, the style value types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements {
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4, SpaceEvenly = 5 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum AngleUnit { Degree = 0, Gradian = 1, Radian = 2, Turn = 3 }

    // ---- values ----

    public struct Length : IEquatable<Length> {
        public Length(float _value) : this(_value, LengthUnit.Pixel) { }
        public Length(float _value, LengthUnit _unit) { value = _value; unit = _unit; keyword = StyleKeyword.Undefined; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        internal StyleKeyword keyword;

        public static Length Percent(float _value) => new Length(_value, LengthUnit.Percent);
        public static Length Auto() => new Length { keyword = StyleKeyword.Auto };
        public static Length None() => new Length { keyword = StyleKeyword.None };
        public bool IsAuto() => keyword == StyleKeyword.Auto;
        public bool IsNone() => keyword == StyleKeyword.None;

        public static implicit operator Length(float _value) => new Length(_value);
        public static bool operator ==(Length _a, Length _b) => _a.Equals(_b);
        public static bool operator !=(Length _a, Length _b) => !_a.Equals(_b);
        public bool Equals(Length _other) => value == _other.value && unit == _other.unit && keyword == _other.keyword;
        public override bool Equals(object _obj) => _obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit, keyword);
        public override string ToString() => keyword == StyleKeyword.Auto ? "auto" : keyword == StyleKeyword.None ? "none" : value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct Angle : IEquatable<Angle> {
        public Angle(float _value) : this(_value, AngleUnit.Degree) { }
        public Angle(float _value, AngleUnit _unit) { value = _value; unit = _unit; }
        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public static Angle Degrees(float _value) => new Angle(_value, AngleUnit.Degree);
        public static Angle Radians(float _value) => new Angle(_value, AngleUnit.Radian);
        public static Angle Gradians(float _value) => new Angle(_value, AngleUnit.Gradian);
        public static Angle Turns(float _value) => new Angle(_value, AngleUnit.Turn);
        public static Angle None() => new Angle(0f);


        public static implicit operator Angle(float _value) => new Angle(_value);
        public static bool operator ==(Angle _a, Angle _b) => _a.Equals(_b);
        public static bool operator !=(Angle _a, Angle _b) => !_a.Equals(_b);
        public bool Equals(Angle _other) => value == _other.value && unit == _other.unit;
        public override bool Equals(object _obj) => _obj is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct Background : IEquatable<Background> {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public static Background FromTexture2D(Texture2D _t) => new Background { texture = _t };
        public static Background FromSprite(Sprite _s) => new Background { sprite = _s };
        public static bool operator ==(Background _a, Background _b) => _a.Equals(_b);
        public static bool operator !=(Background _a, Background _b) => !_a.Equals(_b);
        public bool Equals(Background _other) => texture == _other.texture && sprite == _other.sprite && renderTexture == _other.renderTexture;
        public override bool Equals(object _obj) => _obj is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture);
    }

    public struct Rotate {
        public Rotate(Angle _angle) { angle = _angle; axis = Vector3.forward; }
        public Rotate(Angle _angle, Vector3 _axis) { angle = _angle; axis = _axis; }
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public static Rotate None() => new Rotate(Angle.None());
    }

    public struct Scale {
        public Scale(Vector2 _scale) { value = new Vector3(_scale.x, _scale.y, 1f); }
        public Scale(Vector3 _scale) { value = _scale; }
        public Vector3 value { get; set; }
        public static Scale None() => new Scale(Vector3.one);
    }

    public struct Translate {
        public Translate(Length _x, Length _y) { x = _x; y = _y; z = 0f; }
        public Translate(Length _x, Length _y, float _z) { x = _x; y = _y; z = _z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static Translate None() => new Translate(0f, 0f);
    }

    public struct MaterialDefinition {
        public MaterialDefinition(Material _material) { material = _material; }
        public Material material { get; set; }
        public static implicit operator MaterialDefinition(Material _m) => new MaterialDefinition(_m);
    }

    // ---- style values: a value or a keyword (Undefined = not set inline) ----

    public interface IStyleValue<T> {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    /// <summary>Any style value's keyword (lets the inline style store and read values of every kind).</summary>
    internal interface IStyleKeyword {
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>, IStyleKeyword, IEquatable<StyleLength> {
        Length v; StyleKeyword k;
        public StyleLength(float _v) { v = new Length(_v); k = StyleKeyword.Undefined; }
        public StyleLength(Length _v) { v = _v; k = _v.IsAuto() ? StyleKeyword.Auto : _v.IsNone() ? StyleKeyword.None : StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword _k) { v = default; k = _k; }
        public Length value { get => k == StyleKeyword.Auto ? Length.Auto() : k == StyleKeyword.None ? Length.None() : v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleLength(StyleKeyword _k) => new StyleLength(_k);
        public static implicit operator StyleLength(float _v) => new StyleLength(_v);
        public static implicit operator StyleLength(Length _v) => new StyleLength(_v);
        public static bool operator ==(StyleLength _a, StyleLength _b) => _a.Equals(_b);
        public static bool operator !=(StyleLength _a, StyleLength _b) => !_a.Equals(_b);
        public bool Equals(StyleLength _o) => k == _o.k && v == _o.v;
        public override bool Equals(object _o) => _o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k != StyleKeyword.Undefined ? k.ToString() : v.ToString();
    }

    public struct StyleFloat : IStyleValue<float>, IStyleKeyword, IEquatable<StyleFloat> {
        float v; StyleKeyword k;
        public StyleFloat(float _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword _k) { v = 0f; k = _k; }
        public float value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleFloat(StyleKeyword _k) => new StyleFloat(_k);
        public static implicit operator StyleFloat(float _v) => new StyleFloat(_v);
        public static bool operator ==(StyleFloat _a, StyleFloat _b) => _a.Equals(_b);
        public static bool operator !=(StyleFloat _a, StyleFloat _b) => !_a.Equals(_b);
        public bool Equals(StyleFloat _o) => k == _o.k && v == _o.v;
        public override bool Equals(object _o) => _o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k != StyleKeyword.Undefined ? k.ToString() : v.ToString(CultureInfo.InvariantCulture);
    }

    public struct StyleInt : IStyleValue<int>, IStyleKeyword, IEquatable<StyleInt> {
        int v; StyleKeyword k;
        public StyleInt(int _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword _k) { v = 0; k = _k; }
        public int value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleInt(StyleKeyword _k) => new StyleInt(_k);
        public static implicit operator StyleInt(int _v) => new StyleInt(_v);
        public static bool operator ==(StyleInt _a, StyleInt _b) => _a.Equals(_b);
        public static bool operator !=(StyleInt _a, StyleInt _b) => !_a.Equals(_b);
        public bool Equals(StyleInt _o) => k == _o.k && v == _o.v;
        public override bool Equals(object _o) => _o is StyleInt s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
    }

    public struct StyleColor : IStyleValue<Color>, IStyleKeyword, IEquatable<StyleColor> {
        Color v; StyleKeyword k;
        public StyleColor(Color _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword _k) { v = default; k = _k; }
        public Color value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleColor(StyleKeyword _k) => new StyleColor(_k);
        public static implicit operator StyleColor(Color _v) => new StyleColor(_v);
        public static bool operator ==(StyleColor _a, StyleColor _b) => _a.Equals(_b);
        public static bool operator !=(StyleColor _a, StyleColor _b) => !_a.Equals(_b);
        public static bool operator ==(StyleColor _a, Color _b) => _a.k == StyleKeyword.Undefined && _a.v == _b;
        public static bool operator !=(StyleColor _a, Color _b) => !(_a == _b);
        public bool Equals(StyleColor _o) => k == _o.k && v == _o.v;
        public override bool Equals(object _o) => _o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
    }

    public struct StyleEnum<T> : IStyleValue<T>, IStyleKeyword, IEquatable<StyleEnum<T>> where T : struct, IConvertible {
        T v; StyleKeyword k;
        public StyleEnum(T _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword _k) { v = default; k = _k; }
        public T value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleEnum<T>(StyleKeyword _k) => new StyleEnum<T>(_k);
        public static implicit operator StyleEnum<T>(T _v) => new StyleEnum<T>(_v);
        public static bool operator ==(StyleEnum<T> _a, StyleEnum<T> _b) => _a.Equals(_b);
        public static bool operator !=(StyleEnum<T> _a, StyleEnum<T> _b) => !_a.Equals(_b);
        public bool Equals(StyleEnum<T> _o) => k == _o.k && EqualityComparer<T>.Default.Equals(v, _o.v);
        public override bool Equals(object _o) => _o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
        public override string ToString() => k != StyleKeyword.Undefined ? k.ToString() : v.ToString();
    }

    public struct StyleBackground : IStyleValue<Background>, IStyleKeyword, IEquatable<StyleBackground> {
        Background v; StyleKeyword k;
        public StyleBackground(Background _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D _v) : this(Background.FromTexture2D(_v)) { }
        public StyleBackground(Sprite _v) : this(Background.FromSprite(_v)) { }
        public StyleBackground(StyleKeyword _k) { v = default; k = _k; }
        public Background value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleBackground(StyleKeyword _k) => new StyleBackground(_k);
        public static implicit operator StyleBackground(Background _v) => new StyleBackground(_v);
        public static implicit operator StyleBackground(Texture2D _v) => new StyleBackground(_v);
        public static bool operator ==(StyleBackground _a, StyleBackground _b) => _a.Equals(_b);
        public static bool operator !=(StyleBackground _a, StyleBackground _b) => !_a.Equals(_b);
        public bool Equals(StyleBackground _o) => k == _o.k && v == _o.v;
        public override bool Equals(object _o) => _o is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k);
    }

    public struct StyleRotate : IStyleValue<Rotate>, IStyleKeyword {
        Rotate v; StyleKeyword k;
        public StyleRotate(Rotate _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword _k) { v = default; k = _k; }
        public Rotate value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleRotate(StyleKeyword _k) => new StyleRotate(_k);
        public static implicit operator StyleRotate(Rotate _v) => new StyleRotate(_v);
    }

    public struct StyleScale : IStyleValue<Scale>, IStyleKeyword {
        Scale v; StyleKeyword k;
        public StyleScale(Scale _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleScale(Vector2 _v) : this(new Scale(_v)) { }
        public StyleScale(StyleKeyword _k) { v = default; k = _k; }
        public Scale value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleScale(StyleKeyword _k) => new StyleScale(_k);
        public static implicit operator StyleScale(Scale _v) => new StyleScale(_v);
        public static implicit operator StyleScale(Vector2 _v) => new StyleScale(_v);
    }

    public struct StyleTranslate : IStyleValue<Translate>, IStyleKeyword {
        Translate v; StyleKeyword k;
        public StyleTranslate(Translate _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword _k) { v = default; k = _k; }
        public Translate value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleTranslate(StyleKeyword _k) => new StyleTranslate(_k);
        public static implicit operator StyleTranslate(Translate _v) => new StyleTranslate(_v);
    }

    public struct StyleMaterialDefinition : IStyleValue<MaterialDefinition>, IStyleKeyword {
        MaterialDefinition v; StyleKeyword k;
        public StyleMaterialDefinition(MaterialDefinition _v) { v = _v; k = StyleKeyword.Undefined; }
        public StyleMaterialDefinition(Material _v) : this(new MaterialDefinition(_v)) { }
        public StyleMaterialDefinition(StyleKeyword _k) { v = default; k = _k; }
        public MaterialDefinition value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleMaterialDefinition(StyleKeyword _k) => new StyleMaterialDefinition(_k);
        public static implicit operator StyleMaterialDefinition(Material _v) => new StyleMaterialDefinition(_v);
        public static implicit operator StyleMaterialDefinition(MaterialDefinition _v) => new StyleMaterialDefinition(_v);
    }

    // ---- IStyle: the inline style ----

    public interface IStyle {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength flexBasis { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
        StyleMaterialDefinition unityMaterial { get; set; }
    }

    /// <summary>An element's inline style: plain storage; setting a keyword such as Null gives the property back to the style sheets.</summary>
    internal sealed class InlineStyle : IStyle {
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Set(value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Align> alignContent { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength flexBasis { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
        public StyleMaterialDefinition unityMaterial { get => Get<StyleMaterialDefinition>(); set => Set(value); }

        /// <summary>Inline custom properties (--name: value), as written.</summary>
        public Dictionary<string, string> custom;

        /// <summary>The properties set inline, by IStyle property name; an unset one reads back as StyleKeyword.Null.</summary>
        readonly Dictionary<string, object> values = new();

        T Get<T>([CallerMemberName] string _name = null) where T : struct, IStyleKeyword {
            if (values.TryGetValue(_name, out object v)) return (T)v;
            IStyleKeyword unset = default(T);
            unset.keyword = StyleKeyword.Null;
            return (T)unset;
        }

        void Set<T>(T _value, [CallerMemberName] string _name = null) where T : struct, IStyleKeyword {
            if (values.TryGetValue(_name, out object was) && was.Equals(_value)) return;
            if (_value.keyword == StyleKeyword.Null) values.Remove(_name); else values[_name] = _value;
            VisualElement.LayoutChanged();
        }

        /// <summary>The inline value when one is set with a value (not a keyword).</summary>
        public bool Has<T>(string _name, out T _value) where T : struct, IStyleKeyword {
            if (values.TryGetValue(_name, out object v) && ((T)v).keyword == StyleKeyword.Undefined) { _value = (T)v; return true; }
            _value = default;
            return false;
        }

        /// <summary>Sets a property by name from a parsed value (UXML inline style).</summary>
        internal void SetRaw(string _name, object _value) { values[_name] = _value; VisualElement.LayoutChanged(); }
    }

    // ---- resolvedStyle: the inline value, else the initial value (no style sheets are applied) ----

    public interface IResolvedStyle {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        Align alignSelf { get; }
        Align alignItems { get; }
        Justify justifyContent { get; }
        FlexDirection flexDirection { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float width { get; }
        float height { get; }
        StyleFloat minWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat maxHeight { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float opacity { get; }
        float fontSize { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color unityBackgroundImageTintColor { get; }
        Background backgroundImage { get; }
        Rotate rotate { get; }
        Scale scale { get; }
        Translate translate { get; }
    }

    /// <summary>
    /// Values here are read from the inline style at the moment of each call, so a change to
    /// element.style shows in resolvedStyle at once. In Unity, resolvedStyle only catches up after
    /// the panel's next style and layout pass.
    /// </summary>
    internal sealed class ResolvedStyle : IResolvedStyle {
        readonly VisualElement owner;
        public ResolvedStyle(VisualElement _owner) { owner = _owner; }
        InlineStyle s => owner.inlineStyle;

        T E<T>(string _name, T _initial) where T : struct, IConvertible => s.Has(_name, out StyleEnum<T> v) ? v.value : _initial;
        float F(string _name, float _initial) => s.Has(_name, out StyleFloat v) ? v.value : _initial;
        Color C(string _name, Color _initial) => s.Has(_name, out StyleColor v) ? v.value : _initial;
        float L(string _name, bool _horizontal) => s.Has(_name, out StyleLength v) ? owner.ResolveLength(v.value, _horizontal) : 0f;
        StyleFloat Limit(string _name, bool _horizontal, StyleKeyword _initial) => s.Has(_name, out StyleLength v) ? owner.ResolveLength(v.value, _horizontal) : new StyleFloat(_initial);

        /// <summary>Inherited properties: the nearest inline value up the tree.</summary>
        static bool Inherited<T>(VisualElement _e, string _name, out T _value) where T : struct, IStyleKeyword {
            for (; _e != null; _e = _e.hierarchy.parent)
                if (_e.inlineStyle.Has(_name, out _value)) return true;
            _value = default;
            return false;
        }

        public DisplayStyle display => E(nameof(display), DisplayStyle.Flex);
        public Visibility visibility => Inherited(owner, nameof(visibility), out StyleEnum<Visibility> v) ? v.value : Visibility.Visible;
        public Position position => E(nameof(position), Position.Relative);
        public Align alignSelf => E(nameof(alignSelf), Align.Auto);
        public Align alignItems => E(nameof(alignItems), Align.Stretch);
        public Justify justifyContent => E(nameof(justifyContent), Justify.FlexStart);
        public FlexDirection flexDirection => E(nameof(flexDirection), FlexDirection.Column);
        public float left => L(nameof(left), true);
        public float top => L(nameof(top), false);
        public float right => L(nameof(right), true);
        public float bottom => L(nameof(bottom), false);
        public float width => owner.layout.width;
        public float height => owner.layout.height;
        public StyleFloat minWidth => Limit(nameof(minWidth), true, StyleKeyword.Auto);
        public StyleFloat minHeight => Limit(nameof(minHeight), false, StyleKeyword.Auto);
        public StyleFloat maxWidth => Limit(nameof(maxWidth), true, StyleKeyword.None);
        public StyleFloat maxHeight => Limit(nameof(maxHeight), false, StyleKeyword.None);
        public float marginLeft => L(nameof(marginLeft), true);
        public float marginTop => L(nameof(marginTop), false);
        public float marginRight => L(nameof(marginRight), true);
        public float marginBottom => L(nameof(marginBottom), false);
        public float paddingLeft => L(nameof(paddingLeft), true);
        public float paddingTop => L(nameof(paddingTop), false);
        public float paddingRight => L(nameof(paddingRight), true);
        public float paddingBottom => L(nameof(paddingBottom), false);
        public float borderLeftWidth => F(nameof(borderLeftWidth), 0f);
        public float borderTopWidth => F(nameof(borderTopWidth), 0f);
        public float borderRightWidth => F(nameof(borderRightWidth), 0f);
        public float borderBottomWidth => F(nameof(borderBottomWidth), 0f);
        public float borderTopLeftRadius => L(nameof(borderTopLeftRadius), true);
        public float borderTopRightRadius => L(nameof(borderTopRightRadius), true);
        public float borderBottomLeftRadius => L(nameof(borderBottomLeftRadius), true);
        public float borderBottomRightRadius => L(nameof(borderBottomRightRadius), true);
        public float flexGrow => F(nameof(flexGrow), 0f);
        public float flexShrink => F(nameof(flexShrink), 1f);
        public float opacity => F(nameof(opacity), 1f);
        public float fontSize => Inherited(owner, nameof(fontSize), out StyleLength v) ? v.value.value : 12f;
        public Color color => Inherited(owner, nameof(color), out StyleColor v) ? v.value : Color.black;
        public Color backgroundColor => C(nameof(backgroundColor), Color.clear);
        public Color unityBackgroundImageTintColor => C(nameof(unityBackgroundImageTintColor), Color.white);
        public Background backgroundImage => s.Has(nameof(backgroundImage), out StyleBackground v) ? v.value : default;
        public Rotate rotate => s.Has(nameof(rotate), out StyleRotate v) ? v.value : Rotate.None();
        public Scale scale => s.Has(nameof(scale), out StyleScale v) ? v.value : Scale.None();
        public Translate translate => s.Has(nameof(translate), out StyleTranslate v) ? v.value : Translate.None();
    }

    // ---- custom properties ----

    public struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>> {
        public CustomStyleProperty(string _propertyName) {
            if (string.IsNullOrEmpty(_propertyName) || !_propertyName.StartsWith("--"))
                throw new ArgumentException($"Custom style property \"{_propertyName}\" must start with \"--\" prefix.");
            name = _propertyName;
        }
        public string name { get; }
        public bool Equals(CustomStyleProperty<T> _other) => name == _other.name;
        public override bool Equals(object _obj) => _obj is CustomStyleProperty<T> p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public static bool operator ==(CustomStyleProperty<T> _a, CustomStyleProperty<T> _b) => _a.Equals(_b);
        public static bool operator !=(CustomStyleProperty<T> _a, CustomStyleProperty<T> _b) => !_a.Equals(_b);
    }

    public interface ICustomStyle {
        bool TryGetValue(CustomStyleProperty<float> _property, out float _value);
        bool TryGetValue(CustomStyleProperty<int> _property, out int _value);
        bool TryGetValue(CustomStyleProperty<bool> _property, out bool _value);
        bool TryGetValue(CustomStyleProperty<Color> _property, out Color _value);
        bool TryGetValue(CustomStyleProperty<Texture2D> _property, out Texture2D _value);
        bool TryGetValue(CustomStyleProperty<string> _property, out string _value);
    }

    /// <summary>The custom properties an element sees: its own inline ones, else the nearest ancestor's (they inherit).</summary>
    internal sealed class CustomStyle : ICustomStyle {
        readonly VisualElement owner;
        public CustomStyle(VisualElement _owner) { owner = _owner; }

        internal bool Raw(string _name, out string _raw) {
            for (VisualElement e = owner; e != null; e = e.hierarchy.parent)
                if (e.inlineStyle.custom != null && e.inlineStyle.custom.TryGetValue(_name, out _raw)) return true;
            _raw = null;
            return false;
        }

        internal bool Any() {
            for (VisualElement e = owner; e != null; e = e.hierarchy.parent)
                if (e.inlineStyle.custom != null && e.inlineStyle.custom.Count > 0) return true;
            return false;
        }

        public bool TryGetValue(CustomStyleProperty<float> _property, out float _value) {
            _value = 0f;
            return Raw(_property.name, out string raw) && StyleParser.TryFloat(raw, out _value);
        }
        public bool TryGetValue(CustomStyleProperty<int> _property, out int _value) {
            _value = 0;
            if (!Raw(_property.name, out string raw) || !StyleParser.TryFloat(raw, out float f)) return false;
            _value = (int)f;
            return true;
        }
        public bool TryGetValue(CustomStyleProperty<bool> _property, out bool _value) {
            _value = false;
            return Raw(_property.name, out string raw) && bool.TryParse(raw.Trim(), out _value);
        }
        public bool TryGetValue(CustomStyleProperty<Color> _property, out Color _value) {
            _value = Color.clear;
            return Raw(_property.name, out string raw) && StyleParser.TryColor(raw, out _value);
        }
        public bool TryGetValue(CustomStyleProperty<Texture2D> _property, out Texture2D _value) {
            _value = null;
            if (!Raw(_property.name, out string raw)) return false;
            _value = StyleParser.Resource(raw);
            return _value != null;
        }
        public bool TryGetValue(CustomStyleProperty<string> _property, out string _value) {
            if (!Raw(_property.name, out _value)) return false;
            _value = _value.Trim().Trim('"', '\'');
            return true;
        }
    }
}
