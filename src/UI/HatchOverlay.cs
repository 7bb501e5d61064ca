using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Translucent red diagonal stripes over a header button or tab. Sits over its parent and draws against
    /// its own content box.
    /// </summary>
    /// <remarks>
    /// The pattern is plain strokes drawn through Painter2D; the red is semi-transparent so it never reads as
    /// an opaque block.
    /// </remarks>
	[UxmlElement]
	public partial class HatchOverlay : VisualElement
	{
		/// <summary>Class tying the overlay to its host button or tab.</summary>
		public const string CLASS = "hatchOverlay";

		/// <summary>Distance between stripes along each axis. Larger = sparser.</summary>
		public const float PERIOD = 10.8f;

		/// <summary>Stroke width of one stripe.</summary>
		public const float STRIPE = 3.6f;

		/// <summary>Alpha of the fallback stripe colour.</summary>
		public const float STRIPE_ALPHA = 0.38f;

		/// <summary>Colour used to paint the stripes. Defaults to the semi-transparent red.</summary>
		public Color StripeColor
		{
			get  => stripeColor;
			set
			{
				if (stripeColor == value) return;
				stripeColor = value;
				MarkDirtyRepaint();
			}
		}

		/// <summary>
		/// Starts as FALLBACK_COLOR; a fully transparent colour makes Draw paint nothing.
		/// </summary>
		private Color stripeColor = FALLBACK_COLOR;
		private readonly List<Vector2> points = new List<Vector2>();

		public static readonly Color FALLBACK_COLOR = new Color(1f, 41f / 255f, 41f / 255f, STRIPE_ALPHA);

		/// <summary>
		/// Sets up the hatched overlay and its custom paint callback.
		/// </summary>
		public HatchOverlay()
		{
			Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/HatchOverlay/HatchOverlay")
			         .CloneTree(this);

			AddToClassList(CLASS);
			// Over the button it must not steal the button's hover or click.
			pickingMode = PickingMode.Ignore;
			focusable   = false;

			// Subscribe the member directly, not a lambda.
			generateVisualContent += Draw;
			
			// Geometry changes alter the stripe layout, so the overlay repaints on every resize.
			RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
		}

		/// <summary>Paints the stripes over the content box; nothing when the colour is transparent or the box has no size.</summary>
		private void Draw(MeshGenerationContext _ctx)
		{
			Rect rect = contentRect;
			if (StripeColor.a <= 0f) return;
			// The shared points list is refilled on every paint; it is reused only to avoid
			// allocating each frame.
			if (Segments(rect.width, rect.height, PERIOD, STRIPE, points) == 0) return;

			var painter         = _ctx.painter2D;
			painter.lineWidth   = STRIPE;
			painter.lineCap     = LineCap.Butt;
			painter.strokeColor = StripeColor;

			// Points come in from/to pairs, so the step of two walks one segment at a time.
			for (int i = 0; i < points.Count; i += 2)
			{
				painter.BeginPath();
				// Segments works in the content box's own space, so the content rect's offset is
				// added here.
				painter.MoveTo(rect.position + points[i]);
				painter.LineTo(rect.position + points[i + 1]);
				painter.Stroke();
			}
		}

		/// <summary>
		/// The stripes as from/to point pairs in the element's local space; returns the number of segments.
		/// Factored out of Draw so a test can check the pattern without needing a Painter2D.
		/// </summary>
		/// <remarks>
		/// One family of parallel 45° lines: the lines where <c>x + y</c> equals the inset plus a multiple of
		/// <c>_period*sqrt(2)</c>, up to the far corner of the box.
		/// </remarks>
		public static int Segments(float _width, float _height, float _period, float _stripe, List<Vector2> _points)
		{
			_points.Clear();
			// A zero or negative size or period yields no segments, which also keeps the loop
			// below from running forever.
			if (_width <= 0f || _height <= 0f || _period <= 0f) return 0;

			float diagonal      = Mathf.Sqrt(2f);
			// Lines of the form x + y = c that are _period apart perpendicularly are _period *
			// sqrt(2) apart in c. Example: period 10.8 gives about 15.27.
			float spacing       = _period * diagonal;
			float reach         = _width + _height;
			// Half the stripe's footprint along the x + y axis.
			float inset         = _stripe * 0.5f * diagonal;
			// Each end is pulled back along the line direction so the stroke stays inside the box.
			Vector2 down        = new Vector2(1f, -1f) * (_stripe * 0.5f / diagonal);
			int count           = 0;
			// Starting at the inset and running to reach + inset covers the box from the top-left
			// corner to the bottom-right one.
			for (float reachOut = inset; reachOut < reach + inset; reachOut += spacing)
			{
				// Where the line x + y = reachOut leaves the box on the left or bottom edge, y
				// cannot exceed the height.
				float yLimit = Mathf.Min(reachOut, _height);
				float xLimit = Mathf.Min(reachOut, _width);
				// The line's own endpoints where it crosses the box edges.
				_points.Add(new Vector2(reachOut - yLimit, yLimit) - down);
				_points.Add(new Vector2(xLimit, reachOut - xLimit) + down);
				count++;
			}
			return count;
		}
	}
}
