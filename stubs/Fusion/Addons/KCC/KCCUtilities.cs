// Stand-in for the Fusion KCC add-on's helpers: KCCSettings, KCCOverlapInfo, KCCPhysicsUtility and the vector extensions.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fusion.Addons.KCC
{
    /// <summary>The capsule of a KCC and the processors it always runs.</summary>
    [Serializable]
    public class KCCSettings
    {
        public float Radius = 0.35f;
        public float Height = 1.8f;
        /// <summary>Highest ledge the KCC steps up onto.</summary>
        public float StepHeight = 0.5f;
        /// <summary>How far below the feet a KCC that was grounded snaps back down onto the ground.</summary>
        public float SnapDistance = 0.25f;
        /// <summary>Layer of the KCCCollider child.</summary>
        public int ColliderLayer;
        /// <summary>KCCProcessor components or IKCCProcessorProvider objects run on every step.</summary>
        public List<UnityEngine.Object> Processors = new();
    }

    /// <summary>The colliders an overlap query found.</summary>
    public class KCCOverlapInfo
    {
        internal readonly List<Collider> colliders = new();

        public int ColliderHitCount => colliders.Count;
    }

    public static class KCCPhysicsUtility
    {
        /// <summary>The vector moved onto the ground plane, keeping its horizontal heading; false on ground too steep to walk along (a wall).</summary>
        public static bool ProjectOnGround(Vector3 _groundNormal, Vector3 _vector, out Vector3 _projectedVector)
        {
            if (_groundNormal.y <= 0.0001f) {
                _projectedVector = _vector;
                return false;
            }
            float y = -(_groundNormal.x * _vector.x + _groundNormal.z * _vector.z) / _groundNormal.y;
            _projectedVector = new Vector3(_vector.x, y, _vector.z);
            return true;
        }
    }

    public static class KCCVectorExtensions
    {
        public static Vector3 OnlyXZ(this Vector3 _vector) => new Vector3(_vector.x, 0f, _vector.z);
    }
}
