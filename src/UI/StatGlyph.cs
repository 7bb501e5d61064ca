/*
 * Draws a fixed set of stat icons as vector paths inside a UI Toolkit element, with no textures.
 * Each Kind maps to a string of SVG-style markup. Shapes parses that markup on first request
 * through Parse and caches the result in a static dictionary. Parse picks out path and circle
 * elements with regexes, turns circles into four cubic quarter-arcs, and turns path data into
 * SubPaths of line and cubic segments, converting quadratics and arcs to cubics. At paint time
 * Draw maps the 24-unit viewbox onto the largest centred square of the content rect and fills,
 * then strokes, each shape in one colour taken from --glyph-color or the resolved CSS color.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The scoreboard's stat icon, drawn from the same SVG path the design system
    /// ships. The markup converts once into <c>Painter2D</c> paths, so the icon is
    /// exact at any scale with no texture behind it.
    /// <para>The icon takes the element's own ink (CSS <c>color</c>), so differently
    /// coloured icons come out of one element and one class, the way the design
    /// system's <c>currentColor</c> icons work. A host can still pin an explicit
    /// colour with <c>--glyph-color</c>; that wins once set.</para>
    /// </summary>
    [UxmlElement]
    public partial class StatGlyph : VisualElement
    {
        /// <summary>
        /// Added to every instance by the constructor, so stylesheets can target all glyphs with
        /// one selector.
        /// </summary>
        public const string CLASS = "statGlyph";

        /// <summary>The design system's icon box, in its own user units.</summary>
        public const float VIEWBOX = 24f;
        /// <summary>
        /// Default line width in viewbox units, used when an element has no stroke-width. Draw
        /// scales it by side/24, so a 48px glyph gets 4px lines.
        /// </summary>
        public const float STROKE = 2f;

        /// <summary>Cubic bezier handle length for a quarter circle.</summary>
        private const float KAPPA = 0.5522848f;

        /// <summary>
        /// Keys both MOCK_KEY and MARKUP. A kind missing from MARKUP yields empty markup and paints
        /// nothing.
        /// </summary>
        public enum Kind { Kill, Assist, Death, Damage, Score, Goal, Mvp, Time }

        /// <summary>The column each kind's <c>&amp;column=</c> mock key names.</summary>
        public static readonly IReadOnlyDictionary<Kind, string> MOCK_KEY = new Dictionary<Kind, string>
        {
            { Kind.Kill,   "kill" },
            { Kind.Assist, "assistFlag" },
            { Kind.Death,  "death" },
            { Kind.Damage, "damage" },
            { Kind.Score,  "score" },
            { Kind.Goal,   "goal" },
            { Kind.Mvp,    "mvp" },
            { Kind.Time,   "timeA" },
        };

        /// <summary>The design system's 24px glyphs, carried over as written.</summary>
        private static readonly IReadOnlyDictionary<Kind, string> MARKUP =
            new Dictionary<Kind, string>
            {
                { Kind.Kill,   "<circle cx=\"12\" cy=\"12\" r=\"7\"/><path d=\"M12 2.5v5M12 16.5v5M2.5 12h5M16.5 12h5\"/><circle cx=\"12\" cy=\"12\" r=\"1.6\" fill=\"currentColor\" stroke=\"none\"/>" },
                { Kind.Assist, "<path d=\"M5 21.5V2.5\"/><path d=\"M5 3.8c2.5-1.2 5-1.2 7.5 0s5 1.2 7.5 0v9.4c-2.5 1.2-5 1.2-7.5 0s-5-1.2-7.5 0\"/>" },
                { Kind.Death,  "<path d=\"M12 3C7.3 3 4 6.2 4 10.4c0 2.5 1.1 4.3 3 5.4V19a1.5 1.5 0 0 0 1.5 1.5h7A1.5 1.5 0 0 0 17 19v-3.2c1.9-1.1 3-2.9 3-5.4C20 6.2 16.7 3 12 3Z\"/><circle cx=\"9\" cy=\"11\" r=\"2.1\" fill=\"currentColor\" stroke=\"none\"/><circle cx=\"15\" cy=\"11\" r=\"2.1\" fill=\"currentColor\" stroke=\"none\"/><path d=\"M10.5 17.2v3.3M13.5 17.2v3.3\"/>" },
                { Kind.Damage, "<path d=\"M20.5 3.5l-.6 3.8L10.3 16.9l-3.2-3.2 9.6-9.6Z\"/><path d=\"M5.2 11.8l7 7M7.6 16.4l-4.1 4.1\"/>" },
                { Kind.Score,  "<path d=\"M12 3.2l2.6 5.5 6 .8-4.4 4.1 1.1 5.9L12 16.6l-5.3 2.9 1.1-5.9-4.4-4.1 6-.8Z\"/>" },
                { Kind.Goal,   "<circle cx=\"12\" cy=\"12\" r=\"8.5\"/><path d=\"M12 8.2l3.4 2.5-1.3 4h-4.2l-1.3-4Z\" fill=\"currentColor\"/><path d=\"M12 8.2V3.5M15.4 10.7l4.4-1.4M14.1 14.7l2.7 3.8M9.9 14.7l-2.7 3.8M8.6 10.7L4.2 9.3\"/>" },
                { Kind.Mvp,    "<path d=\"M8.6 20.5C4.8 18.6 3 15 3.4 10.2M15.4 20.5c3.8-1.9 5.6-5.5 5.2-10.3\"/><path d=\"M4.1 14.6c1.8-.1 3 .7 3.6 2.3M3.4 10.8c1.5.2 2.5 1.2 2.7 2.8M4.3 6.9c1.3.6 1.9 1.8 1.7 3.3M19.9 14.6c-1.8-.1-3 .7-3.6 2.3M20.6 10.8c-1.5.2-2.5 1.2-2.7 2.8M19.7 6.9c-1.3.6-1.9 1.8-1.7 3.3\"/><path d=\"M12 5.2l1.3 2.7 3 .4-2.2 2 .6 3-2.7-1.5-2.7 1.5.6-3-2.2-2 3-.4Z\" fill=\"currentColor\" stroke-width=\"1.2\"/>" },
                { Kind.Time,   "<path d=\"M5 3h14M5 21h14\"/><path d=\"M7 3v1.8c0 3.3 3 4.9 5 7.2 2-2.3 5-3.9 5-7.2V3M7 21v-1.8c0-3.3 3-4.9 5-7.2 2 2.3 5 3.9 5 7.2V21\"/><path d=\"M8.6 20.2c.7-1.9 2-2.8 3.4-2.8s2.7.9 3.4 2.8Z\" fill=\"currentColor\" stroke=\"none\"/>" },
            };

        /// <summary>The host's explicit icon colour, read from <c>--glyph-color</c>
        /// when the custom style resolves.</summary>
        private static readonly CustomStyleProperty<Color> ColorProp =
            new CustomStyleProperty<Color>("--glyph-color");

        /// <summary>
        /// Defaults to the first enum value, Kill, until Glyph or the Kind constructor sets it.
        /// </summary>
        private Kind glyph;

        /// <summary>
        /// Exposed to UXML, so a template can choose the icon by kind name.
        /// </summary>
        [UxmlAttribute]
        public Kind Glyph
        {
            get => glyph;
            // Repaints only on a real change, because the parsed shapes for every kind are already
            // cached and only the redraw costs anything.
            set { if (glyph == value) return; glyph = value; MarkDirtyRepaint(); }
        }

        /// <summary>The host's explicit <c>--glyph-color</c>, or <c>Color.clear</c>
        /// when none is set.</summary>
        public Color GlyphColor => glyphColor;

        /// <summary>
        /// Alpha zero means "no override". Draw tests alpha, not equality, so an explicit fully
        /// transparent --glyph-color also falls back to the CSS color.
        /// </summary>
        private Color glyphColor = Color.clear;

        public StatGlyph()
        {
            AddToClassList(CLASS);
            // Pointer events pass through the icon to whatever lies beneath it.
            pickingMode = PickingMode.Ignore;
            focusable = false;
            // Draw runs each time the element is marked dirty for repaint.
            generateVisualContent += Draw;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            // The viewbox scale depends on the content rect's size, so any resize must rebuild the
            // mesh.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the class and callbacks are in place.
        /// It then sets the field directly, skipping the setter's repaint, since nothing has been
        /// drawn yet.
        /// </summary>
        public StatGlyph(Kind _glyph) : this() { glyph = _glyph; }

        // -- Parsed paths (an SVG subset: M L H V C S Q T A Z, rel/abs) -----------

        /// <summary>One drawn segment: a line, or a cubic bezier.</summary>
        public readonly struct Segment
        {
            /// <summary>
            /// When cubic is false the segment is a straight line. c1 and c2 then just repeat the
            /// endpoint, and Trace ignores them.
            /// </summary>
            public readonly bool cubic;
            public readonly Vector2 c1, c2, to;
            public Segment(Vector2 _to) { cubic = false; c1 = c2 = _to; to = _to; }
            public Segment(Vector2 _c1, Vector2 _c2, Vector2 _to)
            { cubic = true; c1 = _c1; c2 = _c2; to = _to; }
        }

        /// <summary>
        /// Starts at start and runs through segments in order. When closed is set, Trace adds a
        /// closing edge back to the start.
        /// </summary>
        public sealed class SubPath
        {
            public Vector2 start;
            public bool closed;
            public readonly List<Segment> segments = new List<Segment>();
        }

        /// <summary>
        /// One markup element. Every subpath is traced into a single path, then filled and/or
        /// stroked as a unit.
        /// </summary>
        public sealed class Shape
        {
            public readonly List<SubPath> paths = new List<SubPath>();
            /// <summary>
            /// Fill is off and stroke is on unless the element's attributes say otherwise; Parse
            /// applies those attributes.
            /// </summary>
            public bool fill, stroke = true;
            public float strokeWidth = STROKE;
        }

        /// <summary>
        /// Filled lazily by Shapes and shared by every instance. Changing a returned Shape changes
        /// every icon of that kind.
        /// </summary>
        private static readonly Dictionary<Kind, List<Shape>> parsed =
            new Dictionary<Kind, List<Shape>>();

        /// <summary>The design system's markup for a kind.</summary>
        public static string Markup(Kind _kind) => MARKUP.TryGetValue(_kind, out var m) ? m : string.Empty;

        /// <summary>A kind's paths, parsed once and cached.</summary>
        public static IReadOnlyList<Shape> Shapes(Kind _kind)
        {
            // The first request for a kind parses its markup. Every later call returns the same
            // list.
            if (!parsed.TryGetValue(_kind, out var shapes))
            {
                shapes = Parse(Markup(_kind));
                parsed[_kind] = shapes;
            }
            return shapes;
        }

        /// <summary>
        /// Matches only self-closing path or circle tags. Group 1 is the tag name and group 2 the
        /// attribute text. Any other element, or a tag with a separate closing tag, is skipped.
        /// </summary>
        private static readonly Regex ELEMENT =
            new Regex("<(path|circle)\\s([^>]*?)/>",
                      RegexOptions.Compiled);
        /// <summary>
        /// Matches name="value" pairs. When a name repeats, the later value overwrites the earlier
        /// one.
        /// </summary>
        private static readonly Regex ATTRIBUTE =
            new Regex("([a-zA-Z-]+)=\"([^\"]*)\"", RegexOptions.Compiled);
        /// <summary>
        /// Splits command letters from numbers, including packed forms. For example, "l-.6 3.8"
        /// gives "l", "-.6" and "3.8", and "1.2-5" gives "1.2" and "-5", because a sign or a second
        /// point starts a new number.
        /// </summary>
        private static readonly Regex TOKEN =
            new Regex("[MmLlHhVvCcSsQqTtAaZz]|[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?", RegexOptions.Compiled);

        /// <summary>Parses one element's markup into its shapes (exposed for checking).</summary>
        public static List<Shape> Parse(string _markup)
        {
            var shapes = new List<Shape>();
            // Null or empty markup gives an empty list, so Draw paints nothing for that kind.
            if (string.IsNullOrEmpty(_markup)) return shapes;

            foreach (Match el in ELEMENT.Matches(_markup))
            {
                var attrs = new Dictionary<string, string>();
                foreach (Match a in ATTRIBUTE.Matches(el.Groups[2].Value))
                    attrs[a.Groups[1].Value] = a.Groups[2].Value;

                // The fill value itself is never read. Any value other than "none" fills with the
                // glyph's single colour. For example, Kill's centre dot (fill="currentColor"
                // stroke="none") is filled and not stroked.
                var shape = new Shape
                {
                    fill = attrs.TryGetValue("fill", out var f) && f != "none",
                    stroke = !attrs.TryGetValue("stroke", out var s) || s != "none",
                    strokeWidth = attrs.TryGetValue("stroke-width", out var w) ? F(w) : STROKE,
                };

                // A circle must carry cx, cy and r. A missing one makes the dictionary indexer
                // throw KeyNotFoundException.
                if (el.Groups[1].Value == "circle")
                    shape.paths.Add(Circle(new Vector2(F(attrs["cx"]), F(attrs["cy"])), F(attrs["r"])));
                else if (attrs.TryGetValue("d", out var d))
                    shape.paths.AddRange(ParsePath(d));

                shapes.Add(shape);
            }
            return shapes;
        }

        /// <summary>Invariant decimal text: the design system's markup is written
        /// with <c>'.'</c>, and a locale that reads <c>','</c> as the decimal point
        /// would split <c>"12.5"</c> in two.</summary>
        private static float F(string _s) => float.Parse(_s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Painter2D has no arc, so a circle is its cubic approximation.</summary>
        private static SubPath Circle(Vector2 _c, float _r)
        {
            // Handle length for each quarter arc. For example, r = 7 gives x ≈ 3.87.
            float x = KAPPA * _r;
            // Starts at the rightmost point and runs right, bottom, left, top and back to the
            // right, one cubic per quarter turn in canvas y-down space.
            return new SubPath
            {
                start = _c + new Vector2(_r, 0),
                closed = true,
                segments =
                {
                    new Segment(_c + new Vector2(_r, x), _c + new Vector2(x, _r), _c + new Vector2(0, _r)),
                    new Segment(_c + new Vector2(-x, _r), _c + new Vector2(-_r, x), _c + new Vector2(-_r, 0)),
                    new Segment(_c + new Vector2(-_r, -x), _c + new Vector2(-x, -_r), _c + new Vector2(0, -_r)),
                    new Segment(_c + new Vector2(x, -_r), _c + new Vector2(_r, -x), _c + new Vector2(_r, 0)),
                },
            };
        }

        /// <summary>
        /// Walks the tokens with a pen position. Lowercase commands add their numbers to the pen,
        /// and uppercase commands use them as given.
        /// </summary>
        private static List<SubPath> ParsePath(string _d)
        {
            var paths = new List<SubPath>();
            var token = new List<string>();
            foreach (Match m in TOKEN.Matches(_d)) token.Add(m.Value);

            // While cur is null no subpath is open. Ensure opens one at the pen for drawing
            // commands that come before any M, or after a Z.
            SubPath cur = null;
            // Last control points are kept so S and T can mirror them. The lastCmd check decides
            // whether that mirrored point is used.
            Vector2 pen = Vector2.zero, lastCubicC = Vector2.zero, lastQuadC = Vector2.zero;
            char cmd = ' ', lastCmd = ' ';
            int i = 0;

            bool IsNumber(int _at) => _at < token.Count && !char.IsLetter(token[_at][0]);
            // Consumes the next token. A command short of numbers reads past the end of the list
            // and throws.
            float N() => F(token[i++]);

            void Ensure()
            {
                if (cur != null) return;
                cur = new SubPath { start = pen };
                paths.Add(cur);
            }

            while (i < token.Count)
            {
                // A letter sets the command. A bare number repeats the previous one, with a
                // repeated M or m becoming a line-to. Numbers with no command before them are
                // skipped one at a time.
                if (char.IsLetter(token[i][0]))
                    cmd = token[i++][0];
                else if (cmd == 'M') cmd = 'L';
                else if (cmd == 'm') cmd = 'l';
                else if (cmd == ' ') { i++; continue; }

                bool rel = char.IsLower(cmd);
                // Relative commands offset from the pen. For example, "M12 2.5v5" leaves the pen
                // at (12, 7.5).
                Vector2 off = rel ? pen : Vector2.zero;
                switch (char.ToUpperInvariant(cmd))
                {
                    // Each M starts a separate subpath. "M12 2.5v5M12 16.5v5" therefore gives two
                    // unconnected strokes, not one line.
                    case 'M':
                        pen = off + new Vector2(N(), N());
                        cur = new SubPath { start = pen };
                        paths.Add(cur);
                        break;
                    case 'L':
                        Ensure(); pen = off + new Vector2(N(), N()); cur.segments.Add(new Segment(pen));
                        break;
                    case 'H':
                        // H changes only x, and V changes only y. The relative form adds to the
                        // pen's own coordinate.
                        Ensure(); pen = new Vector2((rel ? pen.x : 0f) + N(), pen.y); cur.segments.Add(new Segment(pen));
                        break;
                    case 'V':
                        Ensure(); pen = new Vector2(pen.x, (rel ? pen.y : 0f) + N()); cur.segments.Add(new Segment(pen));
                        break;
                    case 'C':
                    {
                        Ensure();
                        var c1 = off + new Vector2(N(), N());
                        var c2 = off + new Vector2(N(), N());
                        pen = off + new Vector2(N(), N());
                        cur.segments.Add(new Segment(c1, c2, pen));
                        // Second control point kept for a following S to mirror.
                        lastCubicC = c2;
                        break;
                    }
                    case 'S':
                    {
                        Ensure();
                        // Mirrors the previous cubic's second control point through the pen. For
                        // example, a previous c2 of (10, 5) with the pen at (12, 5) gives c1 =
                        // (14, 5). After any other command, c1 is the pen itself.
                        var c1 = char.ToUpperInvariant(lastCmd) is 'C' or 'S' ? pen * 2f - lastCubicC : pen;
                        var c2 = off + new Vector2(N(), N());
                        pen = off + new Vector2(N(), N());
                        cur.segments.Add(new Segment(c1, c2, pen));
                        lastCubicC = c2;
                        break;
                    }
                    case 'Q':
                    {
                        Ensure();
                        var q = off + new Vector2(N(), N());
                        var end = off + new Vector2(N(), N());
                        cur.segments.Add(Quad(pen, q, end));
                        lastQuadC = q;
                        pen = end;
                        break;
                    }
                    case 'T':
                    {
                        Ensure();
                        // Same mirroring for quadratics, applied only after Q or T.
                        var q = char.ToUpperInvariant(lastCmd) is 'Q' or 'T'
                            ? pen * 2f - lastQuadC : pen;
                        var end = off + new Vector2(N(), N());
                        cur.segments.Add(Quad(pen, q, end));
                        lastQuadC = q;
                        pen = end;
                        break;
                    }
                    case 'A':
                    {
                        Ensure();
                        // Reads radii, rotation in degrees and two flags, where any nonzero number
                        // counts as true. The end point is read last.
                        float rx = N(), ry = N(), phi = N();
                        bool large = N() != 0f, sweep = N() != 0f;
                        Vector2 end = off + new Vector2(N(), N());
                        // Arc appends its cubics to the open subpath, then the pen jumps to the
                        // end point.
                        Arc(pen, rx, ry, phi, large, sweep, end, cur.segments);
                        pen = end;
                        break;
                    }
                    case 'Z':
                        // Closes the subpath, moves the pen back to its start and clears cur, so
                        // the next drawing command opens a new subpath there.
                        if (cur != null) { cur.closed = true; pen = cur.start; cur = null; }
                        break;
                    default:
                        while (IsNumber(i)) i++;
                        break;
                }
                // Recorded after the command runs, so the next S or T sees what came before it.
                lastCmd = cmd;
                // After Z, stray numbers are skipped rather than repeating Z.
                if (char.ToUpperInvariant(cmd) == 'Z') cmd = ' ';
            }
            return paths;
        }

        /// <summary>
        /// Raises a quadratic to a cubic by placing each control point two-thirds of the way toward
        /// q. For example, from (0,0) with q (3,3) to (6,0), it gives c1 (2,2) and c2 (4,2).
        /// </summary>
        private static Segment Quad(Vector2 _from, Vector2 _q, Vector2 _to)
            => new Segment(_from + (_q - _from) * (2f / 3f), _to + (_q - _to) * (2f / 3f), _to);

        /// <summary>SVG endpoint arc, converted to cubic beziers.</summary>
        private static void Arc(Vector2 _p0, float _rx, float _ry, float _phiDeg, bool _large,
                                bool _sweep, Vector2 _p1, List<Segment> _out)
        {
            // Identical endpoints draw nothing, and a zero radius draws a straight line.
            if (_p0 == _p1) return;
            float rx = Mathf.Abs(_rx), ry = Mathf.Abs(_ry);
            if (rx <= 0f || ry <= 0f) { _out.Add(new Segment(_p1)); return; }

            float phi = _phiDeg * Mathf.Deg2Rad, cos = Mathf.Cos(phi), sin = Mathf.Sin(phi);
            float dx = (_p0.x - _p1.x) * 0.5f, dy = (_p0.y - _p1.y) * 0.5f;
            // Half the chord, rotated by -phi into the ellipse's own axes.
            float x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;

            // A lambda above 1 means the radii cannot span the chord, so both are scaled up by its
            // square root. For example, (0,0) to (10,0) with r = 2 gives lambda 6.25 and r = 5.
            float lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            if (lambda > 1f) { float g = Mathf.Sqrt(lambda); rx *= g; ry *= g; }

            float sq = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
            float den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
            // The clamp absorbs small negative rounding, and den = 0 falls back to a centre at the
            // midpoint.
            float coef = den > 0f ? Mathf.Sqrt(Mathf.Max(0f, sq / den)) : 0f;
            // Of the two possible centres, picks the one that the large-arc and sweep flags
            // together select.
            if (_large == _sweep) coef = -coef;
            float cx1 = coef * rx * y1 / ry, cy1 = -coef * ry * x1 / rx;
            // Rotates the centre back by phi and shifts it to the chord midpoint.
            Vector2 c = new Vector2(cos * cx1 - sin * cy1 + (_p0.x + _p1.x) * 0.5f,
                                    sin * cx1 + cos * cy1 + (_p0.y + _p1.y) * 0.5f);

            Vector2 Point(float _a) => c + new Vector2(rx * Mathf.Cos(_a) * cos - ry * Mathf.Sin(_a) * sin,
                                                       rx * Mathf.Cos(_a) * sin + ry * Mathf.Sin(_a) * cos);
            // Derivative of Point with respect to the angle, used to aim the bezier handles along
            // the tangent.
            Vector2 Slope(float _a) => new Vector2(-rx * Mathf.Sin(_a) * cos - ry * Mathf.Cos(_a) * sin,
                                                   -rx * Mathf.Sin(_a) * sin + ry * Mathf.Cos(_a) * cos);

            var u = new Vector2((x1 - cx1) / rx, (y1 - cy1) / ry);
            var v = new Vector2((-x1 - cx1) / rx, (-y1 - cy1) / ry);
            float start = Mathf.Atan2(u.y, u.x);
            // Signed angle from u to v, taken from their cross and dot products, in the range -π
            // to π.
            float sweepAngle = Mathf.Atan2(u.x * v.y - u.y * v.x, u.x * v.x + u.y * v.y);
            // Forces the angle's sign to match the sweep flag, adding or removing a full turn
            // where needed.
            if (!_sweep && sweepAngle > 0f) sweepAngle -= 2f * Mathf.PI;
            else if (_sweep && sweepAngle < 0f) sweepAngle += 2f * Mathf.PI;

            // Cuts the arc into pieces of at most a quarter turn. The small epsilon stops an exact
            // quarter turn from rounding up to two. For example, a sweep of π gives 2 pieces.
            int segments = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(sweepAngle) / (0.5f * Mathf.PI) - 1e-4f));
            float step = sweepAngle / segments;
            // Handle scale for one piece. A quarter-turn step gives ≈ 0.5523, the same as KAPPA.
            float k = 4f / 3f * Mathf.Tan(step * 0.25f);
            for (int n = 0; n < segments; ++n)
            {
                float a0 = start + n * step, a1 = a0 + step;
                // The last piece ends exactly on the requested end point, so float drift leaves no
                // gap before the next segment.
                var p1 = n == segments - 1 ? _p1 : Point(a1);
                _out.Add(new Segment(Point(a0) + k * Slope(a0), p1 - k * Slope(a1), p1));
            }
        }

        // -- Rendering ------------------------------------------------------------

        /// <summary>Picks up the host's <c>--glyph-color</c> once styles resolve.</summary>
        private void OnStyleResolved(CustomStyleResolvedEvent _evt)
        {
            // A missing property resets the colour to clear, so removing the override falls back
            // to the CSS color.
            glyphColor = _evt.customStyle.TryGetValue(ColorProp, out var c) ? c : Color.clear;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext _ctx)
        {
            var rect = contentRect;
            float side = Mathf.Min(rect.width, rect.height);
            // A zero-width or zero-height element paints nothing.
            if (side <= 0f) return;
            // An override with alpha above zero wins. Otherwise the element's resolved color is
            // used, and a transparent result skips painting.
            Color color = glyphColor.a > 0f ? glyphColor : resolvedStyle.color;
            if (color.a <= 0f) return;

            // Viewbox to canvas: every coordinate this painter emits has to pass
            // through here, because the design system's markup is written in 24px
            // units, not the element's pixels.
            float k = side / VIEWBOX;
            // Centres the square. For example, a 40×24 rect gives side 24, k = 1 and an 8px left
            // offset.
            var origin = rect.position + new Vector2((rect.width - side) * 0.5f,
                                                     (rect.height - side) * 0.5f);
            Vector2 To(Vector2 _p) => origin + _p * k;

            var painter = _ctx.painter2D;
            // Round caps and joins for every shape, since stroke ends and corners are not read
            // from the markup.
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            foreach (var shape in Shapes(glyph))
            {
                // The fill is painted before the stroke, so the stroke lies over the fill's edge.
                if (shape.fill)
                {
                    // The shape is traced again before each fill or stroke, so each operation gets
                    // its own fresh path.
                    Trace(painter, shape, To);
                    painter.fillColor = color;
                    painter.Fill();
                }
                if (shape.stroke)
                {
                    Trace(painter, shape, To);
                    // The line width scales with the viewbox like the coordinates, keeping
                    // proportions at any size.
                    painter.lineWidth = shape.strokeWidth * k;
                    painter.strokeColor = color;
                    painter.Stroke();
                }
            }
        }

        /// <summary>
        /// Adds all of a shape's subpaths to one path, each starting with a MoveTo, and maps every
        /// point through _to into element pixels.
        /// </summary>
        private static void Trace(Painter2D _p, Shape _s, Func<Vector2, Vector2> _to)
        {
            _p.BeginPath();
            foreach (var sub in _s.paths)
            {
                _p.MoveTo(_to(sub.start));
                foreach (var seg in sub.segments)
                {
                    if (seg.cubic) _p.BezierCurveTo(_to(seg.c1), _to(seg.c2), _to(seg.to));
                    else _p.LineTo(_to(seg.to));
                }
                // Only subpaths ended by Z, or built as circles, get a closing edge.
                if (sub.closed) _p.ClosePath();
            }
        }
    }
}
