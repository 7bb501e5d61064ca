using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>At-cursor stamina readout, shown only while the cursor is locked and only
    /// while stamina is below its maximum. A separate element rather than
    /// <see cref="StatsBar"/> because a ring is not a bar; the same stat is displayed.</summary>
    [UxmlElement]
    public partial class StaminaRing : VisualElement
    {
        public const string CLASS = "staminaRing";
        public const string CLASS_SHOWN = "staminaRing--shown";

        /// <summary>How close to max counts as "full" and hides the ring. A float rarely
        /// hits its max exactly through recharge, so an exact comparison could keep the
        /// ring up.</summary>
        public const float FULL_EPSILON = 0.01f;

        /// <summary>Colour of the full circle drawn behind the fill.</summary>
        private static readonly Color TRACK_COLOR = new Color(0, 0, 0, 0.55f);

        /// <summary>Used only until ColorManager is available. The real colour is the
        /// stamina colour in the ColorManager asset.</summary>
        private static readonly Color FALLBACK_FILL = new Color(1f, 0.75f, 0f, 1f);

        private const float TRACK_WIDTH = 7f;
        private const float FILL_WIDTH = 4f;

        /// <summary>Radius of the stroke's centre line, in the element's own pixels. Track and
        /// fill are both drawn at this radius.</summary>
        private const float RADIUS = 31f;

        /// <summary>Whether the element is on screen, which is what CLASS_SHOWN marks.</summary>
        public bool Shown { get; private set; }

        /// <summary>The ring's own clamped fill fraction, 0 to 1.</summary>
        public float Fraction { get; private set; }

        public StaminaRing()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/StaminaRing/StaminaRing")
                     .CloneTree(this);

            AddToClassList(CLASS);
            pickingMode = PickingMode.Ignore;
            focusable = false;

            generateVisualContent += Draw;
        }

        /// <summary>Whether the ring should be drawn at all: only with the cursor locked,
        /// a positive maximum, and stamina short of full.</summary>
        public static bool ShouldShow(bool _cursorLocked, float _current, float _max)
        {
            // The epsilon keeps the ring up until stamina is within 0.01 of max: with max 100,
            // current 99.995 counts as full and hides it.
            return _cursorLocked && _max > 0f && _current < _max - FULL_EPSILON;
        }

        /// <summary>The sweep fraction for the current/max pair, 0 with no maximum rather
        /// than a division by zero.</summary>
        public static float FractionFor(float _current, float _max)
        {
            // A zero or negative max gives 0, which makes Draw skip the fill arc and show only the
            // track.
            return _max > 0f ? Mathf.Clamp01(_current / _max) : 0f;
        }

        /// <summary>
        /// The colour is retried before the early-outs below, so a colour that arrives late still
        /// repaints even when shown and fraction are unchanged.
        /// </summary>
        public void Set(bool _shown, float _fraction)
        {
            ApplyColor();

            // The class is toggled only on a change, so calling Set every frame with the same
            // state costs nothing.
            if (_shown != Shown)
            {
                Shown = _shown;
                EnableInClassList(CLASS_SHOWN, _shown);
            }

            float _clamped = Mathf.Clamp01(_fraction);

            // Changes of 0.001 or less are dropped to avoid a repaint per frame for sub-pixel
            // movement; on a ring of radius 31 that is about 0.2 px of arc.
            if (Mathf.Abs(_clamped - Fraction) > 0.001f)
            {
                Fraction = _clamped;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Takes the inspector colour when ColorManager is up. Tried on each Set rather
        /// than once at construction, since ColorManager may not exist yet when the ring
        /// is built, and a one-shot at that point would lock in the fallback with no retry.
        /// </summary>
        private void ApplyColor()
        {
            // Once the ColorManager colour is taken it is never re-read, so a later change to the
            // asset colour is not picked up by this ring.
            if (colorApplied)
                return;

            ColorManager _colors = ColorManager.Instance;

            if (_colors == null)
                return;

            fillColor = _colors.stamina;
            colorApplied = true;
            MarkDirtyRepaint();
        }

        private bool colorApplied;

        /// <summary>Colour of the fill arc.</summary>
        private Color fillColor = FALLBACK_FILL;

        /// <summary>
        /// The track is always drawn in full, so the ring keeps its outline even at zero fill.
        /// </summary>
        private void Draw(MeshGenerationContext _ctx)
        {
            Vector2 _center = contentRect.center;
            Painter2D _painter = _ctx.painter2D;

            _painter.lineWidth = TRACK_WIDTH;
            _painter.strokeColor = TRACK_COLOR;
            _painter.BeginPath();
            _painter.Arc(_center, RADIUS, Angle.Degrees(0f), Angle.Degrees(360f));
            _painter.Stroke();

            // A zero fraction would stroke a zero-length arc, which a round cap could still draw
            // as a dot.
            if (Fraction <= 0f)
                return;

            _painter.lineWidth = FILL_WIDTH;
            _painter.lineCap = LineCap.Round;
            _painter.strokeColor = fillColor;
            _painter.BeginPath();
            // The sweep starts at -90 degrees, the top, and runs clockwise in screen space: a
            // fraction of 0.25 ends at 0 degrees, the right side.
            _painter.Arc(
                _center,
                RADIUS,
                Angle.Degrees(-90f),
                Angle.Degrees(-90f + (360f * Fraction)));
            _painter.Stroke();
        }
    }
}
