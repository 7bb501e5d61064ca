using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Shared math for SlotRenderer.Glyph, which draws a slot as one icon whose fraction is the effect's share of its
    /// maximum and whose palette name is its band across a fixed range. Pure and stateless.
    /// </summary>
    public static class SlotRenderMath
    {
        public const int BANDS = 3;
        public const int MAX_RANK = 10;

        /// <summary>
        /// Splits slot magnitudes 1..maxLevel into _bands equal bands (remainder goes to the lowest bands). Past the cap
        /// _glyph reaches _bands and the progression continues as sub-steps _step of _steps renderers can index - meter
        /// length or tint within the last name. Which axis the continuation uses, and where it starts, is _cap.
        /// </summary>
        public static void BandOf(int _magnitude, int _maxLevel, RampCap _cap, out int _glyph, out int _step, out int _steps, int _bands = BANDS)
        {
            _glyph = 0;
            _step = 0;
            _steps = 0;
            // Zero or negative inputs yield glyph 0 with no steps.
            if (_maxLevel <= 0 || _magnitude <= 0 || _bands <= 0)
            {
                return;
            }

            int glyphLevels = _maxLevel;
            switch (_cap)
            {
                case RampCap.TopLevel:
                    // the top level gets its own glyph; the levels below it share the bands
                    if (_magnitude >= _maxLevel)
                    {
                        _glyph = _bands;
                        return;
                    }
                    // Example: maximum 7 gives level 7 the top glyph and levels 1..6 split 2/2/2.
                    glyphLevels = _maxLevel - 1;
                    break;
                case RampCap.RankTen:
                    // from rank ten on the top glyph holds and the overflow past it counts as steps; below rank ten
                    // the levels up to nine (or the maximum, if lower) share the bands
                    if (_magnitude >= MAX_RANK)
                    {
                        _glyph = _bands;
                        // Maximum 12 makes overflow 3, and magnitude 11 lands at step 2 of 3; with
                        // maximum 10 overflow is 1 and no steps are reported.
                        int overflow = _maxLevel - MAX_RANK + 1;
                        if (overflow > 1)
                        {
                            _step = _magnitude - MAX_RANK + 1;
                            _steps = overflow;
                        }
                        return;
                    }
                    // Levels 1..9 share the bands when the maximum reaches ten.
                    glyphLevels = _maxLevel < MAX_RANK ? _maxLevel : MAX_RANK - 1;
                    break;
            }
            // A maximum of one under TopLevel leaves no levels below the top, so the top glyph is
            // used.
            if (glyphLevels <= 0)
            {
                _glyph = _bands;
                return;
            }

            // Example: 7 levels in 3 bands give widths 3, 2, 2, so magnitude 4 is band 1, step 1
            // of 2.
            int bottom = glyphLevels / _bands;
            int remainder = glyphLevels % _bands;
            int start = 0;
            for (int band = 0; band < _bands; band++)
            {
                int width = bottom + (band < remainder ? 1 : 0);
                // With fewer levels than bands the upper bands have width zero and are skipped.
                if (width <= 0)
                {
                    continue;
                }
                if (_magnitude <= start + width)
                {
                    _glyph = band;
                    _step = _magnitude - start;
                    _steps = width;
                    return;
                }
                start += width;
            }
            // Magnitudes past the banded range land at the last band with a single step.
            _glyph = _bands - 1;
            _step = 1;
            _steps = 1;
        }

        /// <summary>
        /// Maps _step of _steps into one of the slot's _count palette entries. _step 1.._steps spans the first to the
        /// last entry; two steps hit the extremes exactly.
        /// </summary>
        public static int TintIndex(int _step, int _steps, int _count)
        {
            if (_count <= 1 || _steps <= 1)
            {
                return 0;
            }
            // Step 2 of 3 across 5 entries gives round(0.5 × 4) = index 2.
            return Mathf.Clamp(Mathf.RoundToInt((_step - 1) / (float)(_steps - 1) * (_count - 1)), 0, _count - 1);
        }

        /// <summary>The render cache key: render again only when some slot's magnitude changed.</summary>
        public static bool LevelsMatch(int[] _cached, int[] _current)
        {
            // A null array or a change in slot count forces a re-render.
            if (_cached == null || _current == null || _cached.Length != _current.Length)
            {
                return false;
            }
            for (int i = 0; i < _cached.Length; i++)
            {
                if (_cached[i] != _current[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
