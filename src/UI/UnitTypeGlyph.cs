using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// A unit-type glyph: a sword for attack, crossed swords, or a shield for defence, stroked in the
    /// element's resolved colour on a 24px viewBox.
    /// </summary>
    [UxmlElement]
    public partial class UnitTypeGlyph : VisualElement
    {
        public UnitTypeGlyph()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/UnitTypeGlyph/UnitTypeGlyph").CloneTree(this);
            AddToClassList(CLASS);
            pickingMode = PickingMode.Ignore;
            focusable = false;

            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        public const string CLASS = "unitTypeGlyph";

        public const float VIEWBOX = 24f;

        public const float STROKE = 2f;

        public enum Kind
        {
            Sword,
            CrossedSwords,
            Shield,
        }

        private Kind glyph;

        [UxmlAttribute]
        public Kind Glyph
        {
            get => glyph;
            set
            {
                if (glyph == value)
                {
                    return;
                }

                glyph = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Which polylines to stroke, in 24px viewBox units.
        ///
        /// The sword is its blade and cross guard; the crossed swords add a second sword mirrored
        /// left-for-right. The shield has no polylines; it is drawn as curves.
        /// </summary>
        public static IReadOnlyList<Vector2[]> Polylines(Kind _kind)
        {
            var polylines = new List<Vector2[]>();

            if (_kind == Kind.Sword || _kind == Kind.CrossedSwords)
            {
                polylines.AddRange(SWORD);
            }

            if (_kind == Kind.CrossedSwords)
            {
                polylines.AddRange(SECOND_SWORD);
            }

            return polylines;
        }

        private static readonly Vector2[][] SWORD =
        {
            new[] { new Vector2(14.5f, 17.5f), new Vector2(3f, 6f), new Vector2(3f, 3f), new Vector2(6f, 3f), new Vector2(17.5f, 14.5f) },
            new[] { new Vector2(13f, 19f), new Vector2(19f, 13f) },
            new[] { new Vector2(16f, 16f), new Vector2(20f, 20f) },
            new[] { new Vector2(19f, 21f), new Vector2(21f, 19f) },
        };

        private static readonly Vector2[][] SECOND_SWORD =
        {
            new[] { new Vector2(14.5f, 6.5f), new Vector2(18f, 3f), new Vector2(21f, 3f), new Vector2(21f, 6f), new Vector2(17.5f, 9.5f) },
            new[] { new Vector2(5f, 14f), new Vector2(9f, 18f) },
            new[] { new Vector2(7f, 17f), new Vector2(4f, 20f) },
            new[] { new Vector2(3f, 19f), new Vector2(5f, 21f) },
        };

        private void Draw(MeshGenerationContext _ctx)
        {
            Rect rect = contentRect;
            // The glyph uses a square viewport with side equal to the shorter axis. A 48×32 rect
            // gives s = 32 and k ≈ 1.33, and the glyph is offset 8 in x.
            float s = Mathf.Min(rect.width, rect.height);
            if (s <= 0f)
            {
                return;
            }

            // Centre the square viewport in whatever rect the slot gave us, so a non-square slot
            // does not squash the mark along its short axis.
            float k = s / VIEWBOX;
            var o = rect.position + new Vector2((rect.width - s) * 0.5f, (rect.height - s) * 0.5f);
            Vector2 P(float _x, float _y) => o + new Vector2(_x, _y) * k;

            Painter2D painter = _ctx.painter2D;
            // The stroke width scales with k so the line stays at 2 viewBox units at any size.
            painter.lineWidth = STROKE * k;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;

            // The colour comes from the element's resolved text colour, so USS color rules tint
            // the glyph.
            painter.strokeColor = resolvedStyle.color;

            // Shield returns an empty list, so this loop draws nothing for it. Every polyline
            // needs at least one point because the first one is read.
            foreach (Vector2[] polyline in Polylines(glyph))
            {
                painter.BeginPath();
                painter.MoveTo(P(polyline[0].x, polyline[0].y));
                for (int i = 1; i < polyline.Length; i++)
                {
                    painter.LineTo(P(polyline[i].x, polyline[i].y));
                }
                painter.Stroke();
            }

            // The shield: a closed outline of curves, square at the shoulders.
            if (glyph == Kind.Shield)
            {
                painter.BeginPath();
                painter.MoveTo(P(20f, 13f));
                // The bottom point is formed by two curves meeting near x = 12, with a short
                // straight join between them.
                painter.BezierCurveTo(P(20f, 18f), P(16.5f, 20.5f), P(12.34f, 21.95f));
                painter.LineTo(P(11.67f, 21.94f));
                painter.BezierCurveTo(P(7.5f, 20.5f), P(4f, 18f), P(4f, 13f));
                painter.LineTo(P(4f, 6f));
                // An ArcTo radius of k is one viewBox unit, which rounds the two top corners.
                painter.ArcTo(P(4f, 5f), P(5f, 5f), k);
                painter.BezierCurveTo(P(7f, 5f), P(9.5f, 3.8f), P(11.24f, 2.28f));
                painter.QuadraticCurveTo(P(12f, 1.75f), P(12.76f, 2.28f));
                painter.BezierCurveTo(P(14.51f, 3.81f), P(17f, 5f), P(19f, 5f));
                painter.ArcTo(P(20f, 5f), P(20f, 6f), k);
                painter.ClosePath();
                painter.Stroke();
            }
        }
    }
}
