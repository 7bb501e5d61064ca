using System.Collections.Generic;
using UnityEngine;

namespace chronicle.UI {
    public enum TimelineSide { Above, Below }

    /// <summary>
    /// Slot of one card: group is the column index, stack counts outward from the line on its side,
    /// starting at 0.
    /// </summary>
    public readonly struct TimelinePlacement {
        public readonly int group;
        public readonly TimelineSide side;
        public readonly int stack;

        public TimelinePlacement(int _group, TimelineSide _side, int _stack) {
            group = _group;
            side = _side;
            stack = _stack;
        }

        public override string ToString() => $"{group}:{side}:{stack}";
    }

    public readonly struct TimelineMarker {
        /// Centre of the marker on the common line.
        public readonly Vector2 centre;
        /// atLevel of the group it stands for. May be negative, so readers that
        /// turn levels into act labels must check for it first.
        public readonly int atLevel;
        /// Some card of the group was unlocked, which is what paints its segment of the line.
        public readonly bool unlocked;

        public TimelineMarker(Vector2 _centre, int _atLevel, bool _unlocked) {
            centre = _centre;
            atLevel = _atLevel;
            unlocked = _unlocked;
        }
    }

    /// The whole timeline in one frame of reference: the common line, every marker and
    /// card on it, and how much space they occupy, so panning can clamp to the content.
    public class TimelineGeometry {
        /// Size of the content box. Every other rect here is relative to its top left.
        public Vector2 size;
        /// Where the content box sits in the viewport: centred when there is less content
        /// than viewport, zero otherwise.
        public Vector2 offset;

        /// The root marker, vertically centred on the line.
        public Rect root;
        public float lineY;
        public float lineStartX;
        public float lineEndX;
        /// Where the unlocked stretch stops.
        public float unlockedEndX;
        /// Where the empty listener stands when there are no groups.
        public Vector2 emptyAt;
        public readonly List<TimelineMarker> markers = new();
        /// Parallel to the layout's placements.
        public readonly List<Rect> cards = new();
    }

    /// Layout maths for the research timeline, kept out of the view so it can be tested
    /// without building real card elements. The timeline runs from the root on the left
    /// through one marker per group of cards.
    public static class ResearchTimelineLayout {
        public const float ROOT_GAP = 48f;          // root -> first group
        public const float GUTTER = 40f;            // group left -> card
        public const float CARD_WIDTH = 280f;
        public const float GROUP_GAP = 20f;
        /// <summary>
        /// One group column: 280 card width plus 40 gutter plus 20 gap, which is why the last
        /// GROUP_GAP is taken off the width.
        /// </summary>
        public const float PITCH = 340f;
        public const float BRANCH_RISE = 24f;       // line -> first card of a stack
        public const float STACK_GAP = 20f;         // card edge to card edge, between stacked cards
        public const float PAD = 20f;               // between cards and canvas, each edge
        public const float EMPTY_WIDTH = 360f;      // the empty listener's footprint
        public const float MARKER_RADIUS = 11f;

        /// Assign cards to timeline slots. Groups are uniform in width, so group order, the
        /// index from atLevel ascending with negative levels last, already is chart
        /// order: left to right.
        /// Cards within a group alternate above and below, every second pair stepping one
        /// stack further out.
        public static List<TimelinePlacement> Place(IReadOnlyList<UnlockCardData> _cards, out List<int> _groupLevels) {
            // Distinct levels in first-seen order; the sort below fixes their final order, so
            // input order does not matter.
            var _levels = new List<int>();
            foreach (var _card in _cards) {
                if (!_levels.Contains(_card.atLevel)) _levels.Add(_card.atLevel);
            }
            // Negative levels all map to int.MaxValue, so among themselves they keep no guaranteed
            // order.
            _levels.Sort((_x, _y) => Order(_x).CompareTo(Order(_y)));

            var _counts = new int[_levels.Count];
            var _placements = new List<TimelinePlacement>(_cards.Count);
            foreach (var _card in _cards) {
                var _group = _levels.IndexOf(_card.atLevel);
                // Indexes 0,1,2,3 give Above/0, Below/0, Above/1, Below/1: each side's stack grows
                // every second card.
                var _index = _counts[_group]++;
                _placements.Add(new TimelinePlacement(
                    _group,
                    _index % 2 == 0 ? TimelineSide.Above : TimelineSide.Below,
                    _index / 2));
            }

            _groupLevels = _levels;
            return _placements;
        }

        /// Place every card, then work out the size the timeline needs around them.
        /// The first card of a stack sits BRANCH_RISE off the line; each further card in
        /// the same group and side steps outward at STACK_GAP edge to edge.
        /// Each group's marker is painted unlocked when any of its cards is unlocked.
        public static TimelineGeometry Arrange(IReadOnlyList<TimelinePlacement> _places, IReadOnlyList<int> _groupLevels, IReadOnlyList<float> _heights, IReadOnlyList<bool> _unlocked, Vector2 _rootSize, Vector2 _viewport) {
            // _places, _heights and _unlocked must be parallel and the same length; groups index
            // into _groupLevels.
            var _groupCount = _groupLevels.Count;

            var _above = new float[_groupCount];
            var _below = new float[_groupCount];
            var _rises = new float[_places.Count];

            // Cards are stacked innermost first, so each outer card reads the finished
            // extent of the ones inside it.
            var _order = new List<int>(_places.Count);
            for (var _i = 0; _i < _places.Count; _i++) _order.Add(_i);
            // List.Sort is not stable, but cards with equal stack sit in different columns or
            // sides, so their order does not matter.
            _order.Sort((_x, _y) => _places[_x].stack.CompareTo(_places[_y].stack));

            foreach (var _index in _order) {
                var _place = _places[_index];
                var _column = _place.side == TimelineSide.Above ? _above : _below;

                // A zero column means nothing stacked yet. Example: heights 100 then 80 give rises
                // 24 and 144 (24+100+20).
                _rises[_index] = _column[_place.group] == 0 ? BRANCH_RISE : _column[_place.group] + STACK_GAP;
                _column[_place.group] = _rises[_index] + _heights[_index];
            }

            // Extents start at half the root height so the root marker always fits even with no
            // cards.
            var _aboveExtent = _rootSize.y / 2f;
            var _belowExtent = _aboveExtent;
            for (var _i = 0; _i < _groupCount; _i++) {
                _aboveExtent = Mathf.Max(_aboveExtent, _above[_i]);
                _belowExtent = Mathf.Max(_belowExtent, _below[_i]);
            }

            // With no groups the width leaves room for the empty listener instead of columns, and
            // adds no padding.
            var _width = _groupCount == 0
                ? _rootSize.x + ROOT_GAP + EMPTY_WIDTH
                : _rootSize.x + ROOT_GAP + _groupCount * PITCH - GROUP_GAP + 2f * PAD;
            var _height = PAD + _aboveExtent + _belowExtent + PAD;
            // The line sits below the tallest above stack, so above cards never go past the top
            // padding.
            var _lineY = PAD + _aboveExtent;

            var _geometry = new TimelineGeometry {
                size = new Vector2(_width, _height),
                offset = new Vector2(
                    Mathf.Max(0f, (_viewport.x - _width) / 2f),
                    Mathf.Max(0f, (_viewport.y - _height) / 2f)),
                root = new Rect(0f, _lineY - _rootSize.y / 2f, _rootSize.x, _rootSize.y),
                lineY = _lineY,
                lineStartX = _rootSize.x,
                emptyAt = new Vector2(_rootSize.x + ROOT_GAP, _lineY)
            };

            var _below_markers = new bool[_groupCount];
            for (var _i = 0; _i < _places.Count; _i++) {
                var _place = _places[_i];
                var _x = GroupLeft(_rootSize.x, _place.group) + GUTTER;
                var _y = _place.side == TimelineSide.Above
                    ? _lineY - _rises[_i] - _heights[_i]
                    : _lineY + _rises[_i];

                _geometry.cards.Add(new Rect(_x, _y, CARD_WIDTH, _heights[_i]));
                // Despite its name, this array marks groups with any unlocked card, above or
                // below.
                if (_unlocked[_i]) _below_markers[_place.group] = true;
            }

            var _lastUnlocked = -1;
            for (var _i = 0; _i < _groupCount; _i++) {
                _geometry.markers.Add(new TimelineMarker(
                    new Vector2(GroupLeft(_rootSize.x, _i) + PAD, _lineY),
                    _groupLevels[_i],
                    _below_markers[_i]));
                if (_below_markers[_i]) _lastUnlocked = _i;
            }

            // With no groups the line collapses to a point at the root's right edge.
            _geometry.lineEndX = _groupCount == 0
                ? _geometry.lineStartX
                : _geometry.markers[_groupCount - 1].centre.x;
            // Up to the last unlocked marker: the stretch past it is not yet earned,
            // and should not be drawn filled.
            _geometry.unlockedEndX = _lastUnlocked < 0
                ? _geometry.lineStartX
                : _geometry.markers[_lastUnlocked].centre.x;

            return _geometry;
        }

        /// Anchors of the tether from a marker to one card: from the marker's edge on the
        /// card's side, through a point halfway toward the card's middle height, to the
        /// point level with the card's middle, and on to the card's left edge.
        public static (Vector2 from, Vector2 elbow, Vector2 top, Vector2 target) Branch(TimelineMarker _marker, Rect _card, TimelineSide _side) {
            var _direction = _side == TimelineSide.Above ? -1f : 1f;
            // Start on the marker's rim on the card's side, not its centre, so the tether does not
            // cross the marker.
            var _from = new Vector2(_marker.centre.x, _marker.centre.y + _direction * MARKER_RADIUS);
            var _target = new Vector2(_card.xMin, _card.center.y);

            return (_from,
                    new Vector2(_from.x, Mathf.Lerp(_from.y, _target.y, 0.5f)),
                    new Vector2(_from.x, _target.y),
                    _target);
        }

        /// Left edge of group N.
        public static float GroupLeft(float _rootWidth, int _group) {
            return _rootWidth + ROOT_GAP + _group * PITCH;
        }

        /// Chart order: ascending atLevel, every negative level last.
        private static int Order(int _atLevel) {
            // Every negative level gets the same key, putting them all after any real level.
            if (_atLevel >= 0) return _atLevel;
            return int.MaxValue;
        }
    }
}
