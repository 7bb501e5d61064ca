using UnityEngine;
using UnityEngine.AI;

namespace chronicle
{
    /// <summary>
    /// the locomotion layer beneath mind and body
    /// turns a destination into a path of navmesh corners and steers along it, flagging where a jump is needed
    /// </summary>
    public class EnemyNavigator
    {
        public const float REPATH_SECONDS = 0.3f;
        /// <summary>
        /// compared squared in SetDestination, so a goal has to move more than 1 m to count.
        /// </summary>
        public const float REPATH_MOVE = 1f;
        // generous on purpose: at dash speed a tight threshold gets stepped over and never reported
        public const float CORNER_REACHED = 0.4f;
        public const float JUMP_RANGE = 1f;
        public const float NEARBY_MIN = 3f;
        public const float NEARBY_MAX = 5f;

        private const float SAMPLE_RANGE = 2.5f;
        private const float NEARBY_SAMPLE = 1.5f;
        private const int NEARBY_TRIES = 4;
        private const int MAX_CORNERS = 64;
        // mind space salts, named once so no two callers can share a roll by accident
        private const uint SALT_NEARBY_ANGLE = 0x4E420001;
        private const uint SALT_NEARBY_DISTANCE = 0x4E420002;

        private readonly NavMeshPath path = new NavMeshPath();
        private readonly NavMeshPath probe = new NavMeshPath();
        /// <summary>
        /// GetCornersNonAlloc writes at most MAX_CORNERS corners into this fixed buffer.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[MAX_CORNERS];
        /// <summary>
        /// parallel to corners, where index i describes the edge from corner i to corner i + 1.
        /// </summary>
        private readonly bool[] linkAfter = new bool[MAX_CORNERS];
        private readonly Transform body;

        private int cornerCount;
        private int cornerIndex;
        private Vector3 destination;
        private bool hasDestination;
        private bool forceRepath;
        private bool warned;
        /// <summary>
        /// negative infinity makes the timer due on the first call.
        /// </summary>
        private float lastPathTime = float.NegativeInfinity;

        public bool HasPath { get; private set; }
        // set on every steer call, so it is only meaningful the same tick the heading is applied
        public bool WantsJump { get; private set; }
        public Vector3 Destination => destination;

        public EnemyNavigator(Transform _body) { body = _body; }

        /// <summary>
        /// re plans only when the goal moved past REPATH_MOVE, the REPATH_SECONDS timer lapsed or a repath was forced,
        /// so a fresh destination every tick does not rerun the path query every tick
        /// </summary>
        public void SetDestination(Vector3 _to, float _now)
        {
            // the very first destination always plans; after that either goal movement or the timer replans
            bool moved = !hasDestination || (_to - destination).sqrMagnitude > REPATH_MOVE * REPATH_MOVE;
            bool due = _now - lastPathTime >= REPATH_SECONDS;
            if (!moved && !due && !forceRepath)
            {
                return;
            }

            destination = _to;
            hasDestination = true;
            lastPathTime = _now;
            forceRepath = false;
            Calculate();
        }

        /// <summary>
        /// slides the repath timer by a paused window so a just-replanned path keeps its full REPATH_SECONDS window
        /// </summary>
        public void ShiftSeconds(float _seconds)
        {
            // the never-planned sentinel is left as is, so the first plan is still due
            // immediately.
            if (!float.IsNegativeInfinity(lastPathTime)) { lastPathTime += _seconds; }
        }

        /// <summary>plans the next SetDestination the moment it is called instead of waiting out REPATH_SECONDS</summary>
        public void ForceRepath() { forceRepath = true; }

        /// <summary>
        /// drops any plan so the body cannot keep steering toward the last destination
        /// </summary>
        public void Clear()
        {
            HasPath = false;
            WantsJump = false;
            hasDestination = false;
            cornerCount = 0;
            cornerIndex = 0;
        }

        /// <summary>
        /// the unit heading toward the current corner, advancing the corner index whenever the body comes within
        /// reach -- called every tick, so it never allocates and the path queries stay in SetDestination
        /// </summary>
        public Vector3 Steer(Vector3 _position)
        {
            WantsJump = false;
            if (!HasPath || cornerCount == 0)
            {
                return Vector3.zero;
            }

            // this never advances past the last corner, so the final corner stays the target once
            // reached.
            while (cornerIndex < cornerCount - 1 && Flat(_position, corners[cornerIndex]) < CORNER_REACHED) { cornerIndex++; }

            // a jump is wanted near the start of a linked edge, on the previous corner or the current one
            for (int i = Mathf.Max(0, cornerIndex - 1); i <= cornerIndex && i < cornerCount - 1; i++)
            {
                if (linkAfter[i] && Flat(_position, corners[i]) < JUMP_RANGE) { WantsJump = true; }
            }

            Vector3 to = corners[cornerIndex] - _position;
            to.y = 0f; // the heading is flat
            // the 0.4 arrival radius equals CORNER_REACHED.
            if (cornerIndex == cornerCount - 1 && to.sqrMagnitude < 0.4f * 0.4f)
            {
                return Vector3.zero; // arrived
            }
            // never normalize a zero heading
            return to.sqrMagnitude > 1e-6f ? to.normalized : Vector3.zero;
        }

        /// <summary>
        /// a random navigable point 3 to 5 m around _from, rejecting any the navmesh cannot fully route to
        /// every roll is AiRandom keyed by _seed and _tick, so the pick is replay safe; write the chosen point through _point
        /// </summary>
        public bool TryPickNearbyPoint(Vector3 _from, uint _seed, int _tick, out Vector3 _point)
        {
            _point = _from;
            if (!NavMesh.SamplePosition(_from, out NavMeshHit start, SAMPLE_RANGE, areaMask: -1))
            {
                // warned is shared by every message, so only the first problem of any kind is
                // logged per navigator.
                if (!warned) { WarnOnce($"no navmesh near {_from}"); }
                return false;
            }

            for (int i = 0; i < NEARBY_TRIES; i++)
            {
                // salts are offset by the try index, so each try rolls a fresh angle and distance
                // while the same seed and tick repeat the same rolls.
                float angle = AiRandom.Value01(_seed, _tick, SALT_NEARBY_ANGLE + (uint)i) * Mathf.PI * 2f;
                float distance = Mathf.Lerp(NEARBY_MIN, NEARBY_MAX, AiRandom.Value01(_seed, _tick, SALT_NEARBY_DISTANCE + (uint)i));
                Vector3 candidate = _from + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, NEARBY_SAMPLE, areaMask: -1)) { continue; }
                // probe is a separate path object, so picking a point leaves the current plan
                // intact.
                if (!NavMesh.CalculatePath(start.position, hit.position, areaMask: -1, probe)) { continue; }
                if (probe.status != NavMeshPathStatus.PathComplete) { continue; }
                _point = hit.position;
                return true;
            }
            return false;
        }

        private void Calculate()
        {
            // state is reset first, so every early return below leaves the navigator without a
            // path.
            HasPath = false;
            cornerCount = 0;
            cornerIndex = 0;
            if (body == null) { return; }

            if (!NavMesh.SamplePosition(body.position, out NavMeshHit start, SAMPLE_RANGE, areaMask: -1))
            {
                if (!warned) { WarnOnce($"no navmesh under the bot at {body.position}"); }
                return;
            }

            // a destination off the navmesh would come back as a partial path toward its closest point, which
            // steers into a wall forever rather than holding still
            if (!NavMesh.SamplePosition(destination, out NavMeshHit goal, SAMPLE_RANGE, areaMask: -1))
            {
                if (!warned) { WarnOnce($"destination {destination} is off the navmesh"); }
                return;
            }

            // partial paths are kept here, and only an invalid status is rejected.
            if (!NavMesh.CalculatePath(start.position, goal.position, areaMask: -1, path) || path.status == NavMeshPathStatus.PathInvalid)
            {
                if (!warned) { WarnOnce($"no path to {destination}"); }
                return;
            }

            cornerCount = path.GetCornersNonAlloc(corners);
            if (cornerCount == 0) { return; } // no corners, nothing to steer for

            // linkAfter[i] marks the edge from corner i to corner i + 1 as broken on the navmesh, and is what lets
            // Steer start the jump before the body leaves the ledge
            for (int i = 0; i < cornerCount - 1; i++)
            {
                // NavMesh.Raycast returns true when the line hits a navmesh boundary before
                // reaching the next corner.
                linkAfter[i] = NavMesh.Raycast(corners[i], corners[i + 1], out _, areaMask: -1);
            }
            // the last corner has no outgoing edge.
            linkAfter[cornerCount - 1] = false;

            // corner 0 is the start point under the body, so steering begins toward corner 1.
            cornerIndex = cornerCount > 1 ? 1 : 0;
            HasPath = true;
        }

        private void WarnOnce(string _what)
        {
            if (warned) { return; }
            warned = true;
            // once is enough -- the bot keeps holding and retries as the goal moves
            Debug.LogWarning($"EnemyNavigator ({(body != null ? body.name : "?")}): {_what}; the bot holds position");
        }

        private static float Flat(Vector3 _a, Vector3 _b)
        {
            float dx = _a.x - _b.x;
            float dz = _a.z - _b.z;
            // height is ignored, so a corner directly above or below the body counts as reached.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
