using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Renders a skill's slotParameters as a row of glyphs. Each cell shows the current level of its slot
    /// as an icon and a tint. An optional segmented bar along the bottom says how far into its band the
    /// current level has reached.
    /// </summary>
    [UxmlElement]
    public partial class GlyphStrip : VisualElement
    {
        // Anything beyond this is dropped rather than wrapped.
        private const int MAX_CELLS = 4;

        // Memo of the last (definition, levels) pair this strip drew, so an unchanged skill is not rebuilt.
        private SkillDefinition lastDefinition;
        /// <summary>
        /// Null until a strip with at least one cell has been remembered, and cleared again
        /// whenever the strip is blanked.
        /// </summary>
        private int[] lastLevels;
        /// <summary>
        /// Reused between calls and resized only when the parameter count changes, so an unchanged
        /// skill allocates nothing per call.
        /// </summary>
        private int[] scratch;   // compared against lastLevels, copied over lastLevels when they differ

        /// <summary>Temperature bands per direction, and the colour steps each ramp spans.</summary>
        private const int TEMPERATURE_BANDS = 2;
        /// <summary>
        /// With five steps the ramp index runs 0 to 4, so Lerp is sampled at 0, 0.25, 0.5, 0.75 and
        /// 1.
        /// </summary>
        private const int TEMPERATURE_TINTS = 5;

        // One colour per tier band.
        private static readonly Color[] TIER_COLORS =
        {
            new Color(0.886f, 0.318f, 0.165f),
            new Color(0.714f, 0.745f, 0.776f),
            new Color(1.000f, 0.631f, 0.078f),
            new Color(0.220f, 0.776f, 1.000f),
        };

        // The two ends of each temperature direction's ramp.
        private static readonly Color COLD_NEAR = new Color(0.749f, 0.871f, 0.988f);   // #bfdefc
        private static readonly Color COLD_FAR  = new Color(0.084f, 0.396f, 0.753f);   // #1565c0
        private static readonly Color HOT_NEAR  = new Color(1.000f, 0.863f, 0.706f);   // #ffdcb4
        private static readonly Color HOT_FAR   = new Color(0.871f, 0.204f, 0.031f);   // #de3408
        private static readonly Color NEUTRAL   = new Color(0.918f, 0.918f, 0.918f);   // #eaeaea

        // The ramp a direction's glyphs are tinted along, index 0 at the near end.
        private static readonly Color[] COLD_TINTS = TemperatureRamp(COLD_NEAR, COLD_FAR);
        /// <summary>
        /// Built from the static colours declared above; field initialisers run in textual order,
        /// so these must stay below the ends they read.
        /// </summary>
        private static readonly Color[] HOT_TINTS  = TemperatureRamp(HOT_NEAR,  HOT_FAR);

        public GlyphStrip()
        {
            AddToClassList("glyphStrip");
            pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Safe to call every frame: an unchanged definition and unchanged slot levels return early
        /// without touching the children.
        /// </summary>
        public void Show(Skill _skill)
        {
            // Any missing input hides the strip and drops the memo, so the next valid skill is
            // always rebuilt.
            if (_skill?.definition == null || _skill.slotLevels == null || IconManager.Instance == null)
            {
                if (childCount > 0)
                    Clear();

                Forget();
                style.display = DisplayStyle.None;
                return;
            }

            // Needs the definition to be non-null, so this must follow the guard above.
            if (NothingChanged(_skill))
                return;

            Clear();

            int cells = 0;

            // Parameters past the fourth drawn cell are never shown; parameters with no glyph do
            // not use up a cell.
            foreach (SkillParameter _p in _skill.definition.slotParameters)
            {
                if (cells >= MAX_CELLS)
                    break;

                // Indexes slotLevels by the parameter's slot, not by its position in
                // slotParameters.
                int _level = _skill.slotLevels[_p.slot];
                Texture2D _glyph = ResolveGlyph(_p, _skill, _level, out Color _tint, out int _lit, out int _steps);

                if (_glyph == null)
                    continue;

                Add(BuildCell(_glyph, _tint, _lit, _steps));
                cells++;
            }

            // The memo covers every slotParameter, not only the drawn ones, so a level change in a
            // skipped slot still forces a rebuild.
            style.display = cells > 0 ? DisplayStyle.Flex : DisplayStyle.None;

            // Memoise only real work: the blank cases carry no cells to protect, and remembering them would
            // leave a stale definition keyed against whatever was there before.
            if (cells > 0)
                Remember(_skill.definition);
            else
                Forget();
        }

        // True when the definition and every slot read are identical to what the children on screen were
        // drawn from.
        private bool NothingChanged(Skill _skill)
        {
            // Fills scratch as a side effect; Remember copies it, so the call order
            // NothingChanged, then Remember must hold.
            int _n = _skill.definition.slotParameters.Count;

            if (scratch == null || scratch.Length != _n)
                scratch = new int[_n];

            for (int _i = 0; _i < _n; _i++)
                scratch[_i] = _skill.slotLevels[_skill.definition.slotParameters[_i].slot];

            // Compares the definition by reference, so an edited definition that stays the same
            // object is caught only by its levels.
            return ReferenceEquals(_skill.definition, lastDefinition) && SlotRenderMath.LevelsMatch(lastLevels, scratch);
        }

        private void Remember(SkillDefinition _definition)
        {
            lastDefinition = _definition;

            if (lastLevels == null || lastLevels.Length != scratch.Length)
                lastLevels = new int[scratch.Length];

            System.Array.Copy(scratch, lastLevels, scratch.Length);
        }

        private void Forget()
        {
            lastDefinition = null;
            lastLevels = null;
        }

        private VisualElement BuildCell(Texture2D _glyph, Color _tint, int _lit, int _steps)
        {
            VisualElement _cell = new VisualElement();
            _cell.AddToClassList("glyphStrip_cell");

            VisualElement _element = new VisualElement();
            _element.AddToClassList("glyphStrip_glyph");
            _element.style.backgroundImage = new StyleBackground(_glyph);
            _element.style.unityBackgroundImageTintColor = new StyleColor(_tint);
            _cell.Add(_element);

            if (_steps > 0)
                _cell.Add(BuildBar(_lit, _steps));

            return _cell;
        }

        private VisualElement BuildBar(int _lit, int _steps)
        {
            VisualElement _bar = new VisualElement();
            _bar.AddToClassList("glyphStrip_bar");

            for (int _i = 0; _i < _steps; _i++)
            {
                VisualElement _seg = new VisualElement();
                _seg.AddToClassList("glyphStrip_bar_segment");

                if (_i < _lit)
                    _seg.AddToClassList("glyphStrip_bar_segment_on");

                // Drops the trailing gap so the segments end flush with the bar.
                if (_i == _steps - 1)
                    _seg.style.marginRight = 0;

                _bar.Add(_seg);
            }

            return _bar;
        }

        // Resolves the glyph for one slotParameter under the skill's CURRENT level in that slot.
        private Texture2D ResolveGlyph(SkillParameter _p, Skill _skill, int _level, out Color _tint, out int _lit, out int _steps)
        {
            IconManager.IconManager_Slots _s = IconManager.Instance.slots;

            // Set on every path, including the returns that draw nothing, so a caller that resolves no glyph
            // never has a stale value from whatever came before.
            _tint  = Color.white;
            _lit   = 0;
            _steps = 0;

            switch (_p.slotRenderer)
            {
                case SlotRenderer.Material:
                    PerkState _perk = _skill.slotPerk[_p.slot];

                    if (_perk?.definition == null)
                        return null;

                    float _configured = _p.CalculateValue(_level);
                    _tint = _perk.definition.TranslateValueColor(_configured);
                    return _perk.definition.TranslateValueIcon(_configured);
                case SlotRenderer.Temperature:
                    // Glyph by direction, tint by distance from 0.
                    return ResolveTemperature(_s, _p, _level, out _tint, out _lit, out _steps);
                case SlotRenderer.Speed:
                    return Ramp(_p, _level, RampCap.RankTen, out _lit, out _steps, _s.speed.slow, _s.speed.medium, _s.speed.fast, _s.speed.max);
                case SlotRenderer.Size:
                    return Ramp(_p, _level, RampCap.None, out _lit, out _steps, _s.size.small, _s.size.medium, _s.size.max);
                case SlotRenderer.Force:
                    _tint = Tier(_p, _level, out _lit, out _steps);
                    return _s.force;
                case SlotRenderer.Range:
                    _tint = Tier(_p, _level, out _lit, out _steps);
                    return _s.range;
                case SlotRenderer.Mass:
                    _tint = Tier(_p, _level, out _lit, out _steps);
                    // Falls back to the generic level glyph when no mass glyph is assigned.
                    return _s.mass != null ? _s.mass : _s.level;
                default:
                    _tint = Tier(_p, _level, out _lit, out _steps);
                    return _s.level;
            }
        }

        private static Texture2D Ramp(SkillParameter _p, int _level, RampCap _cap, out int _lit, out int _steps, params Texture2D[] _glyphs)
        {
            SlotRenderMath.BandOf(SkillParameter.Magnitude(_level), _p.GetMaxLevel(_level),
                _cap, out int _band, out _lit, out _steps, _bands: 3);

            // Clamps the band so a cap that yields more bands than glyphs still picks the last
            // glyph.
            return _glyphs[Mathf.Min(_band, _glyphs.Length - 1)];
        }

        // Colour by the level's tier band, the bar segments lit to match.
        private static Color Tier(SkillParameter _p, int _level, out int _lit, out int _steps)
        {
            SlotRenderMath.BandOf(SkillParameter.Magnitude(_level), _p.GetMaxLevel(_level),
                RampCap.TopLevel, out int _band, out _lit, out _steps, _bands: 3);

            return TIER_COLORS[Mathf.Min(_band, TIER_COLORS.Length - 1)];
        }

        // The family's ramp, from the near end to the far end.
        private static Color[] TemperatureRamp(Color _near, Color _far)
        {
            Color[] _ramp = new Color[TEMPERATURE_TINTS];

            for (int _i = 0; _i < TEMPERATURE_TINTS; _i++)
                _ramp[_i] = Color.Lerp(_near, _far, _i / (float) (TEMPERATURE_TINTS - 1));

            return _ramp;
        }

        private Texture2D ResolveTemperature(IconManager.IconManager_Slots _s, SkillParameter _p, int _level, out Color _tint, out int _lit, out int _steps)
        {
            _lit   = 0;
            _steps = 0;

            // Zero has neither direction, so it gets the neutral glyph and no bar.
            if (_level == 0)
            {
                _tint = NEUTRAL;
                return _s.temperature.neutral;
            }

            SlotRenderMath.BandOf(SkillParameter.Magnitude(_level), _p.GetMaxLevel(_level), RampCap.None, out int _band, out _lit, out _steps, _bands: 2);
            // The sign picks the cold or hot ramp; how lit the bar is picks the step along it.
            _tint = (_level < 0 ? COLD_TINTS : HOT_TINTS)[SlotRenderMath.TintIndex(_lit, _steps, TEMPERATURE_TINTS)];

            bool _second = _band > 0;

            if (_level < 0)
                return _second ? _s.temperature.deepCold : _s.temperature.cold;

            return _second ? _s.temperature.searing : _s.temperature.hot;
        }
    }
}
