// Stand-in for Unity's Color: RGBA floats in 0..1 with Unity's presets, sRGB conversions and HSV helpers.
using System;
using System.Globalization;

namespace UnityEngine {
    /// <summary>
    /// Unlike Unity's Color, this struct has no gamma, grayscale, maxColorComponent, LerpUnclamped
    /// or RGBToHSV. Linear is its only colour-space conversion, and it goes one way, from sRGB to
    /// linear.
    /// </summary>
    public struct Color : IEquatable<Color>, IFormattable {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public float this[int index] {
            get {
                switch (index) {
                    case 0: return r;
                    case 1: return g;
                    case 2: return b;
                    case 3: return a;
                    default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!");
                }
            }
            set {
                switch (index) {
                    case 0: r = value; break;
                    case 1: g = value; break;
                    case 2: b = value; break;
                    case 3: a = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!");
                }
            }
        }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color orange => new Color(1f, 0.6470588f, 0f, 1f);

        // sRGB to linear and back, per channel; alpha is left as is.
        public Color linear => new Color(GammaToLinearSpace(r), GammaToLinearSpace(g), GammaToLinearSpace(b), a);

        public static Color Lerp(Color a, Color b, float t) {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator *(float b, Color a) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);

        public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);



        public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);

        public static Color HSVToRGB(float H, float S, float V, bool hdr) {
            Color result = white;
            if (S == 0f) {
                result.r = V;
                result.g = V;
                result.b = V;
            } else if (V == 0f) {
                result.r = 0f;
                result.g = 0f;
                result.b = 0f;
            } else {
                result.r = 0f;
                result.g = 0f;
                result.b = 0f;
                float hToFloor = H * 6f;
                int sector = (int)Mathf.Floor(hToFloor);
                float t = hToFloor - sector;
                float var1 = V * (1f - S);
                float var2 = V * (1f - S * t);
                float var3 = V * (1f - S * (1f - t));
                switch (sector) {
                    case 0: result.r = V; result.g = var3; result.b = var1; break;
                    case 1: result.r = var2; result.g = V; result.b = var1; break;
                    case 2: result.r = var1; result.g = V; result.b = var3; break;
                    case 3: result.r = var1; result.g = var2; result.b = V; break;
                    case 4: result.r = var3; result.g = var1; result.b = V; break;
                    case 5: result.r = V; result.g = var1; result.b = var2; break;
                    case 6: result.r = V; result.g = var3; result.b = var1; break;
                    case -1: result.r = V; result.g = var1; result.b = var2; break;
                }
                if (!hdr) {
                    result.r = Mathf.Clamp(result.r, 0f, 1f);
                    result.g = Mathf.Clamp(result.g, 0f, 1f);
                    result.b = Mathf.Clamp(result.b, 0f, 1f);
                }
            }
            return result;
        }

        public override bool Equals(object other) => other is Color c && Equals(c);
        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override int GetHashCode() => ((Vector4)this).GetHashCode();

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);

        public string ToString(string format, IFormatProvider formatProvider) {
            if (string.IsNullOrEmpty(format)) {
                format = "F3";
            }
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            return string.Format("RGBA({0}, {1}, {2}, {3})", r.ToString(format, formatProvider), g.ToString(format, formatProvider), b.ToString(format, formatProvider), a.ToString(format, formatProvider));
        }

        private static float GammaToLinearSpace(float value) {
            if (value <= 0.04045f) {
                return value / 12.92f;
            }
            if (value < 1f) {
                return (float)Math.Pow((value + 0.055) / 1.055, 2.4);
            }
            return (float)Math.Pow(value, 2.2);
        }

    }
}
