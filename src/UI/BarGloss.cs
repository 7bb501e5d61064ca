using UnityEngine;

namespace chronicle.UI
{
    /// <summary>
    /// Texture-based bevel for the <see cref="StatsBar"/>.
    ///
    /// Translucent overlays painted over whatever colour is behind them:
    /// white fading in from the left and the top, black creeping in from the
    /// right. Because they are overlaid rather than baked in, every colour
    /// override still gets the bevel.
    /// </summary>
    public static class BarGloss
    {
        /// <summary>Width of the overlay, runtime-only.</summary>
        public const int WIDTH = 64;

        /// <summary>Height of the overlay, runtime-only.</summary>
        public const int HEIGHT = 32;

        /// <summary>White at the left edge, fading to clear.</summary>
        public const float LEFT_WHITE = 0.22f;

        /// <summary>Black at the right edge, ramping in.</summary>
        public const float RIGHT_BLACK = 0.28f;

        /// <summary>White across the whole top, bright at the very edge
        /// (<see cref="TOP_WHITE"/>) and fading to clear over
        /// <see cref="TOP_FADE_END"/> of the height.</summary>
        public const float TOP_WHITE = 0.28f;

        /// <summary>How far down the top highlight reaches before it is gone.</summary>
        public const float TOP_FADE_END = 0.55f;

        /// <summary>The band is a 1D map walked up the fill, so it lives in its
        /// own texture rather than this one.</summary>
        public const int BAND_TEX_WIDTH = 4;

        public const int BAND_TEX_HEIGHT = 128;

        /// <summary>Peak bloom alpha at <see cref="BAND_CENTRE"/>.</summary>
        public const float BAND_WHITE = 0.40f;

        /// <summary>Where along the height, 0 top to 1 bottom, the band peaks.</summary>
        public const float BAND_CENTRE = 0.24f;

        /// <summary>Width of the Gaussian, on the same 0 to 1 scale.</summary>
        public const float BAND_SIGMA = 0.07f;

        /// <summary>Exponent used to turn a black overlay alpha into its linear coverage.</summary>
        private const float BLACK_GAMMA = 2.2f;

        private static Texture2D texture;

        private static Texture2D band;

        /// <summary>Lazily built and shared.</summary>
        public static Texture2D Texture => texture != null
            ? texture
            : texture = Build("BarGloss", WIDTH, HEIGHT, Sample);

        /// <param name="_u">0 at the left edge, 1 at the right.</param>
        /// <param name="_v">0 at the top, 1 at the bottom.</param>
        /// <returns>The composited grey with the overlay alpha, or fully clear
        /// where no layer contributes.</returns>
        public static Color Sample(float _u, float _v)
        {
            _u = Mathf.Clamp01(_u);
            _v = Mathf.Clamp01(_v);

            // The top highlight fades linearly from 0.28 at the top edge to nothing at 55% of the
            // height; below that it adds nothing.
            float _white = WhiteToLinear(_v < TOP_FADE_END ? TOP_WHITE * (1f - (_v / TOP_FADE_END)) : 0f);
            float _lighter = WhiteToLinear(LEFT_WHITE * (1f - _u));
            // Only the shadow uses BlackToLinear: at u = 1 an alpha of 0.28 becomes 1 - 0.72^2.2,
            // about 0.51 coverage.
            float _shadow = BlackToLinear(RIGHT_BLACK * _u);

            // Layers are composited in a fixed order: top white, left white,
            // then right black on top of both.
            float _hue = 0f;
            float _alpha = 0f;

            // The order matters, because the black is laid last and so darkens the white layers
            // under it on the right.
            Over(1f, _white, ref _hue, ref _alpha);
            Over(1f, _lighter, ref _hue, ref _alpha);
            Over(0f, _shadow, ref _hue, ref _alpha);

            // With no coverage the grey would divide by zero, so the texel is returned fully
            // clear.
            if (_alpha <= 0f)
                return Color.clear;

            // The hue accumulates premultiplied by alpha, so it is divided back out before
            // conversion.
            float _value = LinearToSrgb(_hue / _alpha);
            return new Color(_value, _value, _value, _alpha);
        }

        /// <summary>
        /// The bloom as a map along the height of the fill: a Gaussian band of white
        /// centred on <see cref="BAND_CENTRE"/>.
        /// </summary>
        public static Texture2D Band => band != null
            ? band
            : band = Build("BarGlossBand", BAND_TEX_WIDTH, BAND_TEX_HEIGHT, SampleBand);

        /// <summary>Hue 1 (white) with 0 to 1 alpha, peaking at and symmetric
        /// about <see cref="BAND_CENTRE"/>.</summary>
        public static Color SampleBand(float _u, float _v)
        {
            _v = Mathf.Clamp01(_v);

            float _d = _v - BAND_CENTRE;

            // This gives a peak alpha of 0.40 at v = 0.24, falling to about 60% of the peak at
            // 0.07 either side, before the sRGB-to-linear step.
            float _white = WhiteToLinear(BAND_WHITE * Mathf.Exp(-(_d * _d) / (2f * BAND_SIGMA * BAND_SIGMA)));

            // BAND_TEX_WIDTH texels across, every one the same column: the
            // band does not vary sideways, it is the same pulse along the
            // whole fill.
            return new Color(1f, 1f, 1f, _white);
        }

        /// <summary>
        /// Standard "over" compositing in premultiplied form: grey is the new layer's colour, and
        /// _o and _a accumulate the result.
        /// </summary>
        private static void Over(float _grey, float _alpha, ref float _o, ref float _a)
        {
            _o = _grey * _alpha + _o * (1f - _alpha);
            _a = _alpha + _a * (1f - _alpha);
        }

        /// <summary>White alpha as laid on the runtime texture.</summary>
        private static float WhiteToLinear(float _alpha)
        {
            return SrgbToLinear(_alpha);
        }

        /// <summary>Black alpha as laid on the runtime texture.</summary>
        private static float BlackToLinear(float _alpha)
        {
            // Applying the gamma to the uncovered part keeps 0 at 0 and 1 at 1 while raising
            // everything between.
            return 1f - Mathf.Pow(1f - _alpha, BLACK_GAMMA);
        }

        private static float SrgbToLinear(float _c)
        {
            return _c <= 0.04045f ? _c / 12.92f : Mathf.Pow((_c + 0.055f) / 1.055f, 2.4f);
        }

        private static float LinearToSrgb(float _c)
        {
            _c = Mathf.Clamp01(_c);
            return _c <= 0.0031308f ? _c * 12.92f : 1.055f * Mathf.Pow(_c, 1f / 2.4f) - 0.055f;
        }

        private static Texture2D Build(string _name, int _width, int _height,
                                       System.Func<float, float, Color> _sample)
        {
            // A runtime texture, not an asset: HideAndDontSave keeps it
            // out of the hierarchy and out of scene saves. RGBA32
            // and linear keep the alpha ramp free of sRGB rounding.
            var _tex = new Texture2D(_width, _height, TextureFormat.RGBA32, false, false)
            {
                name = _name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };

            var _pixels = new Color[_width * _height];

            for (int _y = 0; _y < _height; _y++)
            {
                for (int _x = 0; _x < _width; _x++)
                {
                    // +0.5 samples the texel centre. Sampling the corner would
                    // put the first texel at u = 0 and pull the gradient in
                    // half a texel, worst at this resolution.
                    _pixels[(_y * _width) + _x] = _sample((_x + 0.5f) / _width, 1f - ((_y + 0.5f) / _height));
                }
            }

            _tex.SetPixels(_pixels);
            // Keeping the texture readable leaves a CPU copy of the pixels alongside the GPU copy.
            _tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            return _tex;
        }
    }
}
