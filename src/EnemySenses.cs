using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Everything the local bot can know about the world, bundled. Static methods
    /// are the testable core; the Refresh* instance side needs Fusion and runs on
    /// the simulation authority only. Movement speed is in, animation jitter is
    /// out - never sample the Animator, it would feed back through the action map.
    /// </summary>
    public class EnemySenses
    {
        public const float CHEST_HEIGHT = 1.2f;
        public const float STONE_SEARCH_RANGE = 25f;
        public const float SWING_THREAT_RANGE = 4f;
        public const float PROJECTILE_MIN_SPEED = 10f;
        public const float PROJECTILE_HORIZON = 0.6f;
        public const float PROJECTILE_MISS_DISTANCE = 1.5f;
        public const float VELOCITY_WINDOW = 0.3f;
        public const float NEARBY_PLAYER_RANGE = 4f;

        private const float RESTING_SPEED = 1f;
        private const int MAX_RING = 64;
        private const float NEVER_HIT = 999f;

        readonly List<TargetCandidate> candidateList = new List<TargetCandidate>();
        readonly List<UnitBase> playerList = new List<UnitBase>();
        readonly List<Interactable> area = new List<Interactable>();

        readonly Dictionary<UnitBase, byte> seenAttackCounter = new Dictionary<UnitBase, byte>();
        readonly Dictionary<UnitBase, VelocityRing> rings = new Dictionary<UnitBase, VelocityRing>();
        readonly Dictionary<UnitBase, Fusion.Addons.KCC.KCC> kccs = new Dictionary<UnitBase, Fusion.Addons.KCC.KCC>();
        readonly HashSet<UnitBase> present = new HashSet<UnitBase>();
        readonly List<UnitBase> gone = new List<UnitBase>();

        private UnitEnemy self;
        private short seenHitCounter;
        private bool seenHitInit;
        private int lastHitTick = int.MinValue;
        private float tickDelta;
        private int tick;

        public IReadOnlyList<TargetCandidate> candidates => candidateList;
        public IReadOnlyList<UnitBase> players => playerList;

        // ---- per-tick picture ----------------------------------------------

        /// <summary>Forcible objects inside the forward cone, plus orbiting stones
        /// a Push would actually spend.</summary>
        public int ammo { get; private set; }
        public int stonesInLevitateBox { get; private set; }
        public bool stoneUnderAim => aimStone != null;
        public Interactable aimStone { get; private set; }
        public Vector3? nearestStone { get; private set; }
        public Interactable nearestStoneObject { get; private set; }
        public bool threatSwing { get; private set; }
        public bool threatProjectile { get; private set; }
        public int playersWithin4m { get; private set; }
        /// <summary>
        /// Ticks since the last hit times the tick length; for example 90 ticks at 1/60 s give 1.5
        /// s. With no hit recorded, 999 s is reported, which is far beyond any aggro window.
        /// </summary>
        public float secondsSinceHit => lastHitTick == int.MinValue ? NEVER_HIT : (tick - lastHitTick) * tickDelta;
        public int lastAttackerId { get; private set; } = -1;

        /// <summary>Where a Push would fire from: the centre of the loaded objects,
        /// else the hold point when an orbiting stone can be pushed; null otherwise.</summary>
        public Vector3? shotOrigin { get; private set; }

        /// <summary>True when shotOrigin is an orbit slot, so a Push spends an
        /// orbiting stone and the cone is aimed at an object, not at a hover.</summary>
        public bool shotFromOrbit { get; private set; }

        /// <summary>Averaged velocity of the current target, used to lead shots.
        /// Fed by Focus each tick.</summary>
        public Vector3 targetVelocity { get; private set; }

        /// <summary>Moves the remembered hit tick along when the tick base shifts.</summary>
        public void ShiftTicks(int _ticks)
        {
            // Only a recorded hit is shifted; the int.MinValue sentinel must stay as is, or
            // secondsSinceHit would stop reporting NEVER_HIT and could overflow.
            if (lastHitTick != int.MinValue) lastHitTick += _ticks;
        }

        public void Refresh(UnitEnemy _self, int _tick)
        {
            self = _self;
            tick = _tick;
            // With no runner the fallback is a 60 Hz tick, so the velocity window and
            // secondsSinceHit still get a nonzero scale.
            tickDelta = _self.Runner != null ? _self.Runner.DeltaTime : 0.016666668f;
            // The players refresh comes first because it also prunes rings and counters for
            // players who left, before anything else reads them this tick.
            RefreshPlayers();
            RefreshHits();
            RefreshTelekinesis();
            RefreshProjectiles();
        }

        /// <summary>Fed by the executor the tick the target overlay runs; null or an
        /// unseen target zeroes the lead.</summary>
        public void Focus(UnitBase _target)
        {
            targetVelocity = VelocityOf(_target);
        }

        /// <summary>Average KCC velocity of a player over the sample window.</summary>
        public Vector3 VelocityOf(UnitBase _unit)
        {
            // An unknown unit or a null unit gets zero lead, never a stale ring from a player who
            // has left.
            if (_unit == null || !rings.TryGetValue(_unit, out VelocityRing _ring)) return Vector3.zero;
            Vector3 _v = _ring.Average();
            // Grounded creeping is animator drift; only airborne lag should be led.
            if (_unit.isGrounded) _v.y = 0f;
            return _v;
        }

        public UnitBase PlayerById(int _id)
        {
            for (int _i = 0; _i < candidateList.Count; _i++)
            {
                // This relies on candidateList and playerList being filled in lockstep, so index i
                // in one matches index i in the other.
                if (candidateList[_i].id == _id) return playerList[_i];
            }
            return null;
        }

        // ---- statics: the testable core ------------------------------------

        public static Vector3 Chest(UnitBase _unit)
        {
            return _unit.transform.position + Vector3.up * CHEST_HEIGHT;
        }

        /// <summary>True if the straight segment to the target meets no collider
        /// first. Ray rather than capsule, one query, and the eye-level origin
        /// keeps it out of the floor near the feet.</summary>
        public bool LineOfSight(UnitBase _t)
        {
            if (self == null || self.eyes == null || _t == null) return false;
            Vector3 _to = _t.eyes != null ? _t.eyes.position : Chest(_t);
            return IsClear(self, self.eyes.position, _to, _t);
        }

        // Shared hit buffer; the mask is TelekinesisTargeting's.
        static readonly RaycastHit[] rayHits = new RaycastHit[32];

        public static bool IsClear(UnitBase _self, Vector3 _from, Vector3 _to, UnitBase _target,
                                    Interactable _targetObject = null)
        {
            Vector3 _d = _to - _from;
            float _len = _d.magnitude;
            // A zero-length segment cannot be normalised, so coincident points count as visible.
            if (_len < 0.0001f) return true;

            // The ray hits are not sorted, so every hit is scanned and the nearest blocking
            // distance is compared with the nearest target distance.
            int _n = Physics.RaycastNonAlloc(_from, _d / _len, rayHits, _len,
                TelekinesisTargeting.QueryMask, QueryTriggerInteraction.Ignore);
            float _blocked = float.MaxValue;
            float _clear = float.MaxValue;
            for (int _i = 0; _i < _n; _i++)
            {
                Collider _c = rayHits[_i].collider;
                if (_c == null) continue;

                UnitBase _hit = _c.GetComponentInParent<UnitBase>();
                // The caster's own colliders sit on the ray at the origin and must never block its
                // view.
                if (_hit != null && _hit == _self) continue;
                if (_hit != null && _target != null && _hit == _target)
                {
                    _clear = Mathf.Min(_clear, rayHits[_i].distance);
                    continue;
                }
                Interactable _hitObject = _c.GetComponentInParent<Interactable>();
                if (_hitObject != null && _targetObject != null && _hitObject == _targetObject)
                {
                    _clear = Mathf.Min(_clear, rayHits[_i].distance);
                    continue;
                }
                // A moving piece is mid-motion and does not count as cover.
                if (_hitObject != null && IsMoving(_hitObject)) continue;
                _blocked = Mathf.Min(_blocked, rayHits[_i].distance);
            }
            // The view is clear if nothing blocked the ray, or if the target was reached before
            // the first blocker. A target that is never hit but has a blocker in front counts as
            // hidden.
            return _blocked == float.MaxValue || _clear < _blocked;
        }

        /// <summary>Moving enough to matter: an object that is not free, or a
        /// non-kinematic body faster than resting speed.</summary>
        public static bool IsMoving(Interactable _i)
        {
            if (!_i.isFree) return true;
            Rigidbody _rb = _i.body;
            // RESTING_SPEED is compared with the squared speed, so the threshold is 1 m/s as well
            // as 1 (m/s)².
            return _rb != null && !_rb.isKinematic && _rb.linearVelocity.sqrMagnitude > RESTING_SPEED;
        }

        // ---- instance side -------------------------------------------------

        private void RefreshPlayers()
        {
            candidateList.Clear();
            playerList.Clear();
            present.Clear();
            threatSwing = false;
            playersWithin4m = 0;

            Vector3 _botPos = self.transform.position;
            // Both lists and the presence set are rebuilt every tick, so the indices are valid
            // only until the next Refresh.
            foreach (UnitBase _unit in UnitBase.AllUnits)
            {
                // Only valid, living players in the world are candidates.
                if (_unit == null || _unit is not UnitPlayer) continue;
                if (_unit.Object == null || !_unit.Object.IsValid) continue;
                if (!_unit.InWorld || !_unit.IsAlive()) continue;

                present.Add(_unit);
                float _d = Vector3.Distance(_botPos, _unit.transform.position);
                candidateList.Add(new TargetCandidate(
                    _unit.Object.InputAuthority.PlayerId, _d, _alive: true));
                playerList.Add(_unit);
                if (_d <= NEARBY_PLAYER_RANGE) playersWithin4m++;

                byte _counter = _unit.attackCounter;
                // A swing shows up as a change in attackCounter between ticks. The first sighting
                // only seeds the stored value, and a wrap of the byte still reads as a change.
                if (seenAttackCounter.TryGetValue(_unit, out byte _prev) && _prev != _counter && _d <= SWING_THREAT_RANGE)
                {
                    threatSwing = true;
                }
                seenAttackCounter[_unit] = _counter;

                SampleVelocity(_unit);
            }

            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw.
            gone.Clear();
            foreach (UnitBase _u in seenAttackCounter.Keys)
            {
                if (!present.Contains(_u)) gone.Add(_u);
            }
            foreach (UnitBase _u in gone)
            {
                seenAttackCounter.Remove(_u);
                rings.Remove(_u);
                kccs.Remove(_u);
            }
        }

        private void SampleVelocity(UnitBase _u)
        {
            if (!kccs.TryGetValue(_u, out Fusion.Addons.KCC.KCC _kcc))
            {
                _kcc = _u.GetComponent<Fusion.Addons.KCC.KCC>();
                kccs[_u] = _kcc;
            }
            if (!rings.TryGetValue(_u, out VelocityRing _ring))
            {
                // The ring covers about VELOCITY_WINDOW seconds of ticks; at 60 Hz that is
                // ceil(0.3 / 0.01667) = 18 samples, held between 1 and 64. The size is fixed when
                // the ring is created.
                _ring = new VelocityRing(Mathf.Clamp(
                    Mathf.CeilToInt(VELOCITY_WINDOW / Mathf.Max(tickDelta, 0.0001f)), 1, MAX_RING));
                rings[_u] = _ring;
            }
            // A player without a KCC feeds zeros, so its lead decays to nothing instead of staying
            // stale.
            _ring.Add(_kcc != null ? _kcc.FixedData.RealVelocity : Vector3.zero);
        }

        private void RefreshHits()
        {
            short _counter = self.animationHitCounter;
            // The first tick only records the counter, so a counter that was already nonzero when
            // first seen is not taken as a hit.
            if (seenHitInit && _counter != seenHitCounter)
            {
                lastHitTick = tick;
                // A hit with no known source clears the attacker to -1, which TargetSelection
                // never matches.
                lastAttackerId = self.lastHitBy.HasValue ? self.lastHitBy.Value.PlayerId : -1;
            }
            seenHitCounter = _counter;
            seenHitInit = true;
        }

        /// <summary>Ammo in reach, stones a Levitate could lift, the Pull aim stone
        /// and the nearest takeable stone.</summary>
        private void RefreshTelekinesis()
        {
            ammo = 0;
            stonesInLevitateBox = 0;
            aimStone = null;
            nearestStone = null;
            nearestStoneObject = null;
            shotOrigin = null;
            shotFromOrbit = false;

            // Without eyes there is no aim or hold point, so every telekinesis reading stays at
            // its cleared value.
            if (self.eyes == null) return;

            TelekinesisAnchor _tele = self.telekinesis;
            EnemyArchetype _arch = self.archetype;
            area.Clear();
            TelekinesisArea.Collect(self, area);

            Skill _levSkill = _arch != null ? self.SkillAt(_arch.SlotOf(EnemySkillRole.Levitate)) : null;
            // -1 marks "no Levitate skill", which disables the count below. Any real mass limit is
            // zero or more.
            float _levMass = _levSkill != null ? TelekinesisMath.MassAt(TelekinesisMath.SlotLevel(_levSkill, self.perksDict)) : -1f;
            Vector3 _fireSum = Vector3.zero;
            int _fireCount = 0;
            foreach (Interactable _i in area)
            {
                if (_i.Allows(InteractionTypes.Force) && TelekinesisRules.IsFireable(_i.state))
                {
                    _fireSum += _i.transform.position;
                    _fireCount++;
                }
                if (_levMass >= 0f && TelekinesisRules.CanLevitate(_i.Allows(InteractionTypes.Levitate), _i.state, _i.mass, _levMass))
                    stonesInLevitateBox++;
            }
            area.Clear();

            int _orbit = _tele != null ? _tele.orbitCount : 0;
            // Ammo counts loaded objects and orbiting stones together, even when the orbit stone
            // cannot be pushed and shotOrigin stays null.
            ammo = _fireCount + _orbit;
            if (_fireCount > 0)
            {
                // The shot origin is the mean position of the loaded objects; for example objects
                // at x = 0 and x = 2 give x = 1.
                shotOrigin = _fireSum / _fireCount;
            }
            else if (_tele != null && _orbit > 0)
            {
                Interactable _stone = _tele.PeekOldestOrbit();
                if (_stone != null && _stone.Allows(InteractionTypes.Force))
                {
                    shotOrigin = TelekinesisMath.HoldPoint(self.eyes.position, self.eyes.forward);
                    shotFromOrbit = true;
                }
            }

            Skill _push = _arch != null ? self.SkillAt(_arch.SlotOf(EnemySkillRole.Pull)) : null;
            if (_push != null && _tele != null)
            {
                aimStone = TelekinesisTargeting.Pick(self, TelekinesisMath.SlotLevel(_push, self.perksDict));
            }

            float _pullMax = TelekinesisMath.MaxMass(self.perksDict);
            Vector3 _botPos = self.transform.position;
            // The search uses squared distances against 25² = 625, and a strict comparison keeps
            // the first of two equally near stones.
            float _best = STONE_SEARCH_RANGE * STONE_SEARCH_RANGE;
            foreach (Interactable _i in Interactable.All)
            {
                if (_i == null || _i.Object == null || !_i.Object.IsValid) continue;
                if (!_i.Allows(InteractionTypes.Pull) && !_i.Allows(InteractionTypes.Levitate)) continue;
                if (!TelekinesisRules.IsTakeable(_i.state)) continue;
                if (IsMoving(_i) || _i.mass > _pullMax) continue;
                float _d = (_i.transform.position - _botPos).sqrMagnitude;
                if (_d >= _best) continue;
                _best = _d;
                nearestStone = _i.transform.position;
                nearestStoneObject = _i;
            }
        }

        /// <summary>Average movement over a short window. Per-tick deltas flicker on
        /// platform edges and slopes; this is where the body is going.</summary>
        private sealed class VelocityRing
        {
            private readonly Vector3[] samples;
            private int next;
            private int count;

            public VelocityRing(int _size)
            {
                samples = new Vector3[_size];
            }

            public void Add(Vector3 _v)
            {
                samples[next] = _v;
                next = (next + 1) % samples.Length;
                // Once the count reaches the length the buffer is full. After that, Average uses
                // every slot, whatever the write position.
                if (count < samples.Length) count++;
            }

            public Vector3 Average()
            {
                if (count == 0) return Vector3.zero;
                Vector3 _sum = Vector3.zero;
                for (int _i = 0; _i < count; _i++) _sum += samples[_i];
                return _sum / count;
            }
        }

        /// <summary>Closest approach over a short horizon, not a per-tick distance.
        /// Approach rate alone misses a head-on stone and scores clean dodges as hits.</summary>
        private void RefreshProjectiles()
        {
            threatProjectile = false;
            Vector3 _chest = Chest(self);
            foreach (Interactable _i in Interactable.All)
            {
                // Static ground and scenery pieces have no body to fly.
                if (_i == null || _i.body == null || _i.body.isKinematic) continue;
                Vector3 _v = _i.body.linearVelocity;
                // The squared speed is compared with 10² = 100, so only bodies faster than 10 m/s
                // count as thrown.
                if (_v.sqrMagnitude <= PROJECTILE_MIN_SPEED * PROJECTILE_MIN_SPEED) continue;
                float _along = Vector3.Dot(_chest - _i.transform.position, _v);
                // A body that is moving away from the chest or sideways to it is never a threat.
                if (_along <= 0f) continue;
                // The time of closest approach is t = dot(d, v) / |v|², limited to 0.6 s ahead.
                // For example, 12 m at 20 m/s gives 0.6 s.
                float _t = Mathf.Clamp(_along / _v.sqrMagnitude, 0f, PROJECTILE_HORIZON);
                Vector3 _closest = _i.transform.position + _v * _t;
                if ((_closest - _chest).sqrMagnitude < PROJECTILE_MISS_DISTANCE * PROJECTILE_MISS_DISTANCE)
                {
                    threatProjectile = true;
                    // One threat is enough, so the scan stops at the first one.
                    return;
                }
            }
        }

    }
}
