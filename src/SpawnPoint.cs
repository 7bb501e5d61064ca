/*
 * Scene marker for spawn locations tagged with team, role and section. Each instance is in a
 * static list from Awake until OnDestroy, and the static helpers filter that list by team or scan
 * it for a player spawn. In the editor each point draws a blue capsule, two units tall, with an
 * arrow along its forward axis.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class SpawnPoint : MonoBehaviour
    {
        [Header("Config")]
        public int team = 0;
        public string role = "";
        public string section = "";

        /// <summary>
        /// Holds only instances that have awakened and are not yet destroyed.
        /// </summary>
        public static List<SpawnPoint> AllSpawns = new List<SpawnPoint>();

        void OnDrawGizmos()
        {
            Gizmos.color = Color.blue;
            // The center is raised one unit so that a capsule of height 2 rests its bottom at the
            // transform's position.
            DrawWireCapsuleWithForward(transform.position + new Vector3(0, 1f, 0), transform.rotation, 2, 0.5f, 0.75f, 0.2f, 25);
        }

        protected void Awake()
        {
            AllSpawns.Add(this);
        }

        protected void OnDestroy()
        {
            AllSpawns.Remove(this);
        }

        public static List<SpawnPoint> GetSpawnsForTeam(int _team)
        {
            // Returns a new list on every call, which is empty when no spawn matches.
            return AllSpawns.FindAll(spawn => spawn.team == _team);
        }

        public static SpawnPoint PickPlayerSpawn(IEnumerable<SpawnPoint> _spawns)
        {
            // The first spawn whose role is "Player", ignoring case, wins. Otherwise the first
            // non-null spawn is returned, and null for null, empty or all-null input.
            if (_spawns == null) return null;
            SpawnPoint fallback = null;
            foreach (SpawnPoint s in _spawns)
            {
                if (s == null) continue;
                if (string.Equals(s.role, "Player", System.StringComparison.OrdinalIgnoreCase))
                    return s;
                if (fallback == null) fallback = s;
            }
            return fallback;
        }

        public static void DrawWireCapsuleWithForward(
            Vector3 position,
            Quaternion rotation,
            float height,
            float radius,
            float forwardArrowLength = 0.75f,
            float arrowHeadLength = 0.2f,
            float arrowHeadAngleDeg = 25f)
        {
            // Height is clamped to at least the diameter, so cylinderHalf is never negative.
            // Example: height 2 and radius 0.5 give a cylinderHalf of 0.5.
            height = Mathf.Max(height, radius * 2);
            radius = Mathf.Max(0, radius);

            Vector3 up = rotation * Vector3.up;
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;

            float cylinderHalf = height * 0.5f - radius;
            Vector3 top = position + up * cylinderHalf;
            Vector3 bottom = position - up * cylinderHalf;

            // Wire caps
            Gizmos.DrawWireSphere(top, radius);
            Gizmos.DrawWireSphere(bottom, radius);

            // Connecting lines around cylinder
            Gizmos.DrawLine(top + right * radius, bottom + right * radius);
            Gizmos.DrawLine(top - right * radius, bottom - right * radius);
            Gizmos.DrawLine(top + forward * radius, bottom + forward * radius);
            Gizmos.DrawLine(top - forward * radius, bottom - forward * radius);

            // Forward direction arrow
            DrawArrow(position, forward, forwardArrowLength, arrowHeadLength, arrowHeadAngleDeg);
        }

        public static void DrawArrow(Vector3 origin, Vector3 direction, float length, float headLength, float headAngleDeg)
        {
            // A zero-length direction draws nothing, since it can't be normalized.
            if (direction.sqrMagnitude < 0.000001f) return;
            direction.Normalize();

            Vector3 end = origin + direction * length;
            Gizmos.DrawLine(origin, end);

            // build an orthonormal basis perpendicular to direction
            Vector3 ortho = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
            Vector3 axis = Vector3.Cross(direction, ortho).normalized;

            // compute head directions by rotating the forward by 180 +/- headAngle around axis
            Vector3 head1 = Quaternion.AngleAxis(180f - headAngleDeg, axis) * direction;
            Vector3 head2 = Quaternion.AngleAxis(180f + headAngleDeg, axis) * direction;

            // Draw two small lines from the end back along the head directions
            Gizmos.DrawLine(end, end + head1 * headLength);
            Gizmos.DrawLine(end, end + head2 * headLength);
        }
    }
}
