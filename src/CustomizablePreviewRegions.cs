using System;
using UnityEngine;

namespace chronicle
{
    // The four preview regions, in world space. An empty (zero-size) box marks a body
    // that has no bounds of that region, which the preview falls back from to Full.
    [Serializable]
    public class CustomizablePreviewRegions
    {
        public Bounds full;
        public Bounds head;
        public Bounds upperBody;
        public Bounds lowerBody;

        /// <summary>
        /// Framings other than Head, UpperBody and LowerBody read and write the full box, so an
        /// unknown framing still gets a usable region.
        /// </summary>
        public Bounds Get(PreviewFraming _framing)
        {
            switch (_framing)
            {
                case PreviewFraming.Head:
                    return head;
                case PreviewFraming.UpperBody:
                    return upperBody;
                case PreviewFraming.LowerBody:
                    return lowerBody;
                default:
                    return full;
            }
        }

        public void Set(PreviewFraming _framing, Bounds _box)
        {
            switch (_framing)
            {
                case PreviewFraming.Head:
                    head = _box;
                    break;
                case PreviewFraming.UpperBody:
                    upperBody = _box;
                    break;
                case PreviewFraming.LowerBody:
                    lowerBody = _box;
                    break;
                default:
                    full = _box;
                    break;
            }
        }

        // A body may legitimately have no bounds of a given region; an authored box is
        // always non-empty.
        public static bool IsSet(Bounds _box)
        {
            // A box with any non-zero axis counts as set; a flat box, e.g. size (2, 0, 1), still
            // counts, only all three axes at zero do not.
            return _box.size != Vector3.zero;
        }

        // Map a mesh-space box through a renderer-local-to-bone-space matrix and
        // re-bound it in bone space (it turns while the character poses).
        public static Bounds TransformBounds(Bounds _box, Matrix4x4 _matrix)
        {
            Vector3 center = _box.center;
            Vector3 extents = _box.extents;

            // Starting from the mapped centre with zero size means the result grows only to cover
            // the eight mapped corners, never to include the origin.
            Bounds transformed = new Bounds(_matrix.MultiplyPoint3x4(center), Vector3.zero);
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0..7 visits every corner
            // once; i = 5 gives (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + Vector3.Scale(extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f,
                    (i & 2) == 0 ? -1f : 1f,
                    (i & 4) == 0 ? -1f : 1f));
                transformed.Encapsulate(_matrix.MultiplyPoint3x4(corner));
            }

            return transformed;
        }
    }
}
