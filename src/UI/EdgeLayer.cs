/*
 * Draws a research timeline behind its sibling elements: a horizontal line split into a gold
 * unlocked stretch and a grey stretch beyond it, plus one Bezier branch per placed card.
 * ConnectTimeline must be called with fresh geometry first; it positions pooled level labels,
 * builds the branch list and requests a repaint, after which Draw paints from the stored geometry
 * and branch list. Line colours start as built-in defaults and are replaced by the custom style
 * properties whenever styles resolve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
  [UxmlElement]
  public partial class EdgeLayer : VisualElement {
    public const int MAX_LAYOUT_RETRIES = 30;

    private const float LINE_WIDTH = 2f;
    private const float BRANCH_WIDTH = 1f;

    private static readonly CustomStyleProperty<Color> GoldProp = new CustomStyleProperty<Color>("--edge-live");
    private static readonly CustomStyleProperty<Color> GreyProp = new CustomStyleProperty<Color>("--edge-faint");

    private TimelineGeometry timeline;
    private Color gold = new Color32(247, 160, 39, 255);
    private Color grey = new Color32(135, 136, 131, 255);

    /// <summary>
    /// Label pool that only grows; labels beyond the current marker count are hidden rather than
    /// removed, so they can be reused later.
    /// </summary>
    private readonly List<UnityEngine.UIElements.Label> markers = new List<UnityEngine.UIElements.Label>();
    /// <summary>
    /// Cubic Bezier control points per branch, stored in draw order.
    /// </summary>
    private readonly List<(Vector2 a, Vector2 c1, Vector2 c2, Vector2 b, bool unlocked)> branches
      = new List<(Vector2, Vector2, Vector2, Vector2, bool)>();

    public EdgeLayer() {
      Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Research/EdgeLayer/EdgeLayer").CloneTree(this);
      AddToClassList("edgeLayer");
      pickingMode = PickingMode.Ignore;
      generateVisualContent += Draw;
      RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
    }

    public void ConnectTimeline(TimelineGeometry _geo, IReadOnlyList<TimelinePlacement> _places,
        IReadOnlyList<bool> _unlocked) {
      timeline = _geo;
      branches.Clear();
      // A null geometry yields zero markers, which hides every pooled label and leaves the branch
      // list empty.
      int _n = _geo != null ? _geo.markers.Count : 0;
      while (markers.Count < _n) {
        UnityEngine.UIElements.Label _m = new UnityEngine.UIElements.Label() { pickingMode = PickingMode.Ignore };
        _m.AddToClassList("edgeLayer_level");
        Add(_m);
        markers.Add(_m);
      }
      for (int _i = 0; _i < markers.Count; _i++) {
        UnityEngine.UIElements.Label _m = markers[_i];
        _m.style.display = _i < _n ? DisplayStyle.Flex : DisplayStyle.None;
        if (_i >= _n) continue;
        TimelineMarker _mk = _geo.markers[_i];
        _m.text = CircleText(_mk.atLevel);
        _m.EnableInClassList("edgeLayer_level--faint", !_mk.unlocked);
        _m.style.left = _mk.centre.x - 11f;
        _m.style.top = _mk.centre.y - 11f;
      }
      if (_geo != null) {
        // Locked branches go in first and unlocked ones second, so unlocked branches are stroked
        // later and paint over grey ones where they cross.
        for (int _pass = 0; _pass < 2; _pass++) {
          bool _want = _pass == 1;
          // _places, _unlocked and _geo.cards are indexed together, so they must be at least as
          // long as _places.
          for (int _i = 0; _i < _places.Count; _i++) {
            if (_unlocked[_i] != _want) continue;
            var _b = ResearchTimelineLayout.Branch(_geo.markers[_places[_i].group], _geo.cards[_i], _places[_i].side);
            branches.Add((_b.Item1, _b.Item2, _b.Item3, _b.Item4, _unlocked[_i]));
          }
        }
      }
      MarkDirtyRepaint();
    }

    public static (
        (Vector2 from, Vector2 to) live,
        (Vector2 from, Vector2 to) beyond) LineStretches(TimelineGeometry _geo) {
      // The split point sits at unlockedEndX on the line, e.g. start 0, unlocked end 300, end 500
      // gives stretches 0–300 and 300–500.
      Vector2 _kinkAt = new Vector2(_geo.unlockedEndX, _geo.lineY);
      return ((new Vector2(_geo.lineStartX, _geo.lineY), _kinkAt),
              (_kinkAt, new Vector2(_geo.lineEndX, _geo.lineY)));
    }

    /// Width and height are NaN before the first layout pass.
    public static bool IsLaidOut(Rect _bound) => !float.IsNaN(_bound.width)
      && !float.IsNaN(_bound.height) && _bound.width > 0 && _bound.height > 0;

    /// <summary>
    /// True only while some elements are still unlaid and fewer than 30 tries have been made; at 30
    /// tries it stops even if elements remain unlaid.
    /// </summary>
    public static bool ShouldRetry(int _tries, int _unlaid) => _unlaid > 0 && _tries < MAX_LAYOUT_RETRIES;

    private static string CircleText(int _atLevel) => _atLevel >= 0
      ? _atLevel.ToString()
      : LabelManager.Translate("general.research.beyondRoot", "+");

    /// <summary>
    /// Either colour keeps its previous value when its property is not set.
    /// </summary>
    private void OnStyleResolved(CustomStyleResolvedEvent _evt) {
      if (_evt.customStyle.TryGetValue(GoldProp, out Color _gold)) gold = _gold;
      if (_evt.customStyle.TryGetValue(GreyProp, out Color _grey)) grey = _grey;
      MarkDirtyRepaint();
    }

    private void Draw(MeshGenerationContext _ctx) {
      // With nothing to draw the mesh stays empty.
      if (timeline == null || timeline.markers.Count == 0) return;
      Painter2D _p = _ctx.painter2D;
      _p.lineCap = LineCap.Round;
      var (_live, _beyond) = LineStretches(timeline);
      // The painter keeps its width between strokes, so the width is set before each group.
      _p.lineWidth = LINE_WIDTH;
      Line(_p, _live.from, _live.to, gold);
      Line(_p, _beyond.from, _beyond.to, grey);
      _p.lineWidth = BRANCH_WIDTH;
      foreach (var (_a, _c1, _c2, _b, _unlocked) in branches) {
        _p.strokeColor = _unlocked ? gold : grey;
        _p.BeginPath();
        _p.MoveTo(_a);
        _p.BezierCurveTo(_c1, _c2, _b);
        _p.Stroke();
      }
    }

    private static void Line(Painter2D _p, Vector2 _a, Vector2 _b, Color _color) {
      // Skips stretches shorter than half a unit or running leftwards, e.g. when unlockedEndX
      // equals lineEndX the grey stretch is not drawn.
      if (_b.x - _a.x < 0.5f) return;
      _p.strokeColor = _color;
      _p.BeginPath();
      _p.MoveTo(_a);
      _p.LineTo(_b);
      _p.Stroke();
    }
  }
}
