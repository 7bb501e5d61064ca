using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    // One seat of the fill UI, drawn as a diamond with painter2D. Stroke and
    // fill colors, fill alpha, dash length and stroke width come from USS
    // custom properties set by the state classes; a dash length above zero
    // draws a dashed outline, which USS borders cannot do.
    public class FillSlot : VisualElement
    {
        public const string CLASS = FillBanner.CLASS_ROOT + "_slot";
        public const string CLASS_JOINED = CLASS + "--joined";
        public const string CLASS_NEEDED = CLASS + "--needed";
        public const string CLASS_OPEN = CLASS + "--open";
        private static readonly CustomStyleProperty< Color > STROKE = new CustomStyleProperty< Color >("--slot-stroke");
        private static readonly CustomStyleProperty< Color > FILL = new CustomStyleProperty< Color >("--slot-fill");
        private static readonly CustomStyleProperty< float > FILL_ALPHA = new CustomStyleProperty< float >("--slot-fill-alpha");
        private static readonly CustomStyleProperty< float > DASH = new CustomStyleProperty< float >("--slot-dash");
        private static readonly CustomStyleProperty< float > STROKE_WIDTH = new CustomStyleProperty< float >("--slot-stroke-width");

        private float dash;

        public FillSlotState State { get; private set; }

        private Color stroke = Color.clear;
        private Color fill = Color.clear;
        /// <summary>
        /// 1.5 is also the fallback when the style gives no width, and the minimum kept is 0.5.
        /// </summary>
        private float strokeWidth = 1.5f;

        public FillSlot(FillSlotState _state)
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList(CLASS);
            SetState(_state);
            // Colors and the border come from USS variables, read once the
            // style is resolved.
            RegisterCallback< CustomStyleResolvedEvent >(OnStyle);
            generateVisualContent += Draw;
        }

        public void SetState(FillSlotState _state)
        {
            State = _state;
            EnableInClassList(CLASS_JOINED, _state == FillSlotState.Joined);
            EnableInClassList(CLASS_NEEDED, _state == FillSlotState.Needed);
            EnableInClassList(CLASS_OPEN, _state == FillSlotState.Open);
            MarkDirtyRepaint();
        }

        private void OnStyle(CustomStyleResolvedEvent _evt)
        {
            ICustomStyle s = _evt.customStyle;
            stroke = s.TryGetValue(STROKE, out Color borderColor) ? borderColor : Color.clear;
            // The alpha rides on top of whatever the class gave the fill.
            fill = s.TryGetValue(FILL, out Color fillColor) ? fillColor : Color.clear;
            if (s.TryGetValue(FILL_ALPHA, out float fillAlpha))
            {
                // A fill alpha of 0 hides the fill, which Draw then skips entirely.
                fill.a *= Mathf.Clamp01(fillAlpha);
            }
            dash = s.TryGetValue(DASH, out float dashLength) ? Mathf.Max(0f, dashLength) : 0f;
            strokeWidth = s.TryGetValue(STROKE_WIDTH, out float width) ? Mathf.Max(0.5f, width) : 1.5f;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext _ctx)
        {
            Rect r = contentRect;
            if (r.width <= 0f || r.height <= 0f)
            {
                return;
            }
            // An inset as large as half the rect folds the diamond onto itself; only an empty rect
            // is skipped.
            float inset = strokeWidth;

            // Diamond (vertices top, right, bottom, left), inset by the stroke
            // width so the outline is not clipped by the contentRect edge.
            Vector2[] v =
            {
                new Vector2(r.center.x, r.yMin + inset),
                new Vector2(r.xMax - inset, r.center.y),
                new Vector2(r.center.x, r.yMax - inset),
                new Vector2(r.xMin + inset, r.center.y)
            };

            Painter2D painter = _ctx.painter2D;

            if (fill.a > 0f)
            {
                painter.fillColor = fill;
                painter.BeginPath();
                painter.MoveTo(v[ 0 ]);
                for (int i = 1; i < 4; i++)
                {
                    painter.LineTo(v[ i ]);
                }
                painter.ClosePath();
                painter.Fill();
            }

            if (stroke.a <= 0f)
            {
                return;
            }
            painter.strokeColor = stroke;
            painter.lineWidth = strokeWidth;
            painter.lineJoin = LineJoin.Miter;
            painter.lineCap = LineCap.Butt;

            if (dash <= 0f)
            {
                painter.BeginPath();
                painter.MoveTo(v[ 0 ]);
                for (int i = 1; i < 4; i++)
                {
                    painter.LineTo(v[ i ]);
                }
                painter.ClosePath();
                painter.Stroke();
                return;
            }

            // Walk each edge in (dash) pieces, skipping every other one.
            for (int e = 0; e < 4; e++)
            {
                Vector2 a = v[ e ];
                Vector2 b = v[ (e + 1) % 4 ];
                float length = Vector2.Distance(a, b);
                if (length <= 0f)
                {
                    continue;
                }
                Vector2 unit = (b - a) / length;
                // Rounded so each edge holds whole dash-gap pairs: a 20 long edge with dash 4
                // gives 3 pairs of step 6.67.
                int segments = Mathf.Max(1, Mathf.RoundToInt(length / (dash * 2f)));
                float step = length / segments;
                // The dash takes half of each step, so the set dash length is stretched or
                // squeezed to fit the edge.
                float dashOn = step * 0.5f;
                painter.BeginPath();
                for (int i = 0; i < segments; i++)
                {
                    float start = i * step;
                    painter.MoveTo(a + unit * start);
                    // Min keeps the last dash from passing the vertex.
                    painter.LineTo(a + unit * Mathf.Min(length, start + dashOn));
                }
                painter.Stroke();
            }
        }
    }
}
