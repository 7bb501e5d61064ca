using Fusion;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The kinds of collider shape the hit scan can query.
    /// </summary>
    public enum ImpactShapeKind { Box, Sphere, Capsule }

    /// <summary>
    /// One collider's shape in world space: what an overlap query asks with.
    /// </summary>
    public struct ImpactShape
    {
        /// <summary>
        /// What the shape is.
        /// </summary>
        public ImpactShapeKind kind;

        /// <summary>
        /// World-space centre.
        /// </summary>
        public Vector3 center;

        /// <summary>
        /// World-space rotation - a box's axes turn with it.
        /// </summary>
        public Quaternion rotation;

        /// <summary>
        /// A box's half extents along the rotated axes.
        /// </summary>
        public Vector3 halfExtents;

        /// <summary>
        /// A sphere's or a capsule's world radius.
        /// </summary>
        public float radius;

        /// <summary>
        /// One end of a capsule's line, world space.
        /// </summary>
        public Vector3 point0;

        /// <summary>
        /// The other end of a capsule's line, world space.
        /// </summary>
        public Vector3 point1;

        /// <summary>
        /// The shape a collider is, world-scaled. False for a collider kind the hit scan does not
        /// query, such as a mesh collider.
        /// </summary>
        public static bool TryFromCollider( Collider _collider, out ImpactShape _shape )
        {
            _shape = new ImpactShape();

            if ( _collider == null )
            {
                return false;
            }

            Transform transform = _collider.transform;
            // Negative (mirrored) scales would otherwise give negative extents and radii.
            Vector3 scale = Abs( transform.lossyScale );

            switch ( _collider )
            {
                case BoxCollider box:

                    _shape.kind = ImpactShapeKind.Box;
                    _shape.center = transform.TransformPoint( box.center );
                    _shape.rotation = transform.rotation;
                    // Box extents scale per axis, unlike spheres and capsules.
                    _shape.halfExtents = Vector3.Scale( box.size, scale ) * 0.5f;
                    return true;

                case SphereCollider sphere:

                    _shape.kind = ImpactShapeKind.Sphere;
                    _shape.center = transform.TransformPoint( sphere.center );
                    _shape.rotation = transform.rotation;
                    // A sphere stays a sphere, so the largest axis scale is used and the query
                    // covers the whole ellipsoid a non-uniform scale makes.
                    _shape.radius = sphere.radius * Mathf.Max( scale.x, Mathf.Max( scale.y, scale.z ) );
                    return true;

                case CapsuleCollider capsule:
                {
                    // direction is 0 = X, 1 = Y, 2 = Z, the same index the Vector3 indexer uses
                    // below.
                    Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    float along = scale[ capsule.direction ];
                    // The radius scales by the larger of the two other axes. Example: direction 1
                    // uses x and z.
                    float across = Mathf.Max( scale[ ( capsule.direction + 1 ) % 3 ], scale[ ( capsule.direction + 2 ) % 3 ] );

                    _shape.kind = ImpactShapeKind.Capsule;
                    _shape.center = transform.TransformPoint( capsule.center );
                    _shape.rotation = transform.rotation;
                    _shape.radius = capsule.radius * across;

                    // The end points are sphere centres, so the radius comes off each end; clamped
                    // at 0 when the capsule is shorter than its width. Example: height 2 and
                    // radius 0.5 at scale 1 give half 0.5.
                    float half = Mathf.Max( 0.0f, capsule.height * along * 0.5f - _shape.radius );
                    Vector3 line = transform.rotation * axis;
                    _shape.point0 = _shape.center + line * half;
                    _shape.point1 = _shape.center - line * half;
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// The colliders inside the shape right now, filling the buffer. Trigger colliders are
        /// included.
        /// </summary>
        public int Overlap( Collider[] _buffer, int _layerMask )
        {
            switch ( kind )
            {
                // Triggers are collided with, so units whose only collider is a trigger are still
                // found.
                case ImpactShapeKind.Box:     return Physics.OverlapBoxNonAlloc( center, halfExtents, _buffer, rotation, _layerMask, QueryTriggerInteraction.Collide );
                case ImpactShapeKind.Sphere:  return Physics.OverlapSphereNonAlloc( center, radius, _buffer, _layerMask, QueryTriggerInteraction.Collide );
                default:                      return Physics.OverlapCapsuleNonAlloc( point0, point1, radius, _buffer, _layerMask, QueryTriggerInteraction.Collide );
            }
        }

        private static Vector3 Abs( Vector3 _v )
        {
            return new Vector3( Mathf.Abs( _v.x ), Mathf.Abs( _v.y ), Mathf.Abs( _v.z ) );
        }
    }
}
