// Stand-in for Unity's colliders (Collider, SphereCollider, BoxCollider, CapsuleCollider, MeshCollider,
// CharacterController) and PhysicsMaterial: each gives its simple world shape to the physics queries.
using System.Collections.Generic;

namespace UnityEngine {
    public class PhysicsMaterial : Object {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string _name) { name = _name; }
        public float bounciness { get; set; }
    }

    public class Collider : Component {
        /// <summary>Every collider made; the physics queries read the live ones from here.</summary>
        internal static readonly List<Collider> all = new();

        bool enabledField = true;

        public Collider() {
            all.Add(this);
            PhysicsWorld.Hook();
        }

        public bool enabled {
            get => enabledField;
            set => enabledField = value;
        }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody {
            get {
                for (Transform t = transform; t != null; t = t.parent) {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>World axis-aligned box around the collider (empty when it is disabled or inactive, as in Unity).</summary>
        public Bounds bounds => Live && TryShape(out Shape s) ? s.bounds : new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 _position) => TryShape(out Shape s) ? s.ClosestPoint(_position) : _position;

        public Vector3 ClosestPointOnBounds(Vector3 _position) {
            Bounds b = bounds;
            return Vector3.Min(Vector3.Max(_position, b.min), b.max);
        }

        public bool Raycast(Ray _ray, out RaycastHit _hitInfo, float _maxDistance) {
            _hitInfo = default;
            if (!Live || !TryShape(out Shape s)) return false;
            return Physics.RayAgainst(this, s, _ray.origin, _ray.direction, _maxDistance, 0f, out _hitInfo);
        }

        /// <summary>Enabled and on an active object in a loaded scene: what the queries see.</summary>
        internal bool Live => !destroyed && enabledField && gameObject != null && gameObject.activeInHierarchy && gameObject.scene.isLoaded;

        internal bool TryShape(out Shape _shape) => TryShape(transform.TransformPoint(Vector3.zero), transform.rotation, out _shape);

        /// <summary>The world shape with this collider's transform placed at _position / _rotation (its own scale kept).</summary>
        internal virtual bool TryShape(Vector3 _position, Quaternion _rotation, out Shape _shape) {
            _shape = default;
            return false;
        }

        internal Vector3 Scale => Shape.Abs(transform.lossyScale);

        internal static Shape CapsuleShape(Vector3 _position, Quaternion _rotation, Vector3 _scale, Vector3 _center, float _radius, float _height, int _direction) {
            Vector3 c = _position + _rotation * Vector3.Scale(_scale, _center);
            int j = (_direction + 1) % 3, k = (_direction + 2) % 3;
            float r = _radius * Mathf.Max(_scale[j], _scale[k]);
            float half = Mathf.Max(_height * _scale[_direction] * 0.5f - r, 0f);
            Vector3 axis = Vector3.zero;
            axis[_direction] = 1f;
            axis = _rotation * axis;
            return Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    public class SphereCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool TryShape(Vector3 _position, Quaternion _rotation, out Shape _shape) {
            Vector3 s = Scale;
            _shape = Shape.Sphere(_position + _rotation * Vector3.Scale(transform.lossyScale, center), radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
            return true;
        }
    }

    public class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryShape(Vector3 _position, Quaternion _rotation, out Shape _shape) {
            _shape = Shape.Box(_position + _rotation * Vector3.Scale(transform.lossyScale, center), _rotation, Vector3.Scale(Scale, size) * 0.5f);
            return true;
        }
    }

    public class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryShape(Vector3 _position, Quaternion _rotation, out Shape _shape) {
            _shape = CapsuleShape(_position, _rotation, transform.lossyScale, center, radius, height, direction);
            return true;
        }
    }

    /// <summary>Answers as the oriented box of its mesh's bounds (no mesh, no shape).</summary>
    public class MeshCollider : Collider {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool TryShape(Vector3 _position, Quaternion _rotation, out Shape _shape) {
            _shape = default;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            _shape = Shape.Box(_position + _rotation * Vector3.Scale(transform.lossyScale, b.center), _rotation, Vector3.Scale(Scale, b.extents));
            return true;
        }
    }

    /// <summary>Unity's character capsule: upright along Y, answering the queries as a capsule.</summary>
    public class CharacterController : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override bool TryShape(Vector3 _position, Quaternion _rotation, out Shape _shape) {
            // The controller's capsule stays upright whatever the transform's rotation.
            _shape = CapsuleShape(_position, Quaternion.identity, transform.lossyScale, center, radius, height, 1);
            return true;
        }
    }
}
