/*
 * Draws a small line glyph with Painter2D during generateVisualContent, chosen by Kind. Setting
 * Kind or resolving custom styles requests a repaint. Draw scales a 24-unit design grid to the
 * smaller side of the content rect, centres it, and strokes each shape in the resolved text color.
 * Local helpers map grid coordinates to pixels and stroke one path per line, rectangle or arc.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	/// <summary>
	/// Crisp vector glyph, drawn with the Painter2D in a plain stroke that follows the element’s color. 24px grid, 1.9px stroke at 24px.
	/// </summary>
	[UxmlElement]
	public partial class StatusIcon : VisualElement
	{
		public const string CLASS = "statusIcon";

		// stroke width on the 24px grid
		private const float STROKE = 1.9f;

		private StatusIconKind kind;

		[UxmlAttribute]
		public StatusIconKind Kind
		{
			get => kind;
			set { kind = value; MarkDirtyRepaint(); }
		}

		public StatusIcon() : this(StatusIconKind.Server) { }

		public StatusIcon(StatusIconKind _kind)
		{
			kind = _kind;
			AddToClassList(CLASS);
			pickingMode = PickingMode.Ignore;
			generateVisualContent += Draw;
			// color comes from the stylesheet, so redraw once those resolve
			RegisterCallback<CustomStyleResolvedEvent>(_ => MarkDirtyRepaint());
		}

		private void Draw(MeshGenerationContext _ctx)
		{
			Rect r = contentRect;
			// Nothing is drawn before layout gives the element a size.
			if (r.width <= 0f || r.height <= 0f) return;

			// For a 48x32 rect, s = 32/24 ≈ 1.33; the 32-pixel square is then offset 8 pixels
			// horizontally and 0 vertically.
			float s = Mathf.Min(r.width, r.height) / 24f;
			Vector2 o = new Vector2(r.x + (r.width - 24f * s) * 0.5f, r.y + (r.height - 24f * s) * 0.5f);
			Painter2D p = _ctx.painter2D;
			p.strokeColor = resolvedStyle.color;
			// Stroke width scales with the glyph, e.g. 1.9 × 1.33 ≈ 2.5 pixels.
			p.lineWidth = STROKE * s;
			p.lineCap = LineCap.Round;
			p.lineJoin = LineJoin.Round;

			switch (kind)
			{
				case StatusIconKind.Server:
					// two rack units
					Rect(3f, 3f, 21f, 10f);
					Rect(3f, 14f, 21f, 21f);
					// A 0.1-unit segment with round caps renders as a dot on each unit.
					Line(7f, 6.5f, 7.1f, 6.5f);
					Line(7f, 17.5f, 7.1f, 17.5f);
					break;
				case StatusIconKind.Swords:
					Line(4f, 4f, 16f, 16f);
					Line(13f, 19f, 19f, 13f);
					Line(16f, 16f, 20f, 20f);
					Line(20f, 4f, 8f, 16f);
					Line(5f, 13f, 11f, 19f);
					Line(8f, 16f, 4f, 20f);
					break;
				case StatusIconKind.Seat:
					Arc(9f, 8f, 4f);
					// Arc from 180 to 360 degrees, the top half of a circle, forming shoulders
					// below the head.
					Arc(9f, 21f, 6.5f, _from: 180f);
					Line(19f, 8f, 19f, 14f);
					Line(16f, 11f, 22f, 11f);
					break;
				case StatusIconKind.Search:
					Arc(10.5f, 10.5f, 6.5f);
					Line(15.5f, 15.5f, 21f, 21f);
					break;
				// Any kind not listed above, including Globe, draws the globe.
				default: // Globe
					Arc(12f, 12f, 9.5f);
					Line(2.5f, 12f, 21.5f, 12f);
					//“/()\” in one splined stroke
					p.BeginPath();
					p.MoveTo(Pt(12f, 2.5f));
					p.BezierCurveTo(Pt(16.5f, 6.5f), Pt(16.5f, 17.5f), Pt(12f, 21.5f));
					p.BezierCurveTo(Pt(7.5f, 17.5f), Pt(7.5f, 6.5f), Pt(12f, 2.5f));
					p.Stroke();
					break;
			}

			// Maps grid units to pixels using the offset and scale computed above; as local
			// functions, the helpers share p, o and s.
			Vector2 Pt(float _x, float _y) => o + new Vector2(_x * s, _y * s);

			void Line(float _x1, float _y1, float _x2, float _y2)
			{
				p.BeginPath();
				p.MoveTo(Pt(_x1, _y1));
				p.LineTo(Pt(_x2, _y2));
				p.Stroke();
			}

			void Rect(float _x1, float _y1, float _x2, float _y2)
			{
				p.BeginPath();
				p.MoveTo(Pt(_x1, _y1));
				p.LineTo(Pt(_x2, _y1));
				p.LineTo(Pt(_x2, _y2));
				p.LineTo(Pt(_x1, _y2));
				p.ClosePath();
				p.Stroke();
			}

			void Arc(float _x, float _y, float _radius, float _from = 0f, float _to = 360f)
			{
				p.BeginPath();
				// The radius scales like the coordinates; angles are in degrees, so the defaults
				// give a full circle.
				p.Arc(Pt(_x, _y), _radius * s, Angle.Degrees(_from), Angle.Degrees(_to));
				p.Stroke();
			}
		}
	}
}
