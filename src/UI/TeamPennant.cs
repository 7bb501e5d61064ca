/*
 * Draws a team pennant as a non-interactive UI Toolkit element using Painter2D. When styles
 * resolve, the four colours are read from custom style properties into fields. A change of style,
 * size or charge then queues a repaint. Draw scales a 20 by 25 viewBox uniformly into the content
 * rect, anchored at its top-left corner. It fills the outline in the main colour, strokes a
 * highlight, edges it in trim, then fills the charge in lite and strokes it in deep. Static
 * helpers build outlines in viewBox units, and Path replays them through the scaling function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// A team's pennant: a rectangle whose bottom edge is cut into swallow-tail points. Its colours
    /// come from the --pennant-* custom style properties, and it may carry a sigil as its charge.
    /// </summary>
    [UxmlElement]
    public partial class TeamPennant : VisualElement
    {

        public TeamPennant()
        {
            this.AddToClassList(CLASS);
            pickingMode = PickingMode.Ignore;
            focusable = false;

            // Draw runs whenever the element's content is regenerated; the scale it uses depends
            // on contentRect, so a geometry change must also repaint.
            generateVisualContent += Draw;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        public const string CLASS = "teamPennant";

        /// <summary>Width of the viewBox.</summary>
        public const float WIDTH = 20f;

        /// <summary>
        /// With WIDTH this sets the scale as the smaller ratio, so a 40 by 100 rect gives k =
        /// min(2, 4) = 2 and a 40 by 50 pennant at the rect's top-left.
        /// </summary>
        public const float HEIGHT = 25f;

        /// <summary>Where the swallow-tail points begin; the rest is the clean rectangle.</summary>
        public const float BODY_END = 21f;

        /// <summary>Width of the outline stroke, in viewBox units.</summary>
        public const float TRIM = 1.2f;

        /// <summary>
        /// The emblem drawn on the pennant.
        /// </summary>
        public enum Sigil
        {
            /// <summary>
            /// None makes SigilOutline return no points, so Draw stops after the trim.
            /// </summary>
            None,
            Star,
            Crescent,
            Crown,
            Leaf,
        }

        private Sigil charge;

        [UxmlAttribute]
        public Sigil Charge
        {
            get => charge;
            set
            {
                // Setting the same charge again skips the repaint.
                if (charge == value)
                {
                    return;
                }

                charge = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// These read back the resolved colours; each stays clear until a style supplies its
        /// property.
        /// </summary>
        public Color Main => main;

        public Color Lite => lite;

        public Color Deep => deep;

        public Color Trim => trim;

        private Color main = Color.clear;

        private Color lite = Color.clear;

        private Color deep = Color.clear;

        private Color trim = Color.clear;

        private static readonly CustomStyleProperty<Color> MainProp = new("--pennant-main");

        private static readonly CustomStyleProperty<Color> LiteProp = new("--pennant-lite");

        private static readonly CustomStyleProperty<Color> DeepProp = new("--pennant-deep");

        private static readonly CustomStyleProperty<Color> TrimProp = new("--pennant-trim");

        private void OnStyleResolved(CustomStyleResolvedEvent _evt)
        {
            ICustomStyle style = _evt.customStyle;
            // A property missing from the style falls back to clear rather than keeping the old
            // colour; a clear main hides the whole pennant in Draw.
            main = style.TryGetValue(MainProp, out Color mainValue) ? mainValue : Color.clear;
            lite = style.TryGetValue(LiteProp, out Color liteValue) ? liteValue : Color.clear;
            deep = style.TryGetValue(DeepProp, out Color deepValue) ? deepValue : Color.clear;
            trim = style.TryGetValue(TrimProp, out Color trimValue) ? trimValue : Color.clear;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext _ctx)
        {
            Rect rect = contentRect;
            float k = Mathf.Min(rect.width / WIDTH, rect.height / HEIGHT);
            // Nothing is drawn for a zero-sized rect or a fully transparent main colour, trim and
            // charge included.
            if (k <= 0f || main.a <= 0f)
            {
                return;
            }

            Vector2 o = rect.position;
            // Maps viewBox to pixels: with k = 2 and o = (10, 10), the corner (19, 0.5) lands at
            // (48, 11).
            Vector2 X(Vector2 _p) => o + _p * k;

            Painter2D p = _ctx.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Butt;

            // One outline array serves both the fill and the trim stroke, since Path starts a new
            // path each time.
            Vector2[] outline = Outline();

            // The whole pennant in the team's hue...
            Path(p, outline, X);
            p.fillColor = main;
            p.Fill();

            // ...a thin highlight line down the left side...
            p.BeginPath();
            // The highlight runs from y = 1 down to y = WIDTH (20), staying in the body above
            // where the tails begin.
            p.MoveTo(X(new Vector2(2.6f, 1f)));
            p.LineTo(X(new Vector2(2.6f, WIDTH)));
            p.lineWidth = 1f * k;
            p.strokeColor = HIGHLIGHT;
            p.Stroke();

            // ...and the whole pennant edged in the trim colour.
            Path(p, outline, X);
            // The trim stroke is centred on the edge, so half its 1.2-unit width spills outside
            // the outline.
            p.lineWidth = TRIM * k;
            p.strokeColor = trim;
            p.Stroke();

            Vector2[] sigil = SigilOutline(charge);
            // Fewer than three points cannot enclose an area; None yields zero.
            if (sigil.Length < 3)
            {
                return;
            }

            Path(p, sigil, X);
            p.fillColor = lite;
            p.Fill();

            Path(p, sigil, X);
            p.lineWidth = CHARGE_STROKE * k;
            p.strokeColor = deep;
            p.Stroke();
        }

        /// <summary>The pennant, clockwise from its top-left, in viewBox units.</summary>
        public static Vector2[] Outline() =>
            new Vector2[]
            {
                new(1f, 0.5f),
                new(19f, 0.5f),
                new(19f, 24.5f),
                new(16.6f, 20.5f),
                new(13.4f, 24.5f),
                new(10f, 20.5f),
                new(6.6f, 24.5f),
                new(3.4f, 20.5f),
                new(1f, 24.5f),
            };

        /// <summary>
        /// Added after the 0.95 scale in SigilOutline, it places every charge inside the pennant's
        /// body.
        /// </summary>
        public static readonly Vector2 CHARGE_ORIGIN = new(5.25f, 7.25f);

        public const float CHARGE_STROKE = 1.1f;

        public const float CHARGE_SIZE = 9.5f;

        public const float CHARGE_CENTRE_Y = 12f;

        public const float CRESCENT_BAND = 1.9f;

        private const int ARC_STEPS = 16;

        private const int CURVE_STEPS = 12;

        public static readonly Color HIGHLIGHT = new(1, 1, 1, 0.18f);

        /// <summary>
        /// The charge, as outline points in viewBox units.
        /// </summary>
        public static Vector2[] SigilOutline(Sigil _sigil)
        {
            var points = new List<Vector2>();

            switch (_sigil)
            {
                case Sigil.Star:
                {
                    // Ten points alternate outer radius 4.6 with inner radius CRESCENT_BAND (1.9),
                    // 36 degrees apart, starting straight up (y grows downward), so i = 0 gives
                    // (5, 0.7).
                    for (int i = 0; i < 10; i++)
                    {
                        float r = i % 2 == 1 ? CRESCENT_BAND : 4.6f;
                        float a = -Mathf.PI / 2f + i * Mathf.PI / 5f;
                        points.Add(new Vector2(5f + r * Mathf.Cos(a), 5.3f + r * Mathf.Sin(a)));
                    }
                    break;
                }

                case Sigil.Crescent:
                {
                    // The outer disc, open towards its horns...
                    var tip = new Vector2(6.6f, 0.8f);
                    float h = 4.2f;
                    // Both horns, (6.6, 0.8) and (6.6, 9.2), lie on a radius-4.3 disc centred at y
                    // = 5: w = sqrt(18.49 - 17.64) ≈ 0.92, so the disc sits at x ≈ 5.68 and alpha
                    // ≈ 1.36 rad.
                    float w = Mathf.Sqrt(4.3f * 4.3f - h * h);
                    var disc = new Vector2(tip.x - w, 5f);
                    float alpha = Mathf.Atan2(h, w);
                    for (int i = 0; i <= ARC_STEPS; i++)
                    {
                        // The arc goes from the upper horn the long way round through the left
                        // side to the lower horn, 17 points in all.
                        float a = Mathf.Lerp(-alpha, -(Mathf.PI * 2f - alpha), i / (float)ARC_STEPS);
                        points.Add(disc + 4.3f * new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
                    }
                    // ...then the knockout, back round on itself.
                    float x = disc.x - 4.3f + CRESCENT_BAND;
                    // Solves (tip.x - dx)² + h² = (dx - x)², so the inner circle passes through
                    // that point and both horns: dx ≈ 7.59, r ≈ 4.32.
                    float dx = (tip.x * tip.x + h * h - x * x) / (2f * (tip.x - x));
                    var hole = new Vector2(dx, 5f);
                    float r = dx - x;
                    float beta = Mathf.Atan2(h, tip.x - dx);
                    // Only the interior steps are added, from lower horn back to upper, because
                    // both horns are already in the list.
                    for (int i = 1; i < ARC_STEPS; i++)
                    {
                        float a = Mathf.Lerp(beta, Mathf.PI * 2f - beta, i / (float)ARC_STEPS);
                        points.Add(hole + r * new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
                    }
                    break;
                }

                case Sigil.Crown:
                {
                    // A flat base, then the right side, with three points at heights 2.4, 1.2 and
                    // 2.4 between dips at 4.9.
                    points.AddRange(new Vector2[]
                    {
                        new(0.8f, 8.6f),
                        new(9.2f, 8.6f),
                        new(9.2f, 7.4f),
                        new(9.2f, 2.4f),
                        new(7f, 4.9f),
                        new(5f, 1.2f),
                        new(3f, 4.9f),
                        new(0.8f, 2.4f),
                    });
                    break;
                }

                case Sigil.Leaf:
                {
                    // A leaf: two cubic halves, from the stalk to the tip and back.
                    var a = new Vector2(1.4f, 8.8f);
                    var b = new Vector2(8.8f, 1.2f);
                    // The outward curve includes the tip b, and the return curve stops short of a,
                    // since ClosePath rejoins it: 1 + 12 + 11 = 24 points.
                    points.Add(a);
                    for (int i = 1; i <= CURVE_STEPS; i++)
                    {
                        points.Add(Cubic(a, new Vector2(1.2f, 4.4f), new Vector2(4f, 1.3f), b, i / (float)CURVE_STEPS));
                    }
                    for (int i = 1; i < CURVE_STEPS; i++)
                    {
                        points.Add(Cubic(b, new Vector2(8.9f, 5.8f), new Vector2(6f, 8.7f), a, i / (float)CURVE_STEPS));
                    }
                    break;
                }
            }

            // ...then scaled by 0.95 and placed at the charge origin.
            var outline = new Vector2[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                // For example, the star's top (5, 0.7) becomes (5.25 + 4.75, 7.25 + 0.665) = (10,
                // 7.915), centred on the pennant's width.
                outline[i] = CHARGE_ORIGIN + points[i] * 0.95f;
            }
            return outline;
        }

        private static Vector2 Cubic(Vector2 _p0, Vector2 _p1, Vector2 _p2, Vector2 _p3, float _t)
        {
            float i = 1 - _t;
            // Bernstein form of a cubic Bézier: t = 0 gives _p0, t = 1 gives _p3.
            return i * i * i * _p0 + 3 * i * i * _t * _p1 + 3 * i * _t * _t * _p2 + _t * _t * _t * _p3;
        }

        private static void Path(Painter2D _p, IReadOnlyList<Vector2> _points, Func<Vector2, Vector2> _to)
        {
            // The path is begun before the empty check, so an empty list leaves a fresh path
            // instead of the previous one.
            _p.BeginPath();
            if (_points.Count == 0)
            {
                return;
            }

            _p.MoveTo(_to(_points[0]));
            for (int i = 1; i < _points.Count; i++)
            {
                _p.LineTo(_to(_points[i]));
            }
            // Closing the path joins the last point back to the first, which is why outlines never
            // repeat their start point.
            _p.ClosePath();
        }
    }
}
