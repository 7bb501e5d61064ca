// Stand-in for Unity's Physics queries (ray, sphere and capsule casts, overlaps, penetration) and their
// value types (Ray, RaycastHit, LayerMask, QueryTriggerInteraction): answered over the enabled colliders
// of active GameObjects in the loaded scenes, taken as spheres, capsules and oriented boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }

    public struct Ray {
        Vector3 directionField;
        public Ray(Vector3 _origin, Vector3 _direction) { origin = _origin; directionField = _direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => directionField; set => directionField = value.normalized; }
        public override string ToString() => $"Origin: {origin}, Dir: {directionField}";
    }

    public struct RaycastHit {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct LayerMask {
        /// <summary>The project's layers: Unity's built-in ones and the ones the game names.</summary>
        static readonly string[] names = {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Skill", "WorldUI", "ModelViewer"
        };

        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask _mask) => _mask.mask;
        public static implicit operator LayerMask(int _value) => new LayerMask { mask = _value };

        /// <summary>
        /// The indices come from this stub's fixed names table, unlike Unity, which reads the layer
        /// names set in the project. Any name missing from the table gives -1, and GetMask then
        /// leaves it out of the mask.
        /// </summary>
        public static int NameToLayer(string _name) {
            if (string.IsNullOrEmpty(_name)) return -1;
            return Array.IndexOf(names, _name);
        }
        public static int GetMask(params string[] _layerNames) {
            int m = 0;
            foreach (string n in _layerNames) {
                int layer = NameToLayer(n);
                if (layer >= 0) m |= 1 << layer;
            }
            return m;
        }
    }

    public static class Physics {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        /// <summary>Advances the stand-in's bodies by _step seconds and sends the trigger and collision messages.</summary>
        public static void Simulate(float _step) => PhysicsWorld.Step(_step);

        // ---- the colliders a query sees ----
        static bool Accepts(Collider _c, int _mask, QueryTriggerInteraction _triggers) {
            if (!_c.Live || (_mask & (1 << _c.gameObject.layer)) == 0) return false;
            if (_c.isTrigger) return _triggers == QueryTriggerInteraction.Collide || _triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return true;
        }

        internal static List<Collider> Candidates(Collider _except, int _mask, QueryTriggerInteraction _triggers) {
            var list = new List<Collider>();
            Collider.all.RemoveAll(_c => _c.destroyed);
            foreach (Collider c in Collider.all)
                if (c != _except && Accepts(c, _mask, _triggers)) list.Add(c);
            return list;
        }

        // ---- rays and sphere casts ----
        internal static bool RayAgainst(Collider _c, in Shape _s, Vector3 _origin, Vector3 _dir, float _max, float _radius, out RaycastHit _hit) {
            _hit = default;
            if (!Geometry.Ray(_s, _origin, _dir, _max, _radius, out float t, out Vector3 n, out bool inside)) return false;
            _hit = new RaycastHit { collider = _c, distance = t, normal = n, point = _origin + _dir * t - n * _radius };
            return true;
        }

        /// <summary>Every hit of a ray (radius 0) or a sphere along the way; starting overlaps come back at distance 0 when _withOverlaps.</summary>
        static List<RaycastHit> Cast(Vector3 _origin, float _radius, Vector3 _direction, float _max, int _mask, QueryTriggerInteraction _triggers, bool _withOverlaps) {
            var hits = new List<RaycastHit>();
            if (_direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = _direction.normalized;
            if (float.IsInfinity(_max) || _max > 1e7f) _max = 1e7f;
            foreach (Collider c in Candidates(null, _mask, _triggers)) {
                // Each collider is tested as the simple shape its TryShape gives. So in this stub
                // a MeshCollider is hit on the oriented box of its mesh bounds, unlike Unity,
                // where a ray or sphere meets the mesh itself.
                if (!c.TryShape(out Shape s)) continue;
                if (Geometry.Ray(s, _origin, dir, _max, _radius, out float t, out Vector3 n, out bool inside))
                    hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = _origin + dir * t - n * _radius });
                else if (inside && _withOverlaps && _radius > 0f)
                    hits.Add(new RaycastHit { collider = c, distance = 0f, normal = -dir, point = Vector3.zero });
            }
            return hits;
        }

        static bool Nearest(List<RaycastHit> _hits, out RaycastHit _hit) {
            _hit = default;
            if (_hits.Count == 0) return false;
            _hit = _hits[0];
            foreach (RaycastHit h in _hits) if (h.distance < _hit.distance) _hit = h;
            return true;
        }

        static int Fill<T>(List<T> _found, T[] _results) {
            int n = Math.Min(_found.Count, _results.Length);
            for (int i = 0; i < n; i++) _results[i] = _found[i];
            return n;
        }

        public static bool Raycast(Vector3 _origin, Vector3 _direction, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(_origin, _direction, out _, _maxDistance, _layerMask, _queryTriggerInteraction);
        public static bool Raycast(Vector3 _origin, Vector3 _direction, out RaycastHit _hitInfo, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(_origin, 0f, _direction, _maxDistance, _layerMask, _queryTriggerInteraction, false), out _hitInfo);
        public static bool Raycast(Ray _ray, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(_ray.origin, _ray.direction, out _, _maxDistance, _layerMask, _queryTriggerInteraction);
        public static bool Raycast(Ray _ray, out RaycastHit _hitInfo, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(_ray.origin, _ray.direction, out _hitInfo, _maxDistance, _layerMask, _queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 _origin, Vector3 _direction, RaycastHit[] _results, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(_origin, 0f, _direction, _maxDistance, _layerMask, _queryTriggerInteraction, false), _results);
        public static int RaycastNonAlloc(Ray _ray, RaycastHit[] _results, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(_ray.origin, _ray.direction, _results, _maxDistance, _layerMask, _queryTriggerInteraction);

        /// <summary>As Unity: a sphere that starts overlapping a collider does not report it.</summary>
        public static bool SphereCast(Vector3 _origin, float _radius, Vector3 _direction, out RaycastHit _hitInfo, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(_origin, _radius, _direction, _maxDistance, _layerMask, _queryTriggerInteraction, false), out _hitInfo);
        public static bool SphereCast(Ray _ray, float _radius, out RaycastHit _hitInfo, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(_ray.origin, _radius, _ray.direction, out _hitInfo, _maxDistance, _layerMask, _queryTriggerInteraction);
        /// <summary>Colliders the sphere starts in come back at distance 0 with point zero, as Unity reports them.</summary>
        public static int SphereCastNonAlloc(Vector3 _origin, float _radius, Vector3 _direction, RaycastHit[] _results, float _maxDistance = float.PositiveInfinity, int _layerMask = DefaultRaycastLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(_origin, _radius, _direction, _maxDistance, _layerMask, _queryTriggerInteraction, true), _results);

        // ---- overlaps ----
        static List<Collider> Overlap(in Shape _query, int _mask, QueryTriggerInteraction _triggers) {
            var found = new List<Collider>();
            Bounds qb = _query.bounds;
            foreach (Collider c in Candidates(null, _mask, _triggers)) {
                if (!c.TryShape(out Shape s)) continue;
                Bounds b = s.bounds;
                if (b.min.x > qb.max.x || b.max.x < qb.min.x || b.min.y > qb.max.y || b.max.y < qb.min.y || b.min.z > qb.max.z || b.max.z < qb.min.z) continue;
                // As with the casts, a MeshCollider counts here by the box around its mesh bounds,
                // unlike Unity, which tests the mesh itself. So a query can report a hollow or
                // concave mesh that it only touches inside those bounds.
                if (Geometry.Overlaps(_query, s)) found.Add(c);
            }
            return found;
        }

        public static int OverlapSphereNonAlloc(Vector3 _position, float _radius, Collider[] _results, int _layerMask = AllLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(Shape.Sphere(_position, _radius), _layerMask, _queryTriggerInteraction), _results);
        public static int OverlapCapsuleNonAlloc(Vector3 _point0, Vector3 _point1, float _radius, Collider[] _results, int _layerMask = AllLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(Shape.Capsule(_point0, _point1, _radius), _layerMask, _queryTriggerInteraction), _results);
        public static int OverlapBoxNonAlloc(Vector3 _center, Vector3 _halfExtents, Collider[] _results, Quaternion _orientation = default, int _layerMask = AllLayers, QueryTriggerInteraction _queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(Shape.Box(_center, Orientation(_orientation), _halfExtents), _layerMask, _queryTriggerInteraction), _results);

        // A default (all-zero) quaternion stands for no rotation, as Unity's optional orientation does.
        static Quaternion Orientation(Quaternion _q) => _q.x == 0f && _q.y == 0f && _q.z == 0f && _q.w == 0f ? Quaternion.identity : _q;

        /// <summary>
        /// In this stub a MeshCollider answers with a point on its bounds box whether or not it is
        /// convex, unlike Unity, which supports this query only for convex mesh colliders.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 _point, Collider _collider, Vector3 _position, Quaternion _rotation) =>
            _collider != null && _collider.TryShape(_position, Orientation(_rotation), out Shape s) ? s.ClosestPoint(_point) : _point;
    }
}
