using UnityEngine;

namespace chronicle.UI
{
    /// <summary>
    /// Visual-tree-free tooltip placement math.
    /// Both functions take panel-bottom-left-space inputs and return the tooltip's LEFT/BOTTOM style
    /// coordinates, clamped inside the panel so long texts stay readable.
    /// </summary>
    public static class TooltipPlacement
    {
        /// <summary>Next to the pointer with a small offset, flipping away from the panel's right and top edges.</summary>
        public static Vector2 AtPointer(Vector2 _pointerFromBottom, Vector2 _offset, Vector2 _size, Vector2 _panel)
        {
            // Right of the pointer by default; e.g. pointer x 500, offset 4, width 200 in an 800
            // panel gives x 504.
            var x = _pointerFromBottom.x + _offset.x;
            if (x + _size.x > _panel.x)
            {
                // Flipped fully left: with pointer x 700, 700+4+200 > 800, so x = 700-4-200 = 496.
                x = _pointerFromBottom.x - _offset.x - _size.x;
            }

            var y = _pointerFromBottom.y + _offset.y;
            if (y + _size.y > _panel.y)
            {
                y = _pointerFromBottom.y - _offset.y - _size.y;
            }

            // The clamp still applies after a flip, since the flipped side can also run past 0.
            return Clamp(new Vector2(x, y), _size, _panel);
        }

        /// <summary>Next to a BOUND rect: right of the anchor with a gap, flipping to the LEFT past the
        /// panel's right edge, and pinned to the anchor's TOP so a long detail hangs down.</summary>
        public static Vector2 Beside(Rect _anchor, float _gap, Vector2 _size, Vector2 _panel)
        {
            // X: right of the anchor with a gap; flip LEFT past the panel's right edge.
            var x = _anchor.xMax + _gap;
            // Beyond the right edge the tooltip goes to the left of the anchor with the same gap.
            if (x + _size.x > _panel.x)
            {
                x = _anchor.xMin - _gap - _size.x;
            }

            // Y: the tooltip's top edge aligns with the anchor's top (bottom = panelH - anchorTop - height);
            // Clamp only pulls it INSIDE when it would run off an edge.
            var y = _panel.y - _anchor.yMin - _size.y;
            return Clamp(new Vector2(x, y), _size, _panel);
        }

        private static Vector2 Clamp(Vector2 _pos, Vector2 _size, Vector2 _panel)
        {
            return new Vector2(
                Mathf.Clamp(_pos.x, 0f, Mathf.Max(0f, _panel.x - _size.x)),
                Mathf.Clamp(_pos.y, 0f, Mathf.Max(0f, _panel.y - _size.y)));
        }
    }
}
