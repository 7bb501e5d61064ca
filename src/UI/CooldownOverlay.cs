using UnityEngine;
using UnityEngine.UIElements;
namespace chronicle.UI
{
	/// <summary> A radial cooldown sweep over its own rect: the share given by the progress is
	/// darkened, bounded by a hand that ends at twelve-o'clock. At progress 0 nothing is drawn
	/// and the element stays hidden. </summary>
	[UxmlElement]
	public partial class CooldownOverlay : VisualElement
	{
		/// <summary> The progress 0..1 - the darkened share; the element is shown while it is above 0. </summary>
		[UxmlAttribute] public float Progress
		{
			get => progress;
			set
			{
				float _clamped = Mathf.Clamp01(value);
				// Unchanged progress skips the repaint; clamping first means 1.5 and 1 count as
				// equal.
				if (Mathf.Approximately(progress, _clamped))
				{
					return;
				}

				progress = _clamped;
				// Hidden at 0 so the element costs no draw; OnGenerateVisualContent also returns
				// early for that case.
				style.display = progress > 0f ? DisplayStyle.Flex : DisplayStyle.None;
				MarkDirtyRepaint();
			}
		}

		/// <summary> The sweep's own colour - dark and partly transparent by default, so the slot's own
		/// icon stays visible through the darkened part. </summary>
		[UxmlAttribute] public Color SweepColor
		{
			get => sweepColor;
			set
			{
				sweepColor = value;
				MarkDirtyRepaint();
			}
		}
		private Color sweepColor = new Color(0.05f, 0.09f, 0.22f, 0.78f);


		/// <summary> The vertices' depth, and the sweep's start angle at the top edge's midpoint (Unity's y
		/// points down, so angles grow clockwise). </summary>
		private const float POS_Z = 0f;
		private const float START_ANGLE = -Mathf.PI * 0.5f;
		private const float TWO_PI = Mathf.PI * 2f;
		private float progress;
		private readonly float[] sweepAngles = new float[6];


		/// <summary> The overlay takes no input of its own and starts hidden. </summary>
		public CooldownOverlay()
		{
			pickingMode = PickingMode.Ignore;
			style.display = DisplayStyle.None;
			generateVisualContent += OnGenerateVisualContent;
		}


		/// <summary> The sweep: the arc from the hand round to the top, drawn as one fan mesh from the
		/// centre; every corner the arc passes becomes its own vertex, so the fan follows the rect's edges. </summary>
		private void OnGenerateVisualContent(MeshGenerationContext _ctx)
		{
			if (progress <= 0f)
			{
				return;
			}

			Rect _rect = contentRect;
			// A rect under one pixel draws nothing, which avoids degenerate fans before layout.
			if (_rect.width < 1f || _rect.height < 1f)
			{
				return;
			}

			Vector2 _center = _rect.center;
			float _halfW = _rect.width * 0.5f;
			float _halfH = _rect.height * 0.5f;
			// The hand runs back from twelve o'clock as progress grows; at 0.25 it sits at nine
			// o'clock and the quarter up to twelve is darkened.
			float _hand = START_ANGLE + (1f - progress) * TWO_PI;
			float _end = START_ANGLE + TWO_PI;

			int _count = BuildAngles(_hand, _end, _halfW, _halfH);
			// Centre plus _count rim points; _count rim points make _count - 1 fan triangles.
			MeshWriteData _mesh = _ctx.Allocate(_count + 1, (_count - 1) * 3);
			Color32 _colour = sweepColor;
			_mesh.SetNextVertex(new Vertex { position = new Vector3(_center.x, _center.y, POS_Z), tint = _colour });
			for (int _index = 0; _index < _count; _index++)
			{
				Vector2 _boundary = BoundaryPoint(_center, _halfW, _halfH, sweepAngles[_index]);
				_mesh.SetNextVertex(new Vertex { position = new Vector3(_boundary.x, _boundary.y, POS_Z), tint = _colour });
			}
			for (int _index = 0; _index < _count - 1; _index++)
			{
				_mesh.SetNextIndex(0);
				_mesh.SetNextIndex((ushort)(_index + 1));
				_mesh.SetNextIndex((ushort)(_index + 2));
			}
		}


		/// <summary> The corner angles between the sweep's begin and end, plus both ends, in ascending
		/// order; returns the number of entries in 'sweepAngles'. </summary>
		private int BuildAngles(float _begin, float _end, float _halfW, float _halfH)
		{
			int _count = 0;
			sweepAngles[_count++] = _begin;
			for (int _side = 0; _side < 4; _side++)
			{
				float _dirX = _side == 0 || _side == 1 ? _halfW : -_halfW;
				float _dirY = _side == 1 || _side == 2 ? _halfH : -_halfH;
				// The corner's angle depends on the aspect ratio, so non-square rects keep their
				// corners exact.
				float _angle = Mathf.Atan2(_dirY, _dirX);
				// Corner angles are lifted into the begin..begin+2π window so they compare with
				// the sweep range.
				while (_angle < _begin)
				{
					_angle += TWO_PI;
				}
				if (_angle >= _end)
				{
					continue;
				}
				int _slot = _count;
				// Insertion sort keeps the entries ascending; index 0 stays the begin angle. At
				// most four corners plus both ends fill the six slots.
				while (_slot > 1 && sweepAngles[_slot - 1] > _angle)
				{
					sweepAngles[_slot] = sweepAngles[_slot - 1];
					_slot--;
				}
				sweepAngles[_slot] = _angle;
				_count++;
			}
			sweepAngles[_count++] = _end;
			return _count;
		}


		/// <summary> The rect's own boundary point on the sweep's ray at the angle. </summary>
		private static Vector2 BoundaryPoint(Vector2 _center, float _halfW, float _halfH, float _angle)
		{
			float _dx = Mathf.Cos(_angle);
			float _dy = Mathf.Sin(_angle);
			// The nearer of the vertical and horizontal edge distances is where the ray leaves the
			// rect; near-zero components are treated as never reaching that edge.
			float _ex = Mathf.Abs(_dx) > 0.00001f ? _halfW / Mathf.Abs(_dx) : float.MaxValue;
			float _ey = Mathf.Abs(_dy) > 0.00001f ? _halfH / Mathf.Abs(_dy) : float.MaxValue;
			return _center + new Vector2(_dx, _dy) * Mathf.Min(_ex, _ey);
		}
	}
}
