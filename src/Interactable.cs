/*
 * A networked physics prop that telekinesis can levitate, pull into flight, hold, orbit around a
 * holder and fire as a projectile. Its mode lives in the networked state flags, and only the state
 * authority changes them. ApplyPresentation turns the flags and visualScale into collider
 * enablement and local scale on every peer, each tick and each render. Static TickAll advances
 * timers on all spawned instances: it releases an object whose holder is gone, resolves a
 * collision recorded by OnCollisionEnter, and ends levitation or force when their end ticks are
 * due. RenderOrbit blends the drawn position between the orbit ring and the interpolated body when
 * orbiting starts or stops.
 */
using UnityEngine;
using System.Collections.Generic;
using Fusion;
using Fusion.Addons.Physics;

namespace chronicle
{
    public class Interactable : ChronicleObject
    {
        [Header("Interactions")]
        [SerializeField]
        private InteractionTypes allowedInteractions;

        [Networked] public InteractableState state { get; set; }
        [Networked] private NetworkId holder { get; set; }
        [Networked] private int levitateEndTick { get; set; }
        [Networked] private int forceEndTick { get; set; }
        [Networked] private float visualScale { get; set; }

        private Rigidbody rb;
        private Collider[] colliders;
        private bool initialIsKinematic;
        private Vector3 baseScale;
        private float largestDimension;
        /// <summary>
        /// Player credited with hits and refunds; set by TryLevitate, BeginFlight and Fire, and
        /// never cleared by Release.
        /// </summary>
        private PlayerRef? lastSource;
        /// <summary>
        /// Hit ledger used by collisions during force flight; Fire fills it from the payload or
        /// from a mass-based fallback.
        /// </summary>
        private LedgerResult impact;
        private PushPayload payload;
        /// <summary>
        /// Set by OnCollisionEnter and cleared by the next TickState. While it is set, further
        /// collisions are ignored, so one hit is resolved per tick.
        /// </summary>
        private bool pendingImpact;
        /// <summary>
        /// Networked id of the unit struck by the pending impact. TickState compares it with
        /// payload.steerTarget to decide the mana refund.
        /// </summary>
        private NetworkId pendingHitUnit;
        /// <summary>
        /// Position recorded on entering orbit, which HoldOrbitRest keeps the authority's body
        /// pinned to.
        /// </summary>
        private Vector3 orbitRest;
        private NetworkRigidbody3D networkBody;

        private NetworkBehaviour.PropertyReader<InteractableState> stateReader;
        private NetworkBehaviour.PropertyReader<NetworkId> holderReader;
        /// <summary>
        /// Stays false until Spawned has created the property readers, which keeps RenderOrbit from
        /// reading snapshots before then.
        /// </summary>
        private bool readersReady;
        /// <summary>
        /// Remains true while either interpolation snapshot has Orbiting, so the blend can finish
        /// after the flag has cleared.
        /// </summary>
        private bool drawingOrbit;
        private bool hasDrawnRing;
        private Vector3 lastRing;

        /// <summary>
        /// Cache for AnchorOf: the holder id last looked up and the anchor found for it.
        /// </summary>
        private NetworkId cachedHolder;
        private TelekinesisAnchor cachedAnchor;

        [Header("Force")]
        [SerializeField] private bool destroyAfterForce = true;
        [SerializeField] private bool killOnObstacleContact = true;

        /// <summary>
        /// The complement of None and -1 make the first ApplyPresentation see a change and write
        /// colliders and scale.
        /// </summary>
        private InteractableState appliedState = ~InteractableState.None;
        private float appliedScale = -1f;

        public PlayerRef? LastSource => lastSource;
        public Rigidbody body => rb;
        public float mass => rb != null ? rb.mass : 0f;
        public float largestSize => largestDimension;
        public bool isFree => TelekinesisRules.IsFree(state);

        /// <summary>
        /// Every spawned instance, added in Spawned and removed in Despawned; TickAll and ShiftAll
        /// iterate over it.
        /// </summary>
        public static readonly List<Interactable> All = new List<Interactable>();

        private bool isAuthority => Object != null && Object.IsValid && Object.HasStateAuthority;

        private void Awake()
        {
            rb              = GetComponent<Rigidbody>();
            networkBody     = GetComponent<NetworkRigidbody3D>();
            colliders       = GetComponentsInChildren<Collider>(true);
            initialIsKinematic = rb != null && rb.isKinematic;
            baseScale       = transform.localScale;

            // The largest dimension is the biggest axis of the union of all child renderer bounds
            // in world space, or zero when there are no renderers.
            Bounds bounds = new Bounds();
            bool first = true;
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (first) { bounds = r.bounds; first = false; }
                else bounds.Encapsulate(r.bounds);
            }
            largestDimension = first ? 0f
                : Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        }

        private void OnCollisionEnter(Collision _collision)
        {
            // Only the authority records hits, and only while Force is set and no earlier hit is
            // waiting for TickState.
            if (!isAuthority || pendingImpact) return;
            if ((state & InteractableState.Force) == 0) return;

            UnitBase unit = _collision.gameObject.GetComponentInParent<UnitBase>();
            if (unit != null)
            {
                // When Fire set no ledger, the hit falls back to the mass-based push ledger,
                // credited to lastSource.
                GameMode.QueueTickAction(unit, SkillEffect.OfHit(
                    null, impact ?? TelekinesisMath.PushImpactLedger(mass).Resolve(ModifierSet.Empty, SkillCategory.None), null),
                    lastSource, 1);
                // A unit without a valid network object leaves the id at default, so the refund
                // check in TickState fails.
                pendingHitUnit = unit.Object != null && unit.Object.IsValid ? unit.Object.Id : default;
            }
            // The flag is set for obstacles as well as units, so any contact ends the force flight
            // on the next tick.
            pendingImpact = true;
        }

        private void LateUpdate()
        {
            RenderOrbit();
        }

        public override void Spawned()
        {
            base.Spawned();
            All.Add(this);
            // The readers let RenderOrbit read state and holder from past snapshots rather than
            // from the current values.
            stateReader  = GetPropertyReader<InteractableState>(nameof(state));
            holderReader = GetPropertyReader<NetworkId>(nameof(holder));
            readersReady = true;
            drawingOrbit = false;
            hasDrawnRing = false;
            ApplyPresentation();
        }

        public override void Despawned(NetworkRunner _runner, bool _hasState)
        {
            All.Remove(this);
            readersReady = false;
            cachedAnchor = null;
            cachedHolder = default;
            base.Despawned(_runner, _hasState);
        }

        public override void FixedUpdateNetwork()
        {
            ApplyPresentation();
        }

        public override void Render()
        {
            ApplyPresentation();
        }

        public bool Allows(InteractionTypes _type) => (allowedInteractions & _type) != 0;
        /// <summary>
        /// Holder is only compared while the object is not free, so a stale holder id left on a
        /// free object never counts.
        /// </summary>
        public bool IsHeldBy(NetworkId _unit) => !isFree && holder == _unit;

        public bool TryLevitate(float _maxMass, int _endTick, PlayerRef? _source)
        {
            if (!isAuthority) return false;
            if (!TelekinesisRules.CanLevitate(Allows(InteractionTypes.Levitate), state, mass, _maxMass)) return false;

            // Levitation cancels force flight unless a hit is already pending, in which case Force
            // is left for TickState to resolve.
            if ((state & InteractableState.Force) != 0 && !pendingImpact)
            {
                state &= ~InteractableState.Force;
                forceEndTick = 0;
                pendingImpact = false;
                rb.useGravity = true;
            }

            MakeKinematic();
            // The body goes kinematic first and is then moved up half a unit, with the transform
            // and the body moved together.
            Teleport(rb.position + Vector3.up * 0.5f);

            state |= InteractableState.Levitate;
            levitateEndTick = _endTick;
            lastSource = _source;
            ApplyPresentation();
            return true;
        }

        public bool BeginFlight(NetworkId _holder, PlayerRef? _source)
        {
            if (!isAuthority || !Allows(InteractionTypes.Pull) || !TelekinesisRules.IsTakeable(state)) return false;

            // Assigning rather than OR-ing drops every other mode flag, including Levitate.
            state = InteractableState.InFlight;
            holder = _holder;
            levitateEndTick = 0;
            forceEndTick = 0;
            MakeKinematic();
            lastSource = _source;
            ApplyPresentation();
            return true;
        }

        public void BecomeHeld(NetworkId _holder)
        {
            if (!isAuthority) return;

            state = InteractableState.Held;
            holder = _holder;
            visualScale = 1f;
            rb.isKinematic = true;
            ApplyPresentation();
        }

        public void BecomeOrbiting(NetworkId _holder)
        {
            if (!isAuthority) return;

            state = InteractableState.Orbiting;
            holder = _holder;
            // Orbiting objects are drawn at a size-dependent scale; held ones return to full
            // scale.
            visualScale = TelekinesisMath.VisualScale(largestDimension);
            rb.isKinematic = true;
            orbitRest = transform.position;
            ApplyPresentation();
        }

        public void HoldOrbitRest()
        {
            if (!isAuthority) return;

            Vector3 last = transform.position;
            Vector3 simulated = rb.position;
            // The exact per-component compare snaps the transform and the body back only when
            // either has drifted from the recorded rest. MovePosition is then issued on every
            // call.
            if (last.x != orbitRest.x || last.y != orbitRest.y || last.z != orbitRest.z
                || simulated.x != orbitRest.x || simulated.y != orbitRest.y || simulated.z != orbitRest.z)
                Teleport(orbitRest);
            rb.MovePosition(orbitRest);
        }

        private void MakeKinematic()
        {
            // Velocity is cleared only while the body is still dynamic, before it is made
            // kinematic.
            if (!rb.isKinematic)
                rb.linearVelocity = Vector3.zero;
            rb.isKinematic = true;
        }

        public void Place(Vector3 _position)
        {
            if (!isAuthority) return;
            rb.MovePosition(_position);
        }

        public void Teleport(Vector3 _position)
        {
            if (!isAuthority) return;
            // Both are written so the transform and the simulated body agree at once, instead of
            // the body moving there over a step.
            rb.position = _position;
            transform.position = _position;
        }

        public void Release()
        {
            if (!isAuthority) return;

            // This must run before the fields below are reset, because it reads the Orbiting flag
            // and the holder.
            LeaveOrbitWhereSeen();

            state = InteractableState.None;
            holder = default;
            levitateEndTick = 0;
            forceEndTick = 0;
            visualScale = 1f;
            payload = default;
            rb.isKinematic = initialIsKinematic;
            rb.useGravity  = true;
            ApplyPresentation();
        }

        public bool Fire(Vector3 _velocity, int _endTick, PlayerRef? _source, in PushPayload _payload)
        {
            if (!isAuthority || !Allows(InteractionTypes.Force) || !TelekinesisRules.IsFireable(state)) return false;

            state = InteractableState.Force;
            holder = default;
            levitateEndTick = 0;
            forceEndTick = _endTick;
            visualScale = 1f;
            lastSource = _source;
            payload = _payload;
            // A payload without its own impact gets the mass-based push ledger, resolved with no
            // modifiers.
            impact = _payload.impact ?? TelekinesisMath.PushImpactLedger(mass).Resolve(ModifierSet.Empty, SkillCategory.None);
            pendingImpact = false;
            ApplyPresentation();

            // These are set after ApplyPresentation so the now-enabled body flies dynamically,
            // without gravity, until force ends.
            rb.isKinematic = false;
            rb.useGravity = false;
            rb.linearVelocity = _velocity;
            return true;
        }

        /// <summary>
        /// A zero end tick means no timer, so ShiftTicks leaves it alone. Example: levitateEndTick
        /// 500 shifted by 30 becomes 530.
        /// </summary>
        public static void ShiftAll(int _ticks)
        {
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i] != null)
                    All[i].ShiftTicks(_ticks);
        }

        private void ShiftTicks(int _ticks)
        {
            if (!isAuthority || _ticks <= 0) return;
            if (levitateEndTick > 0) levitateEndTick += _ticks;
            if (forceEndTick > 0) forceEndTick += _ticks;
        }

        public static void TickAll()
        {
            // Iterates backwards because TickState can destroy an object, and Despawned then
            // removes it from All.
            for (int i = All.Count - 1; i >= 0; i--)
                All[i].TickState();
        }

        private void TickState()
        {
            if (!isAuthority) return;

            int tick = (int)Runner.Tick;

            // An object that is held, orbiting or in flight whose holder no longer resolves is
            // released.
            if (!isFree && !Runner.TryFindObject(holder, out _))
            {
                Release();
                return;
            }

            if (pendingImpact)
            {
                pendingImpact = false;
                // The refund applies only when the payload carries a share and the struck unit is
                // the steer target. MarksmanRefund gets the share, the mana paid and the caster's
                // missing mana.
                if (payload.refundShare > 0f && pendingHitUnit.IsValid && pendingHitUnit == payload.steerTarget)
                {
                    UnitBase caster = FindUnit(payload.caster);
                    if (caster != null)
                        caster.GrantMana(TelekinesisMath.MarksmanRefund(payload.refundShare, payload.manaPaid, caster.missingMana));
                }
                pendingHitUnit = default;

                if ((state & InteractableState.Force) != 0)
                {
                    state &= ~InteractableState.Force;
                    forceEndTick = 0;

                    // Contact ends the force flight: the object is destroyed, or else it falls
                    // under gravity again.
                    if (killOnObstacleContact)
                    {
                        this.DestroyChronicleObject();
                        return;
                    }

                    rb.useGravity = true;
                }
            }

            // When levitation expires, the kinematic flag recorded in Awake is restored.
            if ((state & InteractableState.Levitate) != 0 && TelekinesisRules.IsDue(levitateEndTick, tick))
            {
                state &= ~InteractableState.Levitate;
                levitateEndTick = 0;
                rb.isKinematic = initialIsKinematic;
            }

            if ((state & InteractableState.Force) != 0)
            {
                // If the steer target stops resolving or fails SteerTargetHolds, the payload is
                // cleared. This drops steering and the refund for the rest of the flight.
                if (payload.steerTarget.IsValid)
                {
                    if (!Runner.TryFindObject(payload.steerTarget, out NetworkObject target) || target == null
                        || !TelekinesisRules.SteerTargetHolds(target.TryGetComponent(out UnitBase unit), unit == null || unit.InWorld))
                    {
                        payload = default;
                    }
                    else
                    {
                        Vector3 desired = TelekinesisMath.SteerAim(target.transform.position) - rb.position;
                        // Steering adjusts velocity only on a dynamic body, turning it toward the
                        // aim point within the payload's cone and rate.
                        if (!rb.isKinematic)
                            rb.linearVelocity = TelekinesisMath.Steer(
                                rb.linearVelocity, desired, payload.steerCone, payload.steerRate, Runner.DeltaTime);
                    }
                }
            }

            // At expiry the object stops, regains gravity, and is destroyed when destroyAfterForce
            // is set.
            if ((state & InteractableState.Force) != 0 && TelekinesisRules.IsDue(forceEndTick, tick))
            {
                state &= ~InteractableState.Force;
                forceEndTick = 0;
                payload = default;
                if (!rb.isKinematic)
                    rb.linearVelocity = Vector3.zero;
                rb.useGravity = true;

                if (destroyAfterForce)
                {
                    this.DestroyChronicleObject();
                    return;
                }
            }
        }

        private UnitBase FindUnit(NetworkId _id)
        {
            if (!_id.IsValid || Runner == null)
                return null;
            return Runner.TryFindObject(_id, out NetworkObject obj) ? obj.GetComponent<UnitBase>() : null;
        }

        private void LeaveOrbitWhereSeen()
        {
            if (!isAuthority || (state & InteractableState.Orbiting) == 0) return;

            TelekinesisAnchor anchor = AnchorOf(holder);
            // The angle is taken at the tick MatchFreeze reports, so the released object lands
            // where the ring was drawn.
            int orbitTick = MatchFreeze.OrbitTick((int)Runner.Tick);
            float angle = orbitTick == (int)Runner.Tick
                ? TelekinesisMath.OrbitAngleAtTick((int)Runner.Tick, Runner.DeltaTime)
                : TelekinesisMath.OrbitAngleAtTick(orbitTick, Runner.DeltaTime);
            Vector3 seen;
            // The object is moved only when the anchor reports an orbit position for it; otherwise
            // it stays where it is.
            if (anchor != null && anchor.TryGetOrbitPosition(Object.Id, angle, out seen))
                Teleport(seen);
        }

        private void RenderOrbit()
        {
            if (!readersReady || Object == null || !Object.IsValid || Runner == null || !Runner.IsRunning)
                return;
            // When the object is not orbiting and no blend is in progress, the snapshot work is
            // skipped.
            if ((state & InteractableState.Orbiting) == 0 && !drawingOrbit)
                return;

            NetworkBehaviourBuffer from = default, to = default;
            float alpha = default;
            if (!TryGetSnapshotsBuffers(out from, out to, out alpha))
            {
                drawingOrbit = false;
                return;
            }

            // The Orbiting flag is read from both interpolation snapshots, so drawing covers both
            // entering and leaving orbit.
            bool wasOrbiting = (from.Read(stateReader) & InteractableState.Orbiting) != 0;
            bool nowOrbiting = (to.Read(stateReader) & InteractableState.Orbiting) != 0;
            drawingOrbit = wasOrbiting || nowOrbiting;
            if (!drawingOrbit)
            {
                hasDrawnRing = false;
                return;
            }
            // The holder comes from the newer snapshot while orbiting, otherwise from the older
            // one, which still held it.
            NetworkId currentHolder = nowOrbiting ? to.Read(holderReader) : from.Read(holderReader);

            // When the anchor gives no position, the ring falls back to the last drawn ring, or
            // else to the current transform.
            Vector3 ringAt = hasDrawnRing ? lastRing : transform.position;
            TelekinesisAnchor anchor = AnchorOf(currentHolder);
            Vector3 seenRing;
            if (anchor != null && anchor.TryGetOrbitPosition(Object.Id, TelekinesisMath.OrbitAngleAt(MatchFreeze.OrbitTime(anchor.Object.RenderTime, Runner.DeltaTime)), out seenRing))
            {
                ringAt = seenRing;
                lastRing = seenRing;
                hasDrawnRing = true;
            }

            Vector3 fromBody = transform.position;
            Vector3 toBody = transform.position;
            NetworkBehaviourBuffer fromRb = default, toRb = default;
            float alphaRb = default;
            // Interpolated body positions are read only during a handover, when one snapshot is
            // not orbiting. Otherwise both stay at the current transform.
            if ((!wasOrbiting || !nowOrbiting) && networkBody != null
                && networkBody.TryGetSnapshotsBuffers(out fromRb, out toRb, out alphaRb))
            {
                fromBody = fromRb.ReinterpretState<NetworkRBData>().TRSPData.Position;
                toBody = toRb.ReinterpretState<NetworkRBData>().TRSPData.Position;
            }

            Vector3 add;
            // OrbitHandover uses alpha to decide whether to overwrite the drawn position, and
            // where.
            if (TelekinesisMath.OrbitHandover(wasOrbiting, nowOrbiting, fromBody, toBody, ringAt, alpha, out add))
                transform.position = add;
        }

        private TelekinesisAnchor AnchorOf(NetworkId _holder)
        {
            if (!_holder.IsValid || Runner == null)
                return null;
            // The cached anchor is reused while the holder id matches and its object is still
            // valid. A null result is cached too, but it forces a new lookup on the next call.
            if (_holder == cachedHolder && cachedAnchor != null
                && cachedAnchor.Object != null && cachedAnchor.Object.IsValid)
                return cachedAnchor;

            cachedHolder = _holder;
            cachedAnchor = Runner.TryFindObject(_holder, out NetworkObject o) && o != null
                ? o.GetComponent<TelekinesisAnchor>() : null;
            return cachedAnchor;
        }

        private void ApplyPresentation()
        {
            if (Object == null || !Object.IsValid) return;

            InteractableState s = state;
            // Colliders are toggled only when the state flags change, not on every tick or frame.
            if (s != appliedState)
            {
                bool collide = TelekinesisRules.CollidersEnabled(s);
                foreach (Collider col in colliders)
                    if (col != null) col.enabled = collide;
                appliedState = s;
            }

            float scale = TelekinesisRules.EffectiveScale(visualScale);
            // The scale is rewritten only on a real change. Example: an effective scale of 0.5
            // sets localScale to half the scale recorded in Awake.
            if (!Mathf.Approximately(scale, appliedScale))
            {
                transform.localScale = baseScale * scale;
                appliedScale = scale;
            }
        }
    }

    /// <summary>
    /// Flight data stored by Fire. The steer fields drive homing in TickState; caster, manaPaid and
    /// refundShare pay the refund when the steer target is hit; a null impact selects the
    /// mass-based ledger. Default values turn steering and the refund off.
    /// </summary>
    public readonly struct PushPayload
    {
        public readonly LedgerResult impact;
        public readonly NetworkId caster;
        public readonly NetworkId steerTarget;
        public readonly float steerCone;
        public readonly float steerRate;
        public readonly float manaPaid;
        public readonly float refundShare;

        public PushPayload(
            LedgerResult _impact,
            NetworkId _caster = default,
            NetworkId _steerTarget = default,
            float _steerCone = 0f,
            float _steerRate = 0f,
            float _manaPaid = 0f,
            float _refundShare = 0f)
        {
            impact = _impact;
            caster = _caster;
            steerTarget = _steerTarget;
            steerCone = _steerCone;
            steerRate = _steerRate;
            manaPaid = _manaPaid;
            refundShare = _refundShare;
        }
    }
}
