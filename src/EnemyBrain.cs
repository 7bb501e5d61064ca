/*
 * Each state-authority tick, the brain refreshes EnemySenses, picks a target, turns a snapshot of
 * the situation into the next EnemyState through EnemyFsm.Next, and then builds a fresh AiIntent
 * for that state: a one-off evade dash, a wander around the spawn point, or a throttled tactics
 * decision followed by steering and looking. Abilities are only queued through GameMode after the
 * same readiness checks the tactics input was built from, and Unstick runs last so it can add
 * jumps, repaths or a short detour to whatever movement was chosen. Rolls come from AiRandom keyed
 * by unit id, tick and a per-purpose salt. ShiftTicks moves every stored tick forward together
 * when hit-stop jumps the clock.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.AI;

using Fusion;

namespace chronicle {
/// <summary>
/// The enemy's senses, state machine and intent writer. One lives on every hostile unit.
///
/// Nothing here touches the simulation. It reads the level and the players, then writes
/// one AiIntent.
/// </summary>
[DefaultExecutionOrder(-100)]
public class EnemyBrain : NetworkBehaviour {
    /// <summary>
    /// Above this distance, or while kiting, the intent asks to run.
    /// </summary>
    public const float RUN_DISTANCE = 6f;
    /// <summary>
    /// Minimum seconds between two evades, measured from lastEvadeTick.
    /// </summary>
    public const float EVADE_COOLDOWN = 2f;
    /// <summary>
    /// An evade ends after this many seconds even if the dash is still running.
    /// </summary>
    public const float EVADE_MAX_SECONDS = 0.6f;
    /// <summary>
    /// Health fraction under which a nearby target (within LOW_HEALTH_DISTANCE) triggers an evade
    /// request on a due decision tick.
    /// </summary>
    public const float LOW_HEALTH = 0.25f;
    public const float LOW_HEALTH_DISTANCE = 3f;
    /// <summary>
    /// Seconds between new wander points while no target is held.
    /// </summary>
    public const float WANDER_SECONDS = 4f;
    /// <summary>
    /// How long a stuck-recovery detour overrides normal steering.
    /// </summary>
    public const float DETOUR_SECONDS = 2f;
    /// <summary>
    /// The target counts as fleeing when its flat velocity along the enemy-to-target direction
    /// exceeds this.
    /// </summary>
    public const float FLEE_SPEED = 1.5f;
    /// <summary>
    /// Kiting aims at a point this far from the current position, directly away from the target.
    /// </summary>
    public const float KITE_STEP = 4f;
    public const float STRAFE_PROBE = 1.5f;
    public const float EVADE_PROBE = 3f;
    /// <summary>
    /// Radius used to snap a position onto the NavMesh before probing; failing to snap counts as
    /// blocked.
    /// </summary>
    private const float MESH_PROBE = 2.5f;
    /// <summary>
    /// Strafing drifts inward or outward only when distance is more than this outside
    /// preferredRange.
    /// </summary>
    private const float RANGE_BAND = 0.5f;
    private const float LOOK_AHEAD = 5f;

    /// <summary>
    /// The salt is the only input that differs between rolls the same unit makes on the same tick.
    /// </summary>
    private const uint SALT_STRAFE = 0xB0710001;
    private const uint SALT_DODGE = 0xB0710002;
    private const uint SALT_TACTICS = 0xB0710003;
    private const uint SALT_AIM_YAW = 0xB0710004;
    private const uint SALT_AIM_PITCH = 0xB0710005;
    private const uint SALT_EVADE_SIDE = 0xB0710006;

    /// <summary>
    /// Network object id, used as the per-unit seed for every AiRandom roll.
    /// </summary>
    uint unitId => Object.Id.Raw;
    float delta { get { return Runner.DeltaTime; } }
    /// <summary>
    /// With no archetype the tuning is a default struct, so all its numeric fields read as zero.
    /// </summary>
    EnemyTuning tuning { get { return self.archetype == null ? default : self.archetype.tuning; } }

    UnitEnemy self;
    EnemySenses senses;
    EnemyNavigator navigator;
    StuckState stuck;

    EnemyState state;
    /// <summary>
    /// Last of Chase, Engage or Acquire seen before a transition, handed to the FSM so it can
    /// return there after Evade or Gated.
    /// </summary>
    EnemyState resumeState = EnemyState.Acquire;
    int stateEnterTick;
    /// <summary>
    /// Set on the first simulated tick; ShiftTicks ignores calls before it.
    /// </summary>
    bool started;
    Vector3 spawnPosition;

    UnitBase target;
    /// <summary>
    /// -1 means no target; distance stays at float.MaxValue and lineOfSight false while that holds.
    /// </summary>
    int targetId = -1;
    float distance = float.MaxValue;
    bool lineOfSight;

    /// <summary>
    /// Latest tactics result; Steer and Look keep using it between decisions.
    /// </summary>
    TacticChoice choice = new TacticChoice(EnemyAction.None, MoveMode.Approach, false);
    int nextDecisionTick;
    /// <summary>
    /// Always -1 or 1; rerolled on each decision and flipped when the chosen side is blocked.
    /// </summary>
    int strafeSide = 1;
    /// <summary>
    /// -1 means no threat reaction pending.
    /// </summary>
    int pendingThreatTick = -1;
    /// <summary>
    /// int.MinValue means never evaded; checked before subtracting so the cooldown maths cannot
    /// overflow.
    /// </summary>
    int lastEvadeTick = int.MinValue;
    /// <summary>
    /// Threat value from the previous tick, so only the first tick of a threat schedules a
    /// reaction.
    /// </summary>
    bool hadThreat;
    /// <summary>
    /// Shared by the evade and the Dash action, and copied into the intent on every Evade, Chase
    /// and Engage tick.
    /// </summary>
    Vector3 dashDirection;

    int nextWanderTick;
    Vector3? wanderPoint;
    /// <summary>
    /// Point picked by stuck recovery; used only while the tick is before detourUntilTick.
    /// </summary>
    Vector3? detour;
    int detourUntilTick;
    /// <summary>
    /// Reset each tick; Unstick only honours navigator jump requests for movement the navigator
    /// produced.
    /// </summary>
    bool steeredByNavigator;

    /// <summary>
    /// A solved push direction is held as the aim for its tick and the next one.
    /// </summary>
    int aimUntilTick = -1;
    Vector3 aimDirection;

    /// <summary>
    /// Same two-tick hold as the aim, but for a look point.
    /// </summary>
    int lookHoldUntilTick = -1;
    Vector3 lookHoldPoint;

    public EnemyState State => state;
    public UnitBase Target => target;

    /// <summary>
    /// The unit's hit-stop just absorbed ticks it never ran. Every tick this brain stored
    /// is about to go stale against a clock that has jumped forward, so shift them along
    /// with it rather than re-enter a decision window the player already swung through.
    /// </summary>
    public void ShiftTicks(int _ticks) {
        // Sentinel values (-1, int.MinValue, a zero detour tick) are left alone so they still mean
        // "none" after the shift.
        if (!HasStateAuthority || _ticks <= 0 || !started) return;

        stateEnterTick += _ticks;
        nextDecisionTick += _ticks;
        if (pendingThreatTick >= 0) pendingThreatTick += _ticks;
        if (lastEvadeTick != int.MinValue) lastEvadeTick += _ticks;
        nextWanderTick += _ticks;
        if (detourUntilTick > 0) detourUntilTick += _ticks;
        if (aimUntilTick >= 0) aimUntilTick += _ticks;
        if (lookHoldUntilTick >= 0) lookHoldUntilTick += _ticks;

        senses?.ShiftTicks(_ticks);
        // The navigator keeps time in seconds, so the tick count is converted; 3 ticks at a 1/60 s
        // step is 0.05 s.
        navigator?.ShiftSeconds(_ticks * delta);
    }

    /// <summary>
    /// Each instance gets its own senses and navigator, so no sensing or path state is shared
    /// between enemies.
    /// </summary>
    public override void Spawned() {
        self = GetComponent<UnitEnemy>();
        senses = new EnemySenses();
        navigator = new EnemyNavigator(transform);
    }

    public override void FixedUpdateNetwork() {
        // Only the state authority writes intent; other peers do nothing here.
        if (!HasStateAuthority || self == null) return;
        // While frozen the method returns before assigning, so self.intent keeps its last value.
        if (MatchFreeze.IsFrozen) return;

        int tick = (int)Runner.Tick;

        // The first live tick anchors wandering at the spawn position and lets a wander point be
        // picked immediately.
        if (!started) {
            started = true;
            spawnPosition = transform.position;
            stateEnterTick = tick;
            nextWanderTick = tick;
        }

        // A dead unit or one without stats enters Dead, gets an empty intent and skips sensing
        // entirely.
        if (self.statsDict == null || !self.IsAlive()) {
            Enter(EnemyState.Dead, tick);
            self.intent = default;
            return;
        }

        // Senses must refresh first because PickTarget reads its candidates, and PickTarget must
        // run before the FSM input reads distance and lineOfSight.
        senses.Refresh(self, tick);
        PickTarget(tick);

        // Evaluated against last tick's state, since Enter has not run yet.
        bool evade = EvadeRequested(tick);
        // stateElapsed is in seconds: 30 ticks in state at a 1/60 s step gives 0.5.
        FsmInput input = new FsmInput {
            state = state,
            resumeState = resumeState,
            stateElapsed = (tick - stateEnterTick) * delta,
            dead = false,
            gated = self.IsActionGated(ActionGate.Move),
            hasTarget = target != null,
            distance = distance,
            engageRange = tuning.engageRange,
            lineOfSight = lineOfSight,
            evadeRequested = evade,
            evadeDone = state == EnemyState.Evade && EvadeDone(tick),
        };
        EnemyState next = EnemyFsm.Next(input);
        // Recorded before Enter, so an Evade entered from Engage resumes Engage.
        if (state == EnemyState.Chase || state == EnemyState.Engage || state == EnemyState.Acquire)
            resumeState = state;
        Enter(next, tick);

        // Starting from default means any field a state does not set is cleared, not carried over.
        AiIntent intent = default;
        steeredByNavigator = false;

        switch (state) {
            case EnemyState.Spawn:
            case EnemyState.Gated:
                Look(ref intent, tick);
                break;
            case EnemyState.Evade:
                // The evade ability is queued only on the entry tick; later Evade ticks just keep
                // sending the same dash direction.
                if (tick == stateEnterTick) intent.action = DispatchEvade();
                intent.dashDirection = dashDirection;
                Look(ref intent, tick);
                break;
            case EnemyState.Acquire:
                Wander(ref intent, tick);
                break;
            case EnemyState.Chase:
            case EnemyState.Engage:
                if (target != null) {
                    // Between decisions the action stays None while steering and looking follow
                    // the last choice.
                    if (tick >= nextDecisionTick) intent.action = Decide(tick);
                    intent.dashDirection = dashDirection;
                    Steer(ref intent, tick);
                    intent.run = distance > RUN_DISTANCE || choice.move == MoveMode.Kite;
                    Look(ref intent, tick);
                }
                break;
        }

        // Runs in every live state; with no movement set, wanting is false.
        Unstick(ref intent, tick);
        self.intent = intent;
    }

    /// <summary>
    /// Keeps the current target unless TargetSelection switches, and drops the id to -1 if it no
    /// longer resolves to a player.
    /// </summary>
    void PickTarget(int _tick) {
        int previous = targetId;
        targetId = TargetSelection.Pick(senses.candidates, targetId, senses.lastAttackerId, senses.secondsSinceHit);
        target = targetId >= 0 ? senses.PlayerById(targetId) : null;
        if (target == null) targetId = -1;
        senses.Focus(target);

        if (target != null) {
            distance = Vector3.Distance(transform.position, target.transform.position);
            lineOfSight = senses.LineOfSight(target);
        } else {
            distance = float.MaxValue;
            lineOfSight = false;
        }

        // Only acquiring or switching to a target delays the next decision; losing one does not.
        if (targetId != previous && targetId >= 0) DelayDecision(_tick);
    }

    /// <summary>
    /// Only ever pushes nextDecisionTick later, and waits at least one tick even with zero
    /// reactionTime.
    /// </summary>
    void DelayDecision(int _tick) {
        float seconds = Mathf.Max(tuning.reactionTime, delta);
        nextDecisionTick = Mathf.Max(nextDecisionTick, _tick + TelekinesisMath.SecondsToTicks(seconds, delta));
    }

    /// <summary>
    /// Tactics are chosen, the move is adjusted for Chase, a fresh strafe side is rolled, and the
    /// action is dispatched; the next decision is scheduled from what actually went out.
    /// </summary>
    EnemyAction Decide(int _tick) {
        EnemyArchetype archetype = self.archetype;
        if (archetype == null) return EnemyAction.None;

        UnitBase second = SecondTarget();
        TacticsInput tactics = BuildTacticsInput(archetype, second, _tick);
        choice = Tactics.For(archetype.id, tactics);
        // Strafing only makes sense once engaged, so Chase keeps closing in instead.
        if (state == EnemyState.Chase && choice.move == MoveMode.Strafe) choice.move = MoveMode.Approach;

        strafeSide = AiRandom.Value01(unitId, _tick, SALT_STRAFE) < 0.5f ? -1 : 1;

        EnemyAction executed = Dispatch(archetype, second, _tick);

        float interval = tuning.decisionInterval;
        // A cast stretches the wait to at least aggression: decisionInterval 0.5 and aggression
        // 1.2 give 1.2 s after an executed action, 0.5 s after none.
        if (executed != EnemyAction.None) interval = Mathf.Max(interval, tuning.aggression);
        nextDecisionTick = _tick + TelekinesisMath.SecondsToTicks(Mathf.Max(interval, delta), delta);
        return executed;
    }

    /// <summary>
    /// Called only from Decide, which only runs in Chase or Engage with a target set, so target is
    /// non-null here.
    /// </summary>
    TacticsInput BuildTacticsInput(EnemyArchetype _a, UnitBase _second, int _tick) {
        Vector3 toTarget = Flat(target.transform.position - transform.position);
        Vector3 velocity = Flat(senses.targetVelocity);
        TelekinesisAnchor anchor = self.telekinesis;

        return new TacticsInput {
            distance = distance,
            lineOfSight = lineOfSight,
            targetFleeing = toTarget.sqrMagnitude > 1e-6f && Vector3.Dot(velocity, toTarget.normalized) > FLEE_SPEED,
            targetStunned = target.IsActionGated(ActionGate.Move),

            lightReady = Ready(EnemySkillRole.LightAttack),
            heavyReady = Ready(EnemySkillRole.HeavyAttack),
            dashReady = Ready(EnemySkillRole.Dash),
            pullReady = Ready(EnemySkillRole.Pull),
            levitateReady = Ready(EnemySkillRole.Levitate),
            pushReady = Ready(EnemySkillRole.Push),

            ammo = senses.ammo,
            stonesInLevitateBox = senses.stonesInLevitateBox,
            stoneUnderAim = senses.stoneUnderAim,
            knownStoneCluster = senses.nearestStone != null,
            stoneNearTarget = senses.nearestStone != null && Flat(senses.nearestStone.Value - target.transform.position).magnitude < 6f,
            stoneInPullRange = StoneInPullRange(_a),

            pullPossible = PullPossible(_a),
            orbitOn = ToggleOn(_a, EnemySkillRole.Orbit),
            gatherOn = ToggleOn(_a, EnemySkillRole.Gather),
            orbitHasRoom = anchor != null && anchor.HasOrbitRoom(),

            manaFraction = ManaFraction(),
            playersWithin4m = senses.playersWithin4m,
            hasSecondTarget = _second != null,
            roll01 = AiRandom.Value01(unitId, _tick, SALT_TACTICS),
            tuning = tuning,
        };
    }

    // ------------------------------------------------------------------------- evade

    /// <summary>
    /// Reactive dodging. Low health near the player and an incoming swing both want it,
    /// and only when the archetype's dodgeChance roll says a fighter evades this swing.
    /// One threat seeds one roll: the first tick it appears records a pending evade, and
    /// the due tick rolls against that record rather than re-reading the threat, so the
    /// missing threat an Evade leaves behind never rolls a second time.
    /// </summary>
    bool EvadeRequested(int _tick) {
        // A threat schedules one reaction on its first tick, reactionTime later, and also pushes
        // back the next decision.
        bool threat = senses.threatSwing || senses.threatProjectile;
        if (threat && !hadThreat && pendingThreatTick < 0) {
            pendingThreatTick = _tick + TelekinesisMath.SecondsToTicks(Mathf.Max(tuning.reactionTime, delta), delta);
            DelayDecision(_tick);
        }
        hadThreat = threat;

        bool requested = false;
        if (pendingThreatTick >= 0 && _tick >= pendingThreatTick) {
            // The pending record is cleared before the checks below, so a failed cooldown,
            // readiness or dodge roll is not retried for the same threat.
            pendingThreatTick = -1;
            requested = true;
        } else if (_tick >= nextDecisionTick && target != null && distance < LOW_HEALTH_DISTANCE && HealthFraction() < LOW_HEALTH) {
            requested = true;
        }
        if (!requested) return false;

        bool engaged = state == EnemyState.Chase || state == EnemyState.Engage;
        if (!engaged) return false;
        // Example: 100 ticks since the last evade at 1/60 s is about 1.67 s, under 2, so the
        // request is dropped.
        if (lastEvadeTick != int.MinValue && (_tick - lastEvadeTick) * delta < EVADE_COOLDOWN) return false;

        if (!Ready(EnemySkillRole.Dash)) return false;

        return AiRandom.Value01(unitId, _tick, SALT_DODGE) < tuning.dodgeChance;
    }

    /// <summary>
    /// The dash must actually have begun before it can be seen to have ended.
    /// </summary>
    bool EvadeDone(int _tick) {
        int held = _tick - stateEnterTick;
        if (held * delta >= EVADE_MAX_SECONDS) return true;
        // the dash must actually have begun before it can be seen to have ended
        return held >= 2 && !self.isDashing;
    }

    EnemyAction DispatchEvade() {
        // The vector points from the enemy to the target (or along the eyes with no target) and is
        // only a reference axis for the sidestep.
        Vector3 away = target != null
            ? Flat(target.transform.position - transform.position)
            : Flat(self.eyes.forward);
        if (away.sqrMagnitude < 1e-6f) away = transform.forward;
        away.Normalize();

        float side = AiRandom.Value01(unitId, (int)Runner.Tick, SALT_EVADE_SIDE) < 0.5f ? -1f : 1f;
        // A sidestep perpendicular to that axis, on a randomly rolled side.
        Vector3 direction = Vector3.Cross(Vector3.up, away) * side;
        // If the sidestep would leave the mesh, the enemy backs straight away from the target
        // instead.
        if (Blocked(transform.position, direction, EVADE_PROBE)) direction = -away;

        dashDirection = direction;
        lastEvadeTick = (int)Runner.Tick;

        return Cast(EnemySkillRole.Dash) ? EnemyAction.Dash : EnemyAction.None;
    }

    // ---------------------------------------------------------------------- state

    void Enter(EnemyState _next, int _tick) {
        // Re-entering the current state is a no-op, so stateEnterTick and per-state resets only
        // happen on a real change.
        if (_next == state) return;
        EnemyState previous = state;
        state = _next;
        stateEnterTick = _tick;

        switch (_next) {
            case EnemyState.Chase:
                // Coming from Acquire, any stale tactics are dropped; returning from Evade or
                // Gated keeps the current choice.
                if (previous == EnemyState.Acquire) choice = new TacticChoice(EnemyAction.None, MoveMode.Approach, false);
                break;
            case EnemyState.Acquire:
                choice = new TacticChoice(EnemyAction.None, MoveMode.Approach, false);
                // Acquire clears navigation and makes Wander pick a point on the same tick.
                navigator.Clear();
                wanderPoint = null;
                nextWanderTick = _tick;
                break;
            case EnemyState.Dead:
                navigator.Clear();
                stuck = default;
                break;
        }
    }

    // -------------------------------------------------------------------- steering

    void Steer(ref AiIntent _intent, int _tick) {
        // An active detour wins over tactics while it still produces movement; once it yields zero
        // or expires it is discarded.
        Vector3 from = transform.position;
        float now = _tick * delta;

        if (detour != null && _tick < detourUntilTick) {
            navigator.SetDestination(detour.Value, now);
            _intent.moveDirection = navigator.Steer(from);
            steeredByNavigator = navigator.HasPath;
            if (_intent.moveDirection != Vector3.zero) return;
        }
        detour = null;
        steeredByNavigator = false;

        switch (choice.move) {
            case MoveMode.Approach:
                _intent.moveDirection = NavigateTo(target.transform.position, now);
                break;
            case MoveMode.Strafe:
                _intent.moveDirection = StrafeDirection();
                break;
            case MoveMode.Kite:
                _intent.moveDirection = NavigateTo(from + AwayFromTarget() * KITE_STEP, now);
                break;
            case MoveMode.Reposition:
                // With no known stone, repositioning falls back to approaching the target.
                _intent.moveDirection = NavigateTo(senses.nearestStone ?? target.transform.position, now);
                break;
            default:
                _intent.moveDirection = Vector3.zero;
                break;
        }
    }

    /// <summary>
    /// Returns zero when no path exists, and marks movement as navigator-driven only when one does.
    /// </summary>
    Vector3 NavigateTo(Vector3 _to, float _now) {
        navigator.SetDestination(_to, _now);
        if (!navigator.HasPath) return Vector3.zero;
        steeredByNavigator = true;
        return navigator.Steer(transform.position);
    }

    /// <summary>
    /// Sideways around the target, checked against the level. A side that would walk the
    /// body into geometry is never used; if both are blocked it stops rather than grinds.
    /// </summary>
    Vector3 StrafeDirection() {
        Vector3 from = transform.position;
        // Off the mesh there is nothing to probe against, so the enemy stands still.
        if (!NavMesh.SamplePosition(from, out _, MESH_PROBE, NavMesh.AllAreas)) return Vector3.zero;

        Vector3 toTarget = Flat(target.transform.position - from);
        if (toTarget.sqrMagnitude < 1e-6f) return Vector3.zero;
        toTarget.Normalize();

        Vector3 side = Vector3.Cross(Vector3.up, toTarget) * strafeSide;
        if (Blocked(from, side, STRAFE_PROBE)) {
            // The flipped side persists until the next decision rerolls it.
            strafeSide = -strafeSide;
            side = -side;
            if (Blocked(from, side, STRAFE_PROBE)) return Vector3.zero;
        }

        // drift in or out so the strafe keeps to the preferred range
        float preferred = tuning.preferredRange;
        // Example: preferredRange 5 and distance 6 adds half the inward axis, turning the strafe
        // about 27 degrees toward the target before normalising.
        if (distance > preferred + RANGE_BAND) side += toTarget * 0.5f;
        else if (distance < preferred - RANGE_BAND) side -= toTarget * 0.5f;

        return Flat(side).normalized;
    }

    /// <summary>
    /// Only moves while no target is held, heading to a point near the spawn position that is
    /// repicked every WANDER_SECONDS.
    /// </summary>
    void Wander(ref AiIntent _intent, int _tick) {
        if (target != null) return;

        if (_tick >= nextWanderTick) {
            nextWanderTick = _tick + TelekinesisMath.SecondsToTicks(WANDER_SECONDS, delta);
            // A failed pick leaves no point, so the enemy idles until the next repick.
            wanderPoint = navigator.TryPickNearbyPoint(spawnPosition, unitId, _tick, out Vector3 picked) ? picked : (Vector3?)null;
        }

        if (wanderPoint != null) _intent.moveDirection = NavigateTo(wanderPoint.Value, _tick * delta);
        _intent.run = false;
        // Wandering looks ahead along its walking direction.
        if (_intent.moveDirection != Vector3.zero && self.eyes != null) {
            _intent.lookTarget = self.eyes.position + _intent.moveDirection * LOOK_AHEAD;
            _intent.hasLookTarget = true;
        }
    }

    /// <summary>
    /// Colliders stick in movement: a tower rim the nav path steered into, a corner the
    /// planar walk has to be walked back out of, a player body in the way. A dashing
    /// enemy is never counted as wanting to move.
    /// </summary>
    void Unstick(ref AiIntent _intent, int _tick) {
        // Only navigator-driven movement may ask for the navigator's jump; StuckDetector escalates
        // through jump, repath and new point.
        bool wanting = _intent.moveDirection != Vector3.zero && !self.isDashing;

        if (wanting && steeredByNavigator && navigator.WantsJump) _intent.jump = true;

        switch (StuckDetector.Step(ref stuck, transform.position, delta, wanting)) {
            case StuckAction.Jump:
                _intent.jump = true;
                break;
            case StuckAction.Repath:
                navigator.ForceRepath();
                break;
            case StuckAction.NewPoint:
                // The detour is picked around the current position, not the spawn, and forces a
                // fresh path to it.
                if (navigator.TryPickNearbyPoint(transform.position, unitId, _tick, out Vector3 picked)) {
                    detour = picked;
                    detourUntilTick = _tick + TelekinesisMath.SecondsToTicks(DETOUR_SECONDS, delta);
                    navigator.ForceRepath();
                }
                break;
        }
    }

    // -------------------------------------------------------------------- looking

    void Look(ref AiIntent _intent, int _tick) {
        // Priority: held push aim, then held look point, then a stone when repositioning or told
        // to look at one, then the target's chest.
        if (_tick <= aimUntilTick) {
            _intent.hasAimDirection = true;
            _intent.aimDirection = aimDirection;
            return;
        }

        if (_tick <= lookHoldUntilTick) {
            _intent.hasLookTarget = true;
            _intent.lookTarget = lookHoldPoint;
            return;
        }

        // Stone watching only applies in Chase or Engage, so Spawn, Gated and Evade fall through
        // to the target.
        if ((choice.move == MoveMode.Reposition || choice.lookAtStone) && senses.nearestStone != null
            && (state == EnemyState.Chase || state == EnemyState.Engage)) {
            _intent.hasLookTarget = true;
            _intent.lookTarget = (Vector3)senses.nearestStone;
            return;
        }

        if (target != null) {
            _intent.hasLookTarget = true;
            _intent.lookTarget = EnemySenses.Chest(target);
        }
    }

    /// <summary>
    /// Held through the next tick, matching the push aim hold.
    /// </summary>
    void HoldLook(Vector3 _point, int _tick) {
        lookHoldPoint = _point;
        lookHoldUntilTick = _tick + 1;
    }

    // --------------------------------------------------------------------- action

    /// <summary>Whether the chosen ability went out this tick. A failed dispatch must not reach the caller, or the decision interval is charged for an ability that never cast.</summary>
    EnemyAction Dispatch(EnemyArchetype _a, UnitBase _second, int _tick) {
        // Returns the action only when its cast was queued, so Decide charges the longer interval
        // only for real casts.
        switch (choice.action) {
            case EnemyAction.LightAttack:
                return Cast(EnemySkillRole.LightAttack) ? choice.action : EnemyAction.None;
            case EnemyAction.HeavyAttack:
                return Cast(EnemySkillRole.HeavyAttack) ? choice.action : EnemyAction.None;
            case EnemyAction.Dash:
                // Kiting dashes away from the target; any other move dashes toward it.
                dashDirection = choice.move == MoveMode.Kite ? AwayFromTarget() : -AwayFromTarget();
                return Cast(EnemySkillRole.Dash) ? choice.action : EnemyAction.None;
            case EnemyAction.Pull:
                // Pulling needs a stone under aim; the look is held on it so the cast faces it.
                if (senses.aimStone == null) return EnemyAction.None;
                HoldLook(senses.aimStone.transform.position, _tick);
                return Cast(EnemySkillRole.Pull) ? choice.action : EnemyAction.None;
            case EnemyAction.Levitate:
                HoldLook(self.eyes.position + self.eyes.forward * LOOK_AHEAD, _tick);
                return Cast(EnemySkillRole.Levitate) ? choice.action : EnemyAction.None;
            case EnemyAction.Push:
                // The second target is used only when tactics asked for it and one exists within
                // range.
                return DispatchPush(choice.atSecondTarget && _second != null ? _second : target, _tick);
            case EnemyAction.OrbitOn: return Toggle(_a, EnemySkillRole.Orbit, true) ? choice.action : EnemyAction.None;
            case EnemyAction.OrbitOff: return Toggle(_a, EnemySkillRole.Orbit, false) ? choice.action : EnemyAction.None;
            case EnemyAction.GatherOn: return Toggle(_a, EnemySkillRole.Gather, true) ? choice.action : EnemyAction.None;
            case EnemyAction.GatherOff: return Toggle(_a, EnemySkillRole.Gather, false) ? choice.action : EnemyAction.None;
        }
        return EnemyAction.None;
    }

    /// <summary>
    /// Solves a leading aim from the shot origin, re-solves from the orbit hold point when the
    /// stone orbits, and casts only if the path to the aim distance is clear.
    /// </summary>
    EnemyAction DispatchPush(UnitBase _at, int _tick) {
        // Push derives its speed from the slot level, so the solver is told the speed the
        // cast will actually reach.
        Skill push = self.SkillAt(self.archetype.SlotOf(EnemySkillRole.Push));
        if (push != null && senses.shotOrigin != null && _at != null && self.eyes != null) {
            Vector3 aimPoint = EnemySenses.Chest(_at);
            Vector3 targetVelocity = senses.VelocityOf(_at);
            float shotSpeed = TelekinesisMath.PushSpeed(TelekinesisMath.SlotLevel(push, self.perksDict));
            float yawError = AiRandom.Value01(unitId, _tick, SALT_AIM_YAW);
            float pitchError = AiRandom.Value01(unitId, _tick, SALT_AIM_PITCH);

            Vector3 origin = (Vector3)senses.shotOrigin;
            bool solved = AimSolver.Solve(origin, aimPoint, targetVelocity, shotSpeed, delta, tuning.leadSkill, tuning.aimError, yawError, pitchError, out Vector3 dir);

            // an orbited stone answers from the hold point, not the author
            if (solved && senses.shotFromOrbit) {
                // The hold point depends on the first solved direction, so the second solve
                // refines from where the stone actually sits.
                origin = TelekinesisMath.HoldPoint(self.eyes.position, dir);
                solved = AimSolver.Solve(origin, aimPoint, targetVelocity, shotSpeed, delta, tuning.leadSkill, tuning.aimError, yawError, pitchError, out dir);
            }

            if (solved && EnemySenses.IsClear(self, origin, origin + dir * Vector3.Distance(origin, aimPoint), _at, null) && Cast(EnemySkillRole.Push)) {
                aimDirection = dir;
                aimUntilTick = _tick + 1;
                return EnemyAction.Push;
            }
        }

        // No clear shot: a stone on the way there is the better move.
        choice.action = EnemyAction.None;
        choice.move = senses.nearestStone != null ? MoveMode.Reposition : MoveMode.Approach;
        return EnemyAction.None;
    }

    /// <summary>
    /// Queues the skill for the tick only after the full readiness check.
    /// </summary>
    bool Cast(EnemySkillRole _role) {
        EnemyArchetype a = self.archetype;
        Skill skill = a == null ? null : self.SkillAt(a.SlotOf(_role));
        if (skill == null || !Ready(skill)) return false;

        GameMode.QueueTickAction(self, skill, 1);
        return true;
    }

    /// <summary>
    /// Does nothing if the toggle is already in the wanted state; turning on respects the cast gate
    /// and global cooldown, turning off does not.
    /// </summary>
    bool Toggle(EnemyArchetype _a, EnemySkillRole _role, bool _on) {
        int slot = _a.SlotOf(_role);
        Skill skill = self.SkillAt(slot);
        if (skill == null || self.IsToggleActive(slot) == _on) return false;
        if (_on && (self.IsActionGated(ActionGate.Cast) || self.globalCooldownUntil > Runner.SimulationTime)) return false;

        GameMode.QueueSkillToggle(self, skill, slot, 0);
        return true;
    }

    // ------------------------------------------------------------------ readiness

    bool Ready(EnemySkillRole _role) {
        EnemyArchetype a = self.archetype;
        return a != null && Ready(self.SkillAt(a.SlotOf(_role)));
    }

    bool Ready(Skill _skill) {
        // ReadyExceptCanCast runs first, so a null skill is rejected before CanCast or CanAfford
        // are called on it.
        return ReadyExceptCanCast(_skill) && _skill.CanCast(self) && _skill.CanAfford(self);
    }

    /// <summary>
    /// Everything `Ready` checks bar `CanCast`.
    /// </summary>
    bool ReadyExceptCanCast(Skill _skill) {
        if (_skill == null || self.IsActionGated(ActionGate.Cast)) return false;
        if (self.globalCooldownUntil > Runner.SimulationTime) return false;
        return !self.IsCategoryCooldownBlocked(_skill.definition.cooldownCategory);
    }

    bool ToggleOn(EnemyArchetype _a, EnemySkillRole _role) {
        int slot = _a.SlotOf(_role);
        // A missing slot or skill reads as already on, so tactics never try to switch on something
        // the unit lacks.
        return slot < 0 || self.SkillAt(slot) == null || self.IsToggleActive(slot);
    }

    /// <summary>
    /// Compares squared distance to the pull range at the skill's slot level, measured from the
    /// eyes to the stone's centre of mass, then requires a clear line.
    /// </summary>
    bool StoneInPullRange(EnemyArchetype _a) {
        Skill pull = self.SkillAt(_a.SlotOf(EnemySkillRole.Pull));
        Interactable stone = senses.nearestStoneObject;
        if (pull == null || self.eyes == null || stone == null) return false;

        Vector3 origin = self.eyes.position;
        Vector3 point = stone.body != null ? stone.body.worldCenterOfMass : stone.transform.position;
        float range = TelekinesisMath.PullRange(TelekinesisMath.SlotLevel(pull, self.perksDict));
        return (point - origin).sqrMagnitude <= range * range && EnemySenses.IsClear(self, origin, point, null, stone);
    }

    /// <summary>
    /// Skips CanCast but requires a free flight slot in the telekinesis anchor; a null pull skill
    /// short-circuits before CanAfford.
    /// </summary>
    bool PullPossible(EnemyArchetype _a) {
        Skill pull = self.SkillAt(_a.SlotOf(EnemySkillRole.Pull));
        return ReadyExceptCanCast(pull)
            && self.telekinesis != null
            && self.telekinesis.HasFreeFlightSlot()
            && pull.CanAfford(self);
    }

    float ManaFraction() { return Fraction(BaseStatID.Mana); }
    float HealthFraction() { return Fraction(BaseStatID.Health); }

    float Fraction(BaseStatID _id) {
        IStatResource stat = self.GetUnitStat<IStatResource>((int)_id);
        // A max of zero or NaN reads as 0, so a unit without a health stat counts as below
        // LOW_HEALTH.
        return stat == null || !(stat.max > 0f) ? 0f : stat.current / stat.max;
    }

    /// <summary>
    /// Picks the nearest non-target player within 4 units; it reads senses.players by candidate
    /// index, so the two lists share ordering.
    /// </summary>
    UnitBase SecondTarget() {
        UnitBase best = null;
        float bestRange = 4f;

        IReadOnlyList<TargetCandidate> cs = senses.candidates;
        for (int i = 0; i < cs.Count; i++) {
            UnitBase p = senses.players[i];
            if (p == target) continue;
            float d = cs[i].distance;
            if (d > bestRange) continue;
            best = p;
            bestRange = d;
        }
        return best;
    }

    Vector3 AwayFromTarget() {
        Vector3 away = target != null ? Flat(transform.position - target.transform.position) : -Flat(transform.forward);
        // A zero-length flat vector falls back to backing off along -forward.
        return away.sqrMagnitude > 1e-6f ? away.normalized : -transform.forward;
    }

    // ---------------------------------------------------------------- world probes

    static bool Blocked(Vector3 _from, Vector3 _dir, float _distance) {
        if (!NavMesh.SamplePosition(_from, out NavMeshHit near, MESH_PROBE, NavMesh.AllAreas)) return true;
        return NavMesh.Raycast(near.position, near.position + _dir * _distance, out _, NavMesh.AllAreas);
    }

    /// <summary>
    /// Drops the vertical component without renormalising.
    /// </summary>
    static Vector3 Flat(Vector3 _v) { return new Vector3(_v.x, 0f, _v.z); }
}
}
