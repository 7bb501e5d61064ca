using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    // Scans for what the Telekinesis cursor points at, what it can gather around the
    // caster, and which unit is under the crosshair.
    public static class TelekinesisTargeting
    {
        /// <summary>
        /// Shared scratch buffers: a cast reports at most 64 hits here and 128 in the sweep, and
        /// every query reuses them, so these methods are not reentrant and are meant for one
        /// thread.
        /// </summary>
        private static readonly RaycastHit[] rayHits = new RaycastHit[64];
        private static readonly RaycastHit[] sweepHits = new RaycastHit[128];
        /// <summary>
        /// Kept index-aligned with found and candidates: entry i of each list describes the same
        /// interactable.
        /// </summary>
        private static readonly List<Vector3> sightPoints = new List<Vector3>();
        private static readonly List<float> sightBeyond = new List<float>();
        /// <summary>
        /// Cached once so passing the sight test to PickNearRay allocates no delegate per call.
        /// </summary>
        private static readonly Predicate<int> visibleFromEyes = IsVisibleFromEyes;
        /// <summary>
        /// Set only for the duration of the PickNearRay call in Pick, so the predicate can reach
        /// the caster and eye position without a closure.
        /// </summary>
        private static UnitBase sightCaster;
        private static Vector3 sightEyes;

        private static readonly Collider[] overlap = new Collider[64];
        private static readonly List<TelekinesisCandidate> candidates = new List<TelekinesisCandidate>();
        private static readonly List<Interactable> found = new List<Interactable>();

        private const float SIGHT_MARGIN = 0.05f;
        private const string UI_LAYER = "UI";
        private const string WORLD_UI_LAYER = "WorldUI";
        /// <summary>
        /// Resolved lazily on first use rather than in a static initializer.
        /// </summary>
        private static int? queryMask;

        // How far past the pull range the reach probe looks, as a multiple of that range.
        public const float REACH_PROBE = 2f;

        internal static int QueryMask
        {
            get
            {
                // Everything but skill volumes and the UI layers, for the ray, the sweep and the overlap alike.
                if (!queryMask.HasValue)
                    queryMask = ~LayerMask.GetMask("Skill", UI_LAYER, WORLD_UI_LAYER);

                return queryMask.Value;
            }
        }

        // What the Telekinesis cursor is pointing at: the object it would pull. Null when
        // nothing is pullable there.
        public static Interactable Pick(UnitBase _caster, int _level)
        {
            if (_caster == null || _caster.eyes == null) return null;
            float range = TelekinesisMath.PullRange(_level);
            float mass = TelekinesisMath.MassAt(_level);
            Vector3 eyes = _caster.eyes.position;
            Vector3 forward = _caster.eyes.forward;
            Ray ray = new Ray(eyes, forward);

            int hits = Physics.SphereCastNonAlloc(eyes, 0.3f, forward, sweepHits, range, QueryMask, QueryTriggerInteraction.Ignore);
            // NonAlloc casts return hits in no set order, and the first hit per interactable is
            // kept below, so sorting by distance makes the near one win ties.
            Array.Sort(sweepHits, 0, hits, byDistanceComparer);

            // All four lists are cleared together to keep their indices aligned.
            candidates.Clear();
            found.Clear();
            sightPoints.Clear();
            sightBeyond.Clear();

            // Per interactable, the hit nearest the ray; on a tie, the one nearer along it.
            for (int i = 0; i < hits; i++)
            {
                Collider col = sweepHits[i].collider;
                Interactable it = col.GetComponentInParent<Interactable>();
                if (it == null) continue;

                NearRay(col, ray, range, out float offset, out float along, out Vector3 sight, out float beyond);
                int seen = found.IndexOf(it);
                if (seen >= 0)
                {
                    TelekinesisCandidate sofar = candidates[seen];
                    // A smaller offset wins; only an exact tie in offset falls back to the nearer
                    // distance along the ray.
                    if (offset < sofar.offset || offset == sofar.offset && along < sofar.distance)
                    {
                        sofar.offset = offset;
                        sofar.distance = along;
                        candidates[seen] = sofar;
                        sightPoints[seen] = sight;
                        sightBeyond[seen] = beyond;
                    }
                    continue;
                }

                // Line of sight starts as true here; the real test runs lazily through
                // visibleFromEyes, only for candidates the rules ask about.
                TelekinesisCandidate candidate = Describe(it, col.transform.IsChildOf(_caster.transform), along, true);
                candidate.offset = offset;
                found.Add(it);
                candidates.Add(candidate);
                sightPoints.Add(sight);
                sightBeyond.Add(beyond);
            }

            sightCaster = _caster;
            sightEyes = eyes;
            int chosen = TelekinesisRules.PickNearRay(candidates, 0.3f, range, mass, visibleFromEyes);
            // Cleared so the static does not hold the caster after the pick; visibleFromEyes must
            // not run outside this call.
            sightCaster = null;

            return chosen < 0 ? null : found[chosen];
        }

        private static bool IsVisibleFromEyes(int _index)
        {
            return HasLineOfSight(sightCaster, sightEyes, found[_index], sightPoints[_index], sightBeyond[_index]);
        }

        // True when the crosshair finds something of the pull's kind only beyond the pull range,
        // probing out to REACH_PROBE times that range.
        public static bool IsBeyondReach(UnitBase _caster, int _level)
        {
            if (_caster == null || _caster.eyes == null) return false;
            float range = TelekinesisMath.PullRange(_level);
            // With the default REACH_PROBE of 2 and a pull range of 10, the ray reaches out to 20.
            float probe = range * REACH_PROBE;
            int hits = Physics.RaycastNonAlloc(_caster.eyes.position, _caster.eyes.forward, rayHits, probe, QueryMask, QueryTriggerInteraction.Ignore);
            Array.Sort(rayHits, 0, hits, byDistanceComparer);

            candidates.Clear();
            for (int i = 0; i < hits; i++)
            {
                Collider col = rayHits[i].collider;
                // Hits with no Interactable still become candidates, so the rules can see what
                // blocks the ray.
                candidates.Add(Describe(col.GetComponentInParent<Interactable>(), col.transform.IsChildOf(_caster.transform), rayHits[i].distance, true));
            }

            return TelekinesisRules.PickBeyondReach(candidates, range, probe, TelekinesisMath.MassAt(_level)) >= 0;
        }

        // Uses the caster's own Telekinesis level.
        public static Interactable Pick(UnitBase _caster)
        {
            return Pick(_caster, TelekinesisMath.Level(_caster != null ? _caster.perksDict : null));
        }

        // What Telekinesis gathers around the caster: the nearest pullable object within the
        // gather range and in sight of the caster's eyes, or null. _floor is passed on to the
        // pullable test as a mass floor.
        public static Interactable NearestForGather(UnitBase _caster, int _level, float _floor = 0f)
        {
            if (_caster == null || _caster.eyes == null) return null;
            float range = TelekinesisMath.GatherRange(_level);
            float mass = TelekinesisMath.MassAt(_level);
            Vector3 eyes = _caster.eyes.position;

            int hits = Physics.OverlapSphereNonAlloc(eyes, range, overlap, QueryMask, QueryTriggerInteraction.Ignore);
            candidates.Clear();
            found.Clear();

            // One candidate per interactable, measured to its centre of mass.
            for (int i = 0; i < hits; i++)
            {
                Interactable it = overlap[i].GetComponentInParent<Interactable>();
                // Several colliders of one interactable give one candidate; objects without a body
                // are skipped, since distance is taken to the body's centre of mass.
                if (it == null || found.Contains(it) || it.body == null) continue;
                float along = Vector3.Distance(eyes, it.body.worldCenterOfMass);
                TelekinesisCandidate candidate = Describe(it, false, along, false);
                // The raycast for sight runs only when the object is pullable, which saves casts
                // for objects that could never be chosen.
                candidate.lineOfSight = TelekinesisRules.IsPullable(candidate, range, mass, _floor)
                                        && HasLineOfSight(_caster, eyes, it, it.body.worldCenterOfMass, 0f);
                found.Add(it);
                candidates.Add(candidate);
            }

            int chosen = TelekinesisRules.PickNearest(candidates, range, mass, _floor);
            return chosen < 0 ? null : found[chosen];
        }

        // The unit under the crosshair within _range, or null.
        public static UnitBase PickUnit(UnitBase _caster, float _range)
        {
            if (_caster == null || _caster.eyes == null || _range <= 0f) return null;

            int hits = Physics.SphereCastNonAlloc(_caster.eyes.position, 0.3f, _caster.eyes.forward, rayHits, _range, QueryMask, QueryTriggerInteraction.Ignore);
            Array.Sort(rayHits, 0, hits, byDistanceComparer);

            candidates.Clear();
            // units is kept index-aligned with candidates; it holds null for hits that are not
            // units.
            units.Clear();
            for (int i = 0; i < hits; i++)
            {
                Collider col = rayHits[i].collider;
                UnitBase unit = col.GetComponentInParent<UnitBase>();
                Interactable it = unit == null ? col.GetComponentInParent<Interactable>() : null;
                bool isUnit = unit != null && unit.Object != null && unit.Object.IsValid;
                units.Add(unit);
                candidates.Add(new TelekinesisCandidate
                {
                    isUnit = isUnit,
                    isInteractable = it != null && it.Object != null && it.Object.IsValid,
                    isSelf = col.transform.IsChildOf(_caster.transform) || unit == _caster,
                    state = it != null ? it.state : InteractableState.None,
                    distance = rayHits[i].distance
                });
            }

            int chosen = TelekinesisRules.PickUnitAlongRay(candidates, _range);
            return chosen < 0 ? null : units[chosen];
        }

        // Uses the caster's own Telekinesis level.
        public static Interactable NearestForGather(UnitBase _caster)
        {
            return NearestForGather(_caster, TelekinesisMath.Level(_caster != null ? _caster.perksDict : null));
        }

        // Line of sight from _eyes to the point, _beyond past it: the caster's own colliders
        // are ignored, and the target itself ends the test as visible.
        private static bool HasLineOfSight(UnitBase _caster, Vector3 _eyes, Interactable _target, Vector3 _point, float _beyond)
        {
            Vector3 ray = _point - _eyes;
            // The eyes at the point itself (under 1e-4 apart) count as visible, which also avoids
            // normalizing a zero vector.
            if (ray.sqrMagnitude < 1e-8f) return true;

            // This reuses rayHits, so it must not run while a caller is still reading that buffer.
            int hits = Physics.RaycastNonAlloc(_eyes, ray.normalized, rayHits, ray.magnitude + _beyond, QueryMask, QueryTriggerInteraction.Ignore);
            Array.Sort(rayHits, 0, hits, byDistanceComparer);

            for (int i = 0; i < hits; i++)
            {
                Collider col = rayHits[i].collider;
                // IsChildOf is called on _caster without a null check, so _caster must be set
                // here.
                if (col.transform.IsChildOf(_caster.transform)) continue; // the caster never blocks itself
                Interactable it = col.GetComponentInParent<Interactable>();
                if (it == _target) return true;
                // A non-interactable collider, or a takeable interactable other than the target,
                // blocks the view; any other interactable lets the ray pass on.
                if (it == null || TelekinesisRules.IsTakeable(it.state)) return false;
            }

            // nothing in the way
            return true;
        }

        // Where a collider lies relative to the ray. A hit collider is measured to the hit:
        // no offset, the hit point as the sight point and SIGHT_MARGIN past it. Otherwise the
        // nearest surface point to the ray within the range is found in two passes, and the
        // collider's bounds centre is the sight point, with nothing past it.
        private static void NearRay(Collider _col, Ray _ray, float _range, out float _offset, out float _along, out Vector3 _sight, out float _beyond)
        {
            if (_col.Raycast(_ray, out RaycastHit hit, _range))
            {
                _offset = 0f;
                _along = hit.distance;
                _sight = hit.point;
                _beyond = SIGHT_MARGIN;
                return;
            }

            Vector3 centre = _col.bounds.center;
            // The first pass projects the bounds centre onto the ray; the second projects the
            // resulting surface point again, which brings the estimate closer to the surface point
            // nearest the ray.
            Vector3 central = ClosestOn(_col, OnRay(_ray, TelekinesisMath.AlongRay(_ray.origin, _ray.direction, centre), _range));
            Vector3 surface = ClosestOn(_col, OnRay(_ray, TelekinesisMath.AlongRay(_ray.origin, _ray.direction, central), _range));
            _offset = TelekinesisMath.RayOffset(_ray.origin, _ray.direction, surface);
            _along = TelekinesisMath.AlongRay(_ray.origin, _ray.direction, surface);
            _sight = centre;
            _beyond = 0f;
        }

        // The point the ray runs through at the given distance along it, held to the range.
        private static Vector3 OnRay(Ray _ray, float _along, float _range)
        {
            // The point is clamped to lie between the eyes and the range, so targets behind the
            // caster or past the range are measured to an end of the ray.
            return _ray.origin + _ray.direction * Mathf.Clamp(_along, 0f, _range);
        }

        // Primitive and convex mesh colliders give their exact closest point; any other
        // collider falls back to its bounds.
        private static Vector3 ClosestOn(Collider _col, Vector3 _point)
        {
            bool hull = _col is BoxCollider || _col is SphereCollider || _col is CapsuleCollider
                        || (_col is MeshCollider _mesh && _mesh.convex);
            // ClosestPoint only supports these shapes; other colliders fall back to their bounds.
            return hull ? _col.ClosestPoint(_point) : _col.ClosestPointOnBounds(_point);
        }

        private static readonly Comparison<RaycastHit> byDistance = (a, b) => a.distance.CompareTo(b.distance);
        private static readonly IComparer<RaycastHit> byDistanceComparer = Comparer<RaycastHit>.Create(byDistance);
        private static readonly List<UnitBase> units = new List<UnitBase>();

        private static TelekinesisCandidate Describe(Interactable _it, bool _self, float _distance, bool _lineOfSight)
        {
            bool isInteractable = _it != null && _it.Object != null && _it.Object.IsValid;
            return new TelekinesisCandidate
            {
                isInteractable = isInteractable,
                isSelf = _self,
                allowsPull = isInteractable && _it.Allows(InteractionTypes.Pull),
                lineOfSight = _lineOfSight,
                state = isInteractable ? _it.state : InteractableState.None,
                mass = isInteractable ? _it.mass : 0f,
                distance = _distance
            };
        }
    }
}
