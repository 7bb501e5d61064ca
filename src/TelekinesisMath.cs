namespace chronicle
{
    using UnityEngine;

    /// <summary>
    /// The math side of the Telekinesis skill.
    /// </summary>
    public static class TelekinesisMath
    {
        // ---- The skill. ----------------------------------------------------

        /// <summary>The most a skill can be trained to.</summary>
        public const int MAX_LEVEL = 10;

        /// <summary>
        /// The slot it is bound to. Declared on the skill as <c>Skill.slotLevels[SLOT]</c>.
        /// </summary>
        public const int SLOT = 2;

        /// <summary>
        /// The extra cost factor per slot level over the first.
        /// </summary>
        public const float COST_PER_SLOT_LEVEL = 0.1f;

        /// <summary>The pull's base range, meters.</summary>
        public const float PULL_RANGE_BASE = 8f;

        /// <summary>The pull's extra range per Skill level, meters.</summary>
        public const float PULL_RANGE_PER_LEVEL = 2f;

        /// <summary>The pull's flat mana cost.</summary>
        public const float PULL_COST_BASE = 3f;

        /// <summary>The pull's mana cost per kilogram.</summary>
        public const float PULL_COST_PER_MASS = 0.1f;

        /// <summary>
        /// The slot level for <paramref name="_slot"/>: the trained Telekinesis level for its own slot,
        /// otherwise <paramref name="_defaultLevel"/>.
        /// </summary>
        public static int DefaultSlotLevel(int _slot, int _defaultLevel, System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            // Only the Telekinesis slot reads the trained level; every other slot, or a missing
            // perk table, falls back to the caller's default.
            if (_slot == SLOT && _perks != null && _perks.TryGetValue((int)GameMode_withChronicle.PerkID.Telekinesis, out var state))
            {
                // This is not clamped to MAX_LEVEL, unlike Level.
                return state.level;
            }

            return _defaultLevel;
        }

        /// <summary>
        /// The skill's level as its trained perk records it — 0 untrained, at most <see cref="MAX_LEVEL"/>.
        /// </summary>
        public static int Level(System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            if (_perks == null || !_perks.TryGetValue((int)GameMode_withChronicle.PerkID.Telekinesis, out var state))
            {
                return 0;
            }

            // The clamp keeps an out-of-range stored level from scaling range, speed or costs past
            // level 10.
            return Mathf.Clamp(state.level, 0, MAX_LEVEL);
        }

        /// <summary>
        /// The heaviest thing a pull can lift — the perk's current value, 0 untrained.
        /// <paramref name="_perks"/> is keyed by perk id.
        /// </summary>
        public static float MaxMass(System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            if (_perks == null || !_perks.TryGetValue((int)GameMode_withChronicle.PerkID.Telekinesis, out var state))
            {
                return 0f;
            }

            // A perk at level 0 or below lifts nothing, whatever currentValue holds.
            return state.level <= 0 ? 0f : state.currentValue;
        }

        /// <summary>
        /// The skill level, capped by the level the skill declares for <see cref="SLOT"/>.
        /// </summary>
        public static int SlotLevel(Skill _skill, System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            var level = Level(_perks);
            // When the skill declares no cap for SLOT, the trained level stands alone.
            if (_skill?.slotLevels is not null && _skill.slotLevels.TryGetValue(SLOT, out var slotLevel))
            {
                // Both bounds apply: a slot cap of 4 on a level 7 perk gives 4, and a negative cap
                // gives 0.
                return Mathf.Clamp(Mathf.Min(slotLevel, level), 0, MAX_LEVEL);
            }

            return level;
        }

        /// <summary>
        /// The mass a Skill level lifts, read off the Telekinesis perk definition. 0 for an untrained level.
        /// </summary>
        public static float MassAt(int _level)
        {
            // A non-positive level is untrained, so 0.
            if (_level <= 0 || !PerkDefinition.gamePerkDefinitionsDict.TryGetValue((int)GameMode_withChronicle.PerkID.Telekinesis, out var def))
            {
                return 0f;
            }

            // Levels above MAX_LEVEL read the level 10 value.
            return def.GetValue(Mathf.Min(_level, MAX_LEVEL));
        }

        /// <summary>
        /// The gatherer's cap for a slot level.
        /// </summary>
        public static float GatherFloor(int _floorSlotLevel)
        {
            return GathererBalance.Floor(_floorSlotLevel);
        }

        /// <summary>
        /// The Hunter perk's level — 0..5.
        /// </summary>
        public static int HunterLevel(System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            if (_perks == null || !_perks.TryGetValue((int)GameMode_withChronicle.PerkID.Hunter, out var state))
            {
                return 0;
            }

            // Stored levels outside 0..5 are pulled back into that range.
            return Mathf.Clamp(state.level, 0, 5);
        }

        /// <summary>
        /// The Marksman perk's level — 0..5.
        /// </summary>
        public static int MarksmanLevel(System.Collections.Generic.Dictionary<int, PerkState> _perks)
        {
            if (_perks == null || !_perks.TryGetValue((int)GameMode_withChronicle.PerkID.Marksman, out var state))
            {
                return 0;
            }

            return Mathf.Clamp(state.level, 0, 5);
        }

        /// <summary>
        /// The heavier of two masses.
        /// </summary>
        public static float Heaviest(float _current, float _mass)
        {
            // On equal masses, or when _mass is NaN, _current is kept.
            return _mass > _current ? _mass : _current;
        }

        /// <summary>8 + 2 per Skill level, in meters.</summary>
        public static float PullRange(int _level)
        {
            // For example, level 3 reaches 8 + 2·3 = 14 m. A negative level shortens the range,
            // since there is no clamp here.
            return PULL_RANGE_BASE + (PULL_RANGE_PER_LEVEL * _level);
        }

        /// <summary>
        /// The mana a pull spends: 3 + 0.1 per kilogram.
        /// </summary>
        public static float PullCost(float _mass)
        {
            // A negative mass is billed as 0, so the cost never drops below 3. For example, 20 kg
            // costs 3 + 2 = 5.
            return PULL_COST_BASE + (PULL_COST_PER_MASS * Mathf.Max(0f, _mass));
        }

        /// <summary>The launch speed per Skill level, m/s.</summary>
        public static float PushSpeed(int _level)
        {
            // For example, level 5 launches at 30 + 3·5 = 45 m/s.
            return PUSH_SPEED_BASE + (PUSH_SPEED_PER_LEVEL * _level);
        }

        /// <summary>Pull travel speed.</summary>
        public const float PULL_FLIGHT_SPEED = 20f;

        /// <summary>
        /// How long the caster holds the line on a pull.
        /// </summary>
        public const float PULL_HOLD_SECONDS = 3.5f;

        /// <summary>
        /// Sphere radius for grabbing a free thing into the hand.
        /// </summary>
        public const float TARGET_RADIUS = 0.3f;

        /// <summary>
        /// How far in front of the caster's eyes a grabbed thing is held — 1.5 m.
        /// </summary>
        public const float HOLD_DISTANCE = 1.5f;

        /// <summary>How close counts as arrived at the hold point.</summary>
        public const float ARRIVE_DISTANCE = 0.1f;

        public const float PUSH_SPEED_BASE = 30f;
        public const float PUSH_SPEED_PER_LEVEL = 3f;
        public const float PUSH_MANA_BASE = 5f;
        public const float PUSH_IMPACT_FLAT = 3f;
        public const float PUSH_IMPACT_PER_KG = 2f;

        /// <summary>
        /// How long a pushed unit is occupied.
        /// </summary>
        public const float FORCE_SECONDS = 5f;

        /// <summary>How long a levitate lasts.</summary>
        public const float LEVITATE_SECONDS = 6f;

        /// <summary>How far a levitated thing is lifted.</summary>
        public const float LEVITATE_LIFT = 0.5f;

        /// <summary>
        /// The mana cost of a levitate before <c>SlotCostFactor</c>.
        /// </summary>
        public const float LEVITATE_COST = 5f;

        /// <summary>
        /// The push's area box center, local to the caster.
        /// </summary>
        public static readonly Vector3 AREA_BOX_CENTER_LOCAL = new Vector3(0f, 1f, 1.5f);

        /// <summary>The push's area box half extents — 3 m wide, 2 m tall, 3 m deep in full.</summary>
        public static readonly Vector3 AREA_BOX_HALF_EXTENTS = new Vector3(
            1.5f,
            1f,
            1.5f
        );

        /// <summary>
        /// The Gatherer's base catch radius, meters; one more per skill level.
        /// </summary>
        public const float GATHER_RANGE_BASE = 4f;

        /// <summary>
        /// How often the gatherer sweeps, real seconds.
        /// </summary>
        public const float GATHER_INTERVAL_SECONDS = 1f;

        /// <summary>
        /// The Gatherer's flat upkeep per held thing.
        /// </summary>
        public const float GATHER_UPKEEP = 0.5f;

        /// <summary>
        /// The magazine's base size.
        /// </summary>
        public const int MAGAZINE_BASE = 1;

        /// <summary>The orbit ring's radius, meters.</summary>
        public const float ORBIT_RADIUS = 1.5f;

        /// <summary>The orbit ring's height above the caster, meters.</summary>
        public const float ORBIT_HEIGHT = 1.2f;

        /// <summary>How fast the orbit ring turns.</summary>
        public const float ORBIT_DEGREES_PER_SECOND = 90f;

        /// <summary>The largest dimension a captured soul keeps.</summary>
        public const float ORBIT_VISUAL_MAX = 0.5f;

        public const string SKILL_LAYER = "Skill";

        /// <summary>The Gatherer's catch radius for a Skill level, meters.</summary>
        public static float GatherRange(int _level)
        {
            return GATHER_RANGE_BASE + _level;
        }

        /// <summary>
        /// The magazine size a Skill level allows: 1 at level 0–1, then one more per 2 levels
        /// (2 at 2–3, … 6 at 10).
        /// </summary>
        public static int MagazineSize(int _level)
        {
            // Integer division rounds down: level 5 gives 1 + 2 = 3. A negative level counts as 0.
            return MAGAZINE_BASE + (Mathf.Max(0, _level) / 2);
        }

        /// <summary>
        /// The slot's mana factor for <paramref name="_level"/> — 1 + <see cref="COST_PER_SLOT_LEVEL"/>·(level−1):
        /// 1.4 at level 5, 1.9 at level 10.
        /// </summary>
        public static float SlotCostFactor(int _level)
        {
            // Levels 0 and 1 both give a factor of 1, because the Max keeps the factor from
            // dropping below it.
            return 1f + (COST_PER_SLOT_LEVEL * Mathf.Max(0, _level - 1));
        }

        /// <summary>
        /// The push's mana factor for a slot level — rises with the square of the level over the first.
        /// </summary>
        public static float PushSpeedCostFactor(int _level)
        {
            // Levels outside 1..10 are clamped, so a factor is always between 1 and 5.05. For
            // example, level 4 gives 1 + 0.05·9 = 1.45.
            var level = Mathf.Clamp(_level, 1, MAX_LEVEL);
            return 1f + 0.05f * Mathf.Pow(level - 1, 2); // 5.05 at level 10
        }

        /// <summary>
        /// The magazine size: the orbit level's when the orbit is on and trained, otherwise the perk level's.
        /// </summary>
        public static int OrbitMagazine(bool _orbitOn, int _orbitLevel, int _perkLevel)
        {
            // An orbit level of 0 or below falls back to the perk level, even while the orbit is
            // on.
            return MagazineSize(_orbitOn && _orbitLevel > 0 ? _orbitLevel : _perkLevel);
        }

        /// <summary>
        /// The orbit upkeep per kilogram of lifted mass — 0.10 a kilogram at level 1, less per level,
        /// floored at 0.025.
        /// </summary>
        public static float OrbitUpkeepPerKg(int _level)
        {
            // Within the clamp the lowest rate is 0.1 − 0.008·9 = 0.028 a kilogram, at level 10.
            var level = Mathf.Clamp(_level, 1, MAX_LEVEL);
            return Mathf.Max(0.025f, 0.1f - 0.008f * (level - 1));
        }

        /// <summary>
        /// The orbit's whole upkeep — a flat share per thing plus the per-kilogram wear.
        /// </summary>
        public static float OrbitUpkeep(int _count, float _totalMass, int _level)
        {
            // For example, 3 things weighing 10 kg in total at level 1 give 3·0.5 + 10·0.1 = 2.5.
            // A negative count or mass counts as 0.
            return (Mathf.Max(0, _count) * GATHER_UPKEEP) + (Mathf.Max(0f, _totalMass) * OrbitUpkeepPerKg(_level));
        }

        /// <summary>
        /// A push's mana split by mass — 0 when there is no total mass.
        /// </summary>
        public static float PushManaShare(float _paid, float _mass, float _totalMass)
        {
            // This is a proportional split. For example, 12 mana paid, with a 2 kg thing out of 6
            // kg in total, gives 4.
            return _totalMass <= 0f ? 0f : _paid * _mass / _totalMass;
        }

        /// <summary>
        /// The Marksman's refund — the share of the mana, at most the missing mana.
        /// </summary>
        public static float MarksmanRefund(float _share, float _manaShare, float _missingMana)
        {
            // The refund never exceeds the missing mana, and it is 0 when the caster is full.
            return Mathf.Min(_share * _manaShare, Mathf.Max(0f, _missingMana));
        }

        /// <summary>
        /// One aimed steering step. Inside the cone the velocity turns toward the target at
        /// <paramref name="_ratePerSecond"/> degrees per second; outside the cone, or with no
        /// direction to steer, the velocity is untouched.
        /// </summary>
        public static Vector3 Steer(
            Vector3 _velocity,
            Vector3 _toTarget,
            float _coneDegrees,
            float _ratePerSecond,
            float _delta
        )
        {
            // A zero vector has no direction to measure an angle from or to rotate, so it is
            // returned as is.
            if (_velocity.sqrMagnitude <= 0f || _toTarget.sqrMagnitude <= 0f)
            {
                return _velocity;
            }

            if (Vector3.Angle(_velocity, _toTarget) > _coneDegrees)
            {
                return _velocity;
            }

            // The target is scaled to the velocity's length and the magnitude delta is 0, so only
            // the direction turns and the speed is kept. For example, 90°/s over 0.02 s turns at
            // most 1.8°.
            return Vector3.RotateTowards(
                _velocity,
                _toTarget.normalized * _velocity.magnitude,
                _ratePerSecond * Mathf.Deg2Rad * _delta,
                0f
            );
        }

        /// <summary>
        /// Where a unit is aimed — <see cref="ORBIT_HEIGHT"/> above its position.
        /// </summary>
        public static Vector3 SteerAim(Vector3 _unitPosition)
        {
            return _unitPosition + (Vector3.up * ORBIT_HEIGHT);
        }

        /// <summary>
        /// The size a captured soul settles to. Souls over <see cref="ORBIT_VISUAL_MAX"/> are scaled
        /// down so the largest dimension equals it; souls under it keep their size.
        /// </summary>
        public static float VisualScale(float _largestDimension)
        {
            // For example, a soul 2 m across is scaled by 0.5 / 2 = 0.25.
            return _largestDimension <= ORBIT_VISUAL_MAX ? 1f : ORBIT_VISUAL_MAX / _largestDimension;
        }

        /// <summary>
        /// Seconds as a tick count, always at least one. The small epsilon keeps a value a hair over
        /// a whole tick from rounding up.
        /// </summary>
        public static int SecondsToTicks(float _seconds, float _tickDelta)
        {
            // For example, 0.5 s at a 1/60 s tick gives 30 ticks, and any positive time gives at
            // least one. A zero _tickDelta gives the minimum of 1.
            return Mathf.Max(1, Mathf.CeilToInt((_seconds / _tickDelta) - 1e-4f));
        }

        /// <summary>
        /// The splash factor for a thing's mass — three flat plus
        /// <see cref="PUSH_IMPACT_PER_KG"/>·mass, zero at no mass.
        /// </summary>
        public static float PushImpactFactor(float _mass)
        {
            // With mass to the first power this is linear: 4 kg gives 3 + 2·4 = 11.
            return _mass <= 0f ? 0f : PUSH_IMPACT_FLAT + (PUSH_IMPACT_PER_KG * Mathf.Pow(_mass / 1f, 1f));
        }

        /// <summary>
        /// The impact ledger for a launch — the splash damage with a Blunt rider.
        /// </summary>
        public static Ledger PushImpactLedger(float _mass)
        {
            return Ledger.Damage(PushImpactFactor(_mass)).AddPercent(LedgerTag.Blunt, 1f);
        }

        /// <summary>
        /// The mana a push spends: 5 flat + 1 per kilogram, times <see cref="PushSpeedCostFactor"/>.
        /// </summary>
        public static Ledger PushManaLedger(float _mass, int _level)
        {
            // A mass of 0 or below adds no weight entry, so only the flat 5 is charged before the
            // factor.
            var ledger = Ledger.Mana(PUSH_MANA_BASE).AddPercent(LedgerTag.Cast, 1f);
            if (_mass > 0f)
            {
                ledger = ledger.Add(LedgerTag.Weight, 1f * _mass);
            }
            // The whole ledger, flat part included, is scaled. For example, 2 kg at level 4 gives
            // (5 + 2)·1.45 = 10.15.
            return ledger.Multiply(PushSpeedCostFactor(_level));
        }

        /// <summary>
        /// The lift hand's category cooldown.
        /// </summary>
        public static Ledger LiftCategoryCooldownLedger()
        {
            return Ledger.CategoryCooldown(0.5f).AddPercent(LedgerTag.Cast, 1f);
        }

        /// <summary>
        /// The mana a levitate spends — 5 flat, ramped by <c>SlotCostFactor</c> (9.5 at level 10).
        /// </summary>
        public static Ledger LevitateManaLedger(int _level)
        {
            // For example, level 10 gives 5·1.9 = 9.5.
            return Ledger.Mana(LEVITATE_COST).AddPercent(LedgerTag.Cast, 1f).Multiply(SlotCostFactor(_level));
        }

        /// <summary>
        /// The levitate's duration — <see cref="LEVITATE_SECONDS"/>, as a <see cref="Ledger.Duration"/>.
        /// </summary>
        public static Ledger LevitateDurationLedger()
        {
            return Ledger.Duration(LEVITATE_SECONDS).AddPercent(LedgerTag.Cast, 1f);
        }

        /// <summary>
        /// The mana a pull spends up front — 3 flat with a weight entry of 0.1 per kilogram, ramped by
        /// <c>SlotCostFactor</c>.
        /// </summary>
        public static Ledger PullManaLedger(float _mass, int _level)
        {
            var ledger = Ledger.Mana(PULL_COST_BASE).AddPercent(LedgerTag.Cast, 1f);
            if (_mass > 0f)
            {
                ledger.Add(LedgerTag.Weight, PULL_COST_PER_MASS * _mass);
            }
            return ledger.Multiply(SlotCostFactor(_level));
        }

        /// <summary>
        /// One gather sweep's upkeep ledger — 0.5 flat, ramped by the slot factor.
        /// </summary>
        public static Ledger GatherUpkeepLedger(int _level)
        {
            // One sweep's upkeep. For example, 0.5 at level 1, or 0.95 at level 10.
            return Ledger.Mana(GATHER_UPKEEP).AddPercent(LedgerTag.Upkeep, 1f).Multiply(SlotCostFactor(_level));
        }

        /// <summary>
        /// One orbit action's upkeep ledger, ramped by the slot factor.
        /// </summary>
        public static Ledger OrbitUpkeepLedger(int _count, float _totalMass, int _level)
        {
            return Ledger.Mana(GATHER_UPKEEP + OrbitUpkeepPerKg(_level)).Add(LedgerTag.Upkeep, OrbitUpkeep(_count, _totalMass, _level)).Multiply(SlotCostFactor(_level));
        }

        #region Geometry

        /// <summary>
        /// The point things are held at and flown to: <see cref="HOLD_DISTANCE"/> along the eyes
        /// facing.
        /// </summary>
        public static Vector3 HoldPoint(Vector3 _eyes, Vector3 _forward)
        {
            // The facing is normalized, so the hold point is 1.5 m out however long _forward is.
            return _eyes + (_forward.normalized * HOLD_DISTANCE);
        }

        /// <summary>
        /// The push's area box center — ahead of the caster, turned with the eyes' rotation.
        /// </summary>
        public static Vector3 AreaBoxCenter(Vector3 _unitPosition, Quaternion _eyesRotation)
        {
            // The full rotation applies, so looking down also tilts the box down.
            return _unitPosition + (_eyesRotation * AREA_BOX_CENTER_LOCAL);
        }

        /// <summary>
        /// Where the orbit ring is centered — <see cref="ORBIT_HEIGHT"/> above the caster.
        /// </summary>
        public static Vector3 OrbitCenter(Vector3 _unitPosition)
        {
            return _unitPosition + (Vector3.up * ORBIT_HEIGHT);
        }

        /// <summary>
        /// A magazine slot's offset from the ring's center: slots evenly spaced around the caster.
        /// </summary>
        /// <param name="_index">The slot, 0-based.</param>
        /// <param name="_count">The ring size.</param>
        /// <param name="_angleDegrees">The ring's turn.</param>
        public static Vector3 OrbitSlotOffset(int _index, int _count, float _angleDegrees)
        {
            // This guards the division by _count below, so an empty ring yields the center.
            if (_count <= 0)
            {
                return Vector3.zero;
            }

            // Slots sit 360/_count degrees apart. For example, with 4 slots and a turn of 0, slot
            // 1 is at 90°.
            var radians = (_angleDegrees + (360f * _index / _count)) * Mathf.Deg2Rad;
            // Sin on x and Cos on z put 0° on local +z, and angles increase toward +x. Slot 1 of
            // the example is at (1.5, 0, 0).
            return (new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians)) * ORBIT_RADIUS);
        }

        /// <summary>
        /// The ring's angle after one step, wrapped to 0..360.
        /// </summary>
        public static float AdvanceOrbitAngle(float _angle, float _delta)
        {
            // Repeat keeps the angle in [0, 360) even for a negative delta.
            return Mathf.Repeat(_angle + (ORBIT_DEGREES_PER_SECOND * _delta), 360f);
        }

        /// <summary>
        /// The ring's angle at a point in time. The wrap runs in double precision before the value
        /// is narrowed to float.
        /// </summary>
        public static float OrbitAngleAt(double _seconds)
        {
            // A long-running clock keeps its sub-degree precision in double. Wrapping after
            // narrowing to float would lose it.
            var degrees = (ORBIT_DEGREES_PER_SECOND * _seconds) % 360d;
            // The C# remainder takes the sign of the dividend, so negative times are moved into
            // [0, 360).
            if (degrees < 0d)
            {
                degrees += 360d;
            }

            var angle = (float)degrees;
            // The float narrowing can round a hair's-worth up to exactly 360 — keep the slot angle valid.
            return angle >= 360f ? 0f : angle;
        }

        /// <summary>
        /// <c>OrbitAngleAt</c> through the sim clock (<c>tick * deltaTime</c>).
        /// </summary>
        public static float OrbitAngleAtTick(int _tick, float _deltaTime)
        {
            // The tick is widened before the multiply, so large tick counts keep their precision.
            return OrbitAngleAt(_tick * (double)_deltaTime);
        }

        /// <summary>
        /// A magazine slot's world position — the ring center plus the slot's offset on the
        /// ring's current angle.
        /// </summary>
        public static Vector3 OrbitPosition(Vector3 _unitPosition, int _index, int _count, float _angleDegrees)
        {
            return OrbitCenter(_unitPosition) + OrbitSlotOffset(_index, _count, _angleDegrees);
        }

        /// <summary>
        /// The position between a captured tangible's two slot states: an orbiting side rides
        /// <paramref name="_orbit"/>, the other its own position, blended by <paramref name="_alpha"/>.
        /// Returns <c>false</c> when neither side is orbiting.
        /// </summary>
        public static bool OrbitHandover(
            bool _fromOrbiting,
            bool _toOrbiting,
            Vector3 _from,
            Vector3 _to,
            Vector3 _orbit,
            float _alpha,
            out Vector3 _position
        )
        {
            // This returns false when there is no orbit side to blend from or to, and the position
            // is then left at its default.
            if (!_fromOrbiting && !_toOrbiting)
            {
                _position = default;
                return false;
            }

            var from = _fromOrbiting ? _orbit : _from;
            var to = _toOrbiting ? _orbit : _to;
            // A thing leaving the orbit starts from the ring. A thing joining the orbit ends on
            // it.
            _position = Vector3.Lerp(from, to, _alpha);
            return true;
        }

        /// <summary>
        /// One flight step toward <paramref name="_target"/> at <see cref="PULL_FLIGHT_SPEED"/>.
        /// </summary>
        public static Vector3 StepFlight(Vector3 _position, Vector3 _target, float _delta, out bool _arrived)
        {
            // MoveTowards never overshoots, so the final step lands exactly on the target.
            var next = Vector3.MoveTowards(_position, _target, PULL_FLIGHT_SPEED * _delta);
            // This compares squared distances against a 0.1 m radius, so no square root is needed.
            _arrived = (next - _target).sqrMagnitude <= ARRIVE_DISTANCE * ARRIVE_DISTANCE;
            return next;
        }

        /// <summary>
        /// Metres along the ray to the nearest point of <paramref name="_point"/>.
        /// </summary>
        public static float AlongRay(Vector3 _eyes, Vector3 _forward, Vector3 _point)
        {
            // Points behind the eyes give a negative value.
            return Vector3.Dot(_point - _eyes, _forward.normalized);
        }

        /// <summary>
        /// Metres between a point and the nearest point of the aim ray — zero dead on axis.
        /// </summary>
        public static float RayOffset(Vector3 _eyes, Vector3 _forward, Vector3 _point)
        {
            var ray = _forward.normalized;
            // Clamping at 0 measures points behind the eyes from the eyes themselves, not from the
            // ray's backward extension.
            var along = Mathf.Max(0f, Vector3.Dot(_point - _eyes, ray));
            return Vector3.Distance(_point, _eyes + (ray * along));
        }

        #endregion Geometry
    }
}
