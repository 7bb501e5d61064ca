/*
 * Draws a white line-art icon for a slot reason straight into the element's mesh. A shape is
 * authored on a 24-unit grid, then scaled and centred in the content rect. Setting Reason only
 * triggers a repaint when the value changes. Each repaint maps the reason to a shape and strokes
 * or fills it with Painter2D.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Paints one of SlotReason's four answers onto a square element, in white line-art, on a fixed grid.
    /// </summary>
    [UxmlElement]
    public partial class ReasonGlyph : VisualElement
    {
        public const string CLASS = "reasonGlyph";

        /// <summary>The grid edge every shape is authored on; scaled uniformly to fit the element.</summary>
        public const float GRID = 24f;

        /// <summary>Stroke width in grid units.</summary>
        public const float STROKE = 2.2f;

        /// <summary>
        /// Semi-transparent black painted over the filled lock body, so the keyhole reads as a
        /// cut-out rather than more white.
        /// </summary>
        private static readonly Color HOLE = new Color(0f, 0f, 0f, 0.75f);

        // ----- the four readouts ------------------------------------------------------------

        public enum Shape { None, Lock, Reticle, Range, No }

        /// <summary>
        /// Reasons not listed here map to None, and the paint pass then draws nothing at all.
        /// </summary>
        public static Shape ShapeFor(SlotReason _reason)
        {
            switch (_reason)
            {
                case SlotReason.Locked:      return Shape.Lock;
                case SlotReason.NoTarget:    return Shape.Reticle;
                case SlotReason.OutOfRange:  return Shape.Range;
                case SlotReason.Unavailable: return Shape.No;
            }

            return Shape.None;
        }

        // ----- dressing ---------------------------------------------------------------------

        private SlotReason reason;

        public SlotReason Reason
        {
            get => reason;
            set
            {
                // Skipping equal values avoids queuing a repaint that would produce the same mesh.
                if (reason == value) return;

                reason = value;
                MarkDirtyRepaint();
            }
        }

        public ReasonGlyph()
        {
            AddToClassList(CLASS);
            pickingMode = PickingMode.Ignore;
            // The mesh is only built through this callback, which runs after MarkDirtyRepaint or a
            // layout change.
            generateVisualContent += OnGenerateVisualContent;
        }

        private void OnGenerateVisualContent(MeshGenerationContext _context)
        {
            Shape _shape = ShapeFor(reason);
            Rect _rect = contentRect;

            // A zero-sized rect would give a zero scale and collapse every shape, so nothing is
            // painted until layout gives the element a size.
            if (_shape == Shape.None || _rect.width <= 0f || _rect.height <= 0f)
                return;

            // Uses the shorter side so the square grid always fits. For example, a 48×30 rect
            // gives a scale of 30/24 = 1.25, a 30-pixel drawing square, and an x offset of
            // (48−30)/2 = 9.
            float _scale = Mathf.Min(_rect.width, _rect.height) / GRID;
            Vector2 _origin = new Vector2(
                _rect.x + (_rect.width - GRID * _scale) * .5f,
                _rect.y + (_rect.height - GRID * _scale) * .5f
            );

            // Converts grid coordinates to element pixels. At a scale of 1.25, grid point (8, 11)
            // lands at origin + (10, 13.75).
            Vector2 P(float _x, float _y) => _origin + new Vector2(_x, _y) * _scale;

            Painter2D _p = _context.painter2D;
            _p.strokeColor = Color.white;
            _p.fillColor = Color.white;
            // Keeps the stroke proportional to the drawing size, for example 2.2 × 1.25 = 2.75 px.
            _p.lineWidth = STROKE * _scale;
            _p.lineCap = LineCap.Round;      // round caps and joins at small sizes
            _p.lineJoin = LineJoin.Round;

            switch (_shape)
            {
                case Shape.Lock:
                    // shackle
                    _p.BeginPath();
                    _p.MoveTo(P(8f, 11f));
                    _p.LineTo(P(8f, 8f));
                    // Because y grows downward, the arc from 180° to 360° runs from (8,8) over the
                    // top at (12,4) to (16,8), forming the shackle's loop.
                    _p.Arc(P(12f, 8f), 4f * _scale, 180f, 360f);
                    _p.LineTo(P(16f, 11f));
                    _p.Stroke();

                    // The body's top edge at 10.5 lies above the shackle ends at 11, so the legs
                    // disappear into the filled body.
                    Box(_p, P(5.5f, 10.5f), P(18.5f, 20.5f), 1.6f * _scale);
                    _p.Fill();

                    // keyhole
                    _p.fillColor = HOLE;
                    _p.BeginPath();
                    _p.Arc(P(12f, 14.6f), 1.5f * _scale, 0f, 360f);
                    _p.Fill();

                    _p.strokeColor = HOLE;
                    _p.lineWidth = 1.4f * _scale;
                    _p.BeginPath();
                    // The stem starts inside the 1.5-radius circle, so the two pieces join into
                    // one keyhole.
                    _p.MoveTo(P(12f, 15f));
                    _p.LineTo(P(12f, 17.6f));
                    _p.Stroke();
                    break;

                case Shape.Reticle:
                    _p.BeginPath();
                    // The ring spans 5.5 to 18.5 on each axis. Each tick below runs from the outer
                    // edge inward and stops just past the ring.
                    _p.Arc(P(12f, 12f), 6.5f * _scale, 0f, 360f);
                    _p.Stroke();
                    Line(_p, P(12f, 2.5f), P(12f, 7f));
                    Line(_p, P(12f, 17f), P(12f, 21.5f));
                    Line(_p, P(2.5f, 12f), P(7f, 12f));
                    Line(_p, P(17f, 12f), P(21.5f, 12f));

                    _p.BeginPath();
                    // A small filled dot marks the reticle's centre.
                    _p.Arc(P(12f, 12f), 1.4f * _scale, 0f, 360f);
                    _p.Fill();
                    break;

                case Shape.Range:
                    // |<->|
                    Line(_p, P(3f, 7f), P(3f, 17f));
                    Line(_p, P(21f, 7f), P(21f, 17f));
                    // The shaft meets the arrow-head tips at 6.5 and 17.5, and stays clear of the
                    // end bars at 3 and 21.
                    Line(_p, P(6.5f, 12f), P(17.5f, 12f));

                    _p.BeginPath();
                    _p.MoveTo(P(9.5f, 9f));
                    _p.LineTo(P(6.5f, 12f));
                    _p.LineTo(P(9.5f, 15f));
                    _p.Stroke();

                    _p.BeginPath();
                    _p.MoveTo(P(14.5f, 9f));
                    _p.LineTo(P(17.5f, 12f));
                    _p.LineTo(P(14.5f, 15f));
                    _p.Stroke();
                    break;

                case Shape.No:
                    // circle with a slash
                    _p.BeginPath();
                    _p.Arc(P(12f, 12f), 8f * _scale, 0f, 360f);
                    _p.Stroke();
                    // 6.35 is about 12 − 8·cos 45°, so the slash ends sit on the 8-unit circle
                    // along its diagonal.
                    Line(_p, P(6.35f, 6.35f), P(17.65f, 17.65f));
                    break;
            }
        }

        private static void Line(Painter2D _p, Vector2 _a, Vector2 _b)
        {
            _p.BeginPath();
            _p.MoveTo(_a);
            _p.LineTo(_b);
            _p.Stroke();
        }

        /// <summary>
        /// Traces a rounded rectangle. It starts one radius along the top edge, then each ArcTo
        /// rounds the corner at its first point while heading toward the second.
        /// </summary>
        private static void Box(Painter2D _p, Vector2 _min, Vector2 _max, float _radius)
        {
            _p.BeginPath();
            _p.MoveTo(new Vector2(_min.x + _radius, _min.y));
            _p.ArcTo(new Vector2(_max.x, _min.y), new Vector2(_max.x, _max.y), _radius);
            _p.ArcTo(new Vector2(_max.x, _max.y), new Vector2(_min.x, _max.y), _radius);
            _p.ArcTo(new Vector2(_min.x, _max.y), new Vector2(_min.x, _min.y), _radius);
            _p.ArcTo(new Vector2(_min.x, _min.y), new Vector2(_max.x, _min.y), _radius);
            // Closing the path lets the caller Fill or Stroke it as one shape.
            _p.ClosePath();
        }
    }
}
