// Stand-in for Unity's navigation (UnityEngine.AI): headless there is no baked navmesh. The walkable surface is
// the tops of the static solid colliders of the loaded scenes (GameObject.isStatic, as Unity bakes them); with no
// static collider at all the world is one open floor. Paths are straight lines from start to end.
// (areaMask keeps Unity's parameter name: the game passes it by name.)
using System.Collections.Generic;

namespace UnityEngine.AI {
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath {
        internal Vector3[] cornersField = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])cornersField.Clone();
        public int GetCornersNonAlloc(Vector3[] _results) {
            int n = Mathf.Min(_results.Length, cornersField.Length);
            for (int i = 0; i < n; i++) _results[i] = cornersField[i];
            return n;
        }
        public void ClearCorners() {
            cornersField = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh {
        public const int AllAreas = -1;
        /// <summary>Steps along a line at which the ground under it is checked.</summary>
        const float Step = 0.25f;
        /// <summary>How far above and below a point the ground is looked for while walking a line.</summary>
        const float Reach = 1f;

        static List<Collider> Floor() {
            var floor = new List<Collider>();
            foreach (Collider c in Physics.Candidates(null, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (c.gameObject.isStatic) floor.Add(c);
            return floor;
        }

        /// <summary>The highest floor point under _position between _above and _below of it.</summary>
        static bool Ground(List<Collider> _floor, Vector3 _position, float _above, float _below, out Vector3 _point, out Vector3 _normal) {
            _point = _position; _normal = Vector3.up;
            bool found = false;
            float best = float.PositiveInfinity;
            Vector3 from = _position + Vector3.up * _above;
            foreach (Collider c in _floor) {
                if (!c.TryShape(out Shape s)) continue;
                if (!Physics.RayAgainst(c, s, from, Vector3.down, _above + _below, 0f, out RaycastHit h) || h.distance >= best) continue;
                best = h.distance; _point = h.point; _normal = h.normal; found = true;
            }
            return found;
        }

        /// <summary>The nearest walkable point within _maxDistance of _sourcePosition.</summary>
        public static bool SamplePosition(Vector3 _sourcePosition, out NavMeshHit _hit, float _maxDistance, int areaMask) {
            _hit = default;
            List<Collider> floor = Floor();
            if (floor.Count == 0) {
                _hit = new NavMeshHit { position = _sourcePosition, normal = Vector3.up, distance = 0f, hit = true };
                return true;
            }
            if (!Ground(floor, _sourcePosition, _maxDistance, _maxDistance, out Vector3 p, out Vector3 n)) return false;
            float d = Vector3.Distance(p, _sourcePosition);
            if (d > _maxDistance) return false;
            _hit = new NavMeshHit { position = p, normal = n, distance = d, hit = true };
            return true;
        }

        /// <summary>A straight path from start to end; complete when the end is on the surface.</summary>
        public static bool CalculatePath(Vector3 _sourcePosition, Vector3 _targetPosition, int areaMask, NavMeshPath _path) {
            _path.ClearCorners();
            List<Collider> floor = Floor();
            if (floor.Count > 0 && !Ground(floor, _sourcePosition, Reach, Reach, out _, out _)) return false;
            _path.cornersField = new[] { _sourcePosition, _targetPosition };
            _path.status = floor.Count == 0 || Ground(floor, _targetPosition, Reach, Reach, out _, out _) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        /// <summary>Walks the line from _sourcePosition to _targetPosition on the surface: true, with the last walkable point,
        /// where the ground under it gives out or steps by more than a reach.</summary>
        public static bool Raycast(Vector3 _sourcePosition, Vector3 _targetPosition, out NavMeshHit _hit, int areaMask) {
            _hit = new NavMeshHit { position = _targetPosition, normal = Vector3.up, distance = Vector3.Distance(_sourcePosition, _targetPosition) };
            List<Collider> floor = Floor();
            if (floor.Count == 0) return false;
            Vector3 flat = _targetPosition - _sourcePosition;
            float length = flat.magnitude;
            Vector3 last = _sourcePosition;
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / Step));
            for (int i = 1; i <= steps; i++) {
                Vector3 at = Vector3.Lerp(_sourcePosition, _targetPosition, (float)i / steps);
                at.y = last.y + (_targetPosition.y - _sourcePosition.y) / steps;
                if (!Ground(floor, at, Reach, Reach, out Vector3 g, out _)) {
                    _hit = new NavMeshHit { position = last, normal = -flat.normalized, distance = Vector3.Distance(_sourcePosition, last), hit = true };
                    return true;
                }
                last = g;
            }
            return false;
        }
    }
}
