using UnityEngine;

namespace chronicle
{
    public static class PreviewFit
    {
        /// <summary>
        /// Fits an orthographic view to a region box, given a viewport aspect (width/height) and a pad
        /// fraction. Returns (centre, size): centre is the height the view is centred on, size is the
        /// camera's orthographic size. The width taken is the box's floor footprint around the Y axis,
        /// so the box fits at any turn. A non-positive aspect counts as 1, a negative pad as 0.
        /// </summary>
        public static (float centre, float size) Fit(Bounds _box, float _aspect, float _padding)
        {
            // The footprint is a radius from the turntable's Y axis, not from the box centre, so
            // an off-centre box widens it.
            float footprint = 0f;

            foreach (float x in new[] { _box.min.x, _box.max.x })
            {
                foreach (float z in new[] { _box.min.z, _box.max.z })
                {
                    footprint = Mathf.Max(footprint, Mathf.Sqrt(x * x + z * z));
                }
            }

            float aspect = _aspect > 0f ? _aspect : 1f;
            float pad = 1f + Mathf.Max(0f, _padding);
            // Example: a box from y 0 to 2 with x and z at ±0.5, aspect 1 and pad 0.08 gives a
            // footprint of 0.707, so the height extent of 1 wins and size is 1.08.
            float size = Mathf.Max(_box.extents.y, footprint / aspect) * pad;

            // The view is centred on the box's own vertical middle. In the example above,
            // the centre is 1.
            return (_box.center.y, size);
        }
    }
}
