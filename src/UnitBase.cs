/*
 * A networked character unit built on Photon Fusion. The state authority writes its replicated
 * combat state (cooldown deadlines, dash, status slots, toggle mask, attack, cast and hit
 * counters, and vitals), and every peer's Render reads that state to drive the Animator, sounds
 * and weapon and status visuals. Stats live in statsDict, and ReplaceBaseStats swaps health, mana
 * and stamina for resources backed by the networked vital fields. Per-tick methods such as
 * StatusTick, ExecuteToggles, ExecuteRun and RegenerationTick are invoked from outside. Damage
 * enters through ApplyDamage and XP flows through ReportActivity and GrantXP. Register is
 * protected and must be called by a subclass, while Unregister runs from both Despawned and
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using Fusion;
using Fusion.Addons.KCC;
using chronicle.UI;
using UnityEngine;
using UnityEngine.Serialization;

namespace chronicle
{
  public class UnitBase : NetworkBehaviour
  {
    // --- POIs ---
    [Header("POI")]
    public Transform eyes;
    public Transform spellSpawn;
    [FormerlySerializedAs("weaponSpawn")]
    public Transform weaponSpawnRight;
    public Transform weaponSpawnLeft;
    public UI_UnitPlate plate;

    // --- Config ---
    [Header("Config")]
    public bool canEarnXP;

    // --- Variables ---
    protected Rigidbody rb;
    protected CharacterController cc;
    protected KCC kcc;

    /// <summary>
    /// Simulation-time deadlines indexed by (int)CooldownCategory; with capacity 3, categories must
    /// map to 0..2, and ShiftTicks walks exactly these three entries.
    /// </summary>
    [Networked][Capacity(3)] public NetworkArray<float> categoryCooldownUntil { get; }
    /// <summary>
    /// Length of the last cooldown set per category, used only as the denominator when
    /// CooldownProgress reports how far the bar has drained.
    /// </summary>
    [Networked][Capacity(3)] public NetworkArray<float> categoryCooldownDuration { get; }
    /// <summary>
    /// Global cooldown deadline in simulation seconds; SetGlobalCooldown writes it together with
    /// globalCooldownDuration.
    /// </summary>
    [Networked] public float globalCooldownUntil { get; set; }
    [Networked] protected float globalCooldownDuration { get; set; }

    /// <summary>
    /// Parameters of the current or last dash; dashSpeed and the Render-side dash check read them
    /// after dashEndTime has been set by StartDash.
    /// </summary>
    [Networked] public DashInfo dashInfo { get; protected set; }
    [Networked] public Vector3 dashDirection { get; protected set; }
    [Networked] public float dashEndTime { get; protected set; }
    /// <summary>
    /// Counts dashes started while airborne, incremented only on the state authority, and reset to
    /// 0 by FixedUpdateNetwork once the unit is grounded; CanStartDash compares it to
    /// maxAirRepeats.
    /// </summary>
    [Networked] public byte airDashesUsed { get; protected set; }

    /// <summary>
    /// Bit i is set exactly while activeToggleSkills[i] holds a skill (SetToggle keeps both in
    /// step); a long has 64 bits, matching MAX_TOGGLE_SLOTS.
    /// </summary>
    [Networked] public long activeToggleMask { get; set; }
    /// <summary>
    /// Status slots; a default StatusNetworked is an empty slot, which is what RemoveStatus writes
    /// back.
    /// </summary>
    [Networked][Capacity(MAX_STATUS_SLOTS)] public NetworkArray<StatusNetworked> statusEffects { get; }
    /// <summary>
    /// Byte counter stamped into each new status placement as instanceId; it wraps from 255 back to
    /// 0.
    /// </summary>
    [Networked] private byte statusInstanceCounter { get; set; }

    /// <summary>
    /// Render plays an attack whenever this differs from lastAttackCounter, so each increment by
    /// StartAttack triggers one animation, including the wrap from 255 to 0.
    /// </summary>
    [Networked] public byte attackCounter { get; set; }
    [Networked] public int attackWeaponStep { get; set; }
    [Networked] private int attackKind { get; set; }
    [Networked] private float attackDuration { get; set; }
    /// <summary>
    /// Indexed by WeaponBuffMath.Index(axisStep); ClearWeaponBuffs resets all 13 entries.
    /// </summary>
    [Networked][Capacity(13)] public NetworkArray<WeaponBuffNetworked> weaponBuffs { get; }
    [Networked] public AnimationStance animationStance { get; set; }
    /// <summary>
    /// Incremented once per settled damage event; Render compares it with lastHitCounter to fire
    /// the Hit trigger.
    /// </summary>
    [Networked] public short animationHitCounter { get; set; }
    /// <summary>
    /// Per-peer copies of the last counter values Render has acted on; they are not networked, so
    /// each peer reacts to a change once.
    /// </summary>
    protected short lastHitCounter;
    protected byte lastAttackCounter;
    /// <summary>
    /// NoteCast bumps this together with castSfxSkillId, and castAnimWatch detects the change
    /// during Render.
    /// </summary>
    [Networked] public byte castSfxCounter { get; set; }
    [Networked] public short castSfxSkillId { get; set; }
    [Networked] public byte hitSfxCounter { get; set; }
    [Networked] protected NetworkBool running { get; set; }

    /// <summary>
    /// Keyed by perk ID; GrantXP, skill unlocks, cooldowns and ModifierSets all read from it.
    /// </summary>
    public Dictionary<int, PerkState> perksDict { get; protected set; }
    public Dictionary<int, Stat> statsDict { get; protected set; }
    public List<SkillDefinition> skillList { get; protected set; }
    public List<Skill> skills { get; protected set; }
    /// <summary>
    /// Obtained through ModifierSets.For(perksDict) on every read.
    /// </summary>
    public ModifierSet modifiers => ModifierSets.For(perksDict);
    public TelekinesisAnchor telekinesis { get; protected set; }

    /// <summary>
    /// Replicated vitals; after ReplaceBaseStats these fields are the storage behind the health,
    /// mana and stamina stat objects.
    /// </summary>
    [Networked] public float networkCurHealth { get; set; }
    [Networked] public float networkMaxHealth { get; set; }
    [Networked] public float networkCurMana { get; set; }
    [Networked] public float networkMaxMana { get; set; }
    [Networked] public float networkCurStamina { get; set; }
    [Networked] public float networkMaxStamina { get; set; }

    /// <summary>
    /// Starts at 1; GrantXP raises it when a perk returns a higher revision and passes the new
    /// value to every stat's Recalculate.
    /// </summary>
    public uint perkRevision { get; protected set; } = 1;
    /// <summary>
    /// Real-time seconds of the last stamina spend; the -999 start means stamina regeneration is
    /// not held back at spawn, because RegenerationTick waits 2.5 s after a spend.
    /// </summary>
    protected float lastStaminaSpend = -999f;
    /// <summary>
    /// Divisor for WalkAnimationMultiplier: a current move speed of 4.5 gives 1.0, and 2.25 gives
    /// 0.5.
    /// </summary>
    public float animationRunSpeed = 4.5f;

    /// <summary>
    /// Shared by every unit in the process; Register keeps it sorted by network object id.
    /// </summary>
    public static List<UnitBase> AllUnits = new List<UnitBase>();
    /// <summary>
    /// Lets code that holds a KCC find the unit that owns it; Register adds the entry and
    /// Unregister removes it only if it still points at this unit.
    /// </summary>
    public static Dictionary<KCC, UnitBase> KCC_UnitDict = new Dictionary<KCC, UnitBase>();
    readonly SfxChangeWatch<byte> castAnimWatch = new SfxChangeWatch<byte>();
    /// <summary>
    /// One footstep player per unit, handed to the current animator's HeroAnimationEvents by
    /// BindFootsteps.
    /// </summary>
    readonly FootstepSfx footsteps = new FootstepSfx(null);

    /// <summary>
    /// Each SetAnimationState overload is a no-op while currentAnimator is null, and the base class
    /// returns null, so a plain UnitBase never animates.
    /// </summary>
    public void SetAnimationState(string _name)
    {
      if (currentAnimator == null) { return; }
      currentAnimator.SetTrigger(_name);
    }
    public void SetAnimationState(string _name, bool _value)
    {
      if (currentAnimator == null) { return; }
      currentAnimator.SetBool(_name, _value);
    }
    public void SetAnimationState(string _name, int _value)
    {
      if (currentAnimator == null) { return; }
      currentAnimator.SetInteger(_name, _value);
    }
    public void SetAnimationState(string _name, float _value)
    {
      if (currentAnimator == null) { return; }
      currentAnimator.SetFloat(_name, _value);
    }
    /// <summary>
    /// Uses Animator damping with Time.deltaTime, so it is meant for per-frame calls from Render
    /// rather than fixed network ticks.
    /// </summary>
    public void SetAnimationState(string _name, float _value, float _dampSeconds)
    {
      if (currentAnimator == null) { return; }
      currentAnimator.SetFloat(_name, _value, _dampSeconds, Time.deltaTime);
    }

    /// <summary>
    /// Rebuilds an attack from replicated state only (weapon step, kind, duration), so every peer
    /// plays the same swing. The heavy or light clip length is passed with attackDuration to
    /// WeaponAttackMath.AttackSpeed to set the Animator's playback rate. The weapon visual is
    /// tinted with the element of the buff on that weapon step.
    /// </summary>
    protected void PlayAttack()
    {
      var weapon = WeaponCatalog.GetByStep(attackWeaponStep);
      bool heavy = attackKind == ATTACK_KIND_HEAVY;
      float clipLength = heavy ? weapon.heavyClipLength : weapon.lightClipLength;
      SetAnimationState("Weapon", weapon.animatorIndex);
      SetAnimationState("HeavyAttack", heavy);
      SetAnimationState("AttackSpeed", WeaponAttackMath.AttackSpeed(clipLength, attackDuration));
      SetAnimationState("Attack");
      var element = WeaponBuffResolver.Element(GetWeaponBuff(attackWeaponStep));
      weaponVisualizer.Show(weapon, attackDuration, weaponSpawnRight, weaponSpawnLeft, element);
    }
    /// <summary>
    /// Per-frame locomotion: world velocity is turned into look-relative X/Z, air time accumulates
    /// in renderAirTime, and footstep audio is fed. Dashing is judged at render time, using
    /// RemoteRenderTime for proxies and LocalRenderTime otherwise, so the dash pose lines up with
    /// the interpolated position being drawn.
    /// </summary>
    protected void RenderMovementAnimation()
    {
      if (currentAnimator == null || kcc == null) { return; }
      var data = kcc.Data;
      Vector2 move = HeroAnimator.LocalPlanarVelocity(data.RealVelocity, data.LookYaw);
      SetAnimationState("MoveX", move.x, 0.1f);
      SetAnimationState("MoveZ", move.y, 0.1f);
      bool grounded = data.IsGrounded;
      renderAirTime = HeroAnimator.AirTime(renderAirTime, grounded, Time.deltaTime);
      SetAnimationState("Grounded", grounded);
      SetAnimationState("VerticalSpeed", data.RealVelocity.y);
      SetAnimationState("AirTime", renderAirTime);
      BindFootsteps();
      // True only on the peer that controls this unit; SfxRules.IsAudible combines it with the
      // hearOtherUnits setting to decide whether footsteps play.
      bool ownVoice = Object != null && Object.IsValid && Object.HasInputAuthority;
      footsteps.Observe(isDead, SfxManager.Exists && SfxRules.IsAudible(ownVoice, SfxManager.Instance.hearOtherUnits), gameObject);
      footsteps.RenderJump(grounded, data.RealVelocity.y);
      float renderTime = Object.IsProxy ? Runner.RemoteRenderTime : Runner.LocalRenderTime;
      // A dead unit never shows a dash pose, even if dashEndTime still lies in the future.
      bool dashing = !isDead && HeroAnimator.IsDashingAt(dashEndTime, dashInfo.duration, renderTime);
      SetAnimationState("Dash", dashing && !dashInfo.airDash);
      SetAnimationState("AirDash", dashing && dashInfo.airDash);
      Vector2 dashAxis = HeroAnimator.LocalDashDirection(dashDirection, data.LookYaw);
      SetAnimationState("DashX", dashAxis.x);
      SetAnimationState("DashZ", dashAxis.y);
      SetAnimationState("IsDead", isDead);
    }
    private float renderAirTime;
    private Animator footstepAnimator;
    /// <summary>
    /// Rebinds only when currentAnimator returns a different Animator than last time, and then
    /// gives its HeroAnimationEvents the shared FootstepSfx.
    /// </summary>
    private void BindFootsteps()
    {
      var animator = currentAnimator;
      if (animator == footstepAnimator) { return; }
      footstepAnimator = animator;
      if (animator != null && animator.TryGetComponent(out HeroAnimationEvents events)) { events.footsteps = footsteps; }
    }
    /// <summary>
    /// Only pitch is applied to the eyes; yaw is left to the unit's own transform.
    /// </summary>
    public void SetEyes(float _pitch)
    {
      eyes.localRotation = Quaternion.Euler(_pitch, 0, 0);
    }
    public void Run(bool _run)
    {
      running = _run;
    }
    /// <summary>
    /// sqrt(2·g·d) is the takeoff speed that reaches height d under gravity g, and multiplying by
    /// rb.mass turns it into momentum. For example, g = 9.81 and d = 2 give about 6.26 m/s, so a
    /// mass of 80 gives about 501. Does nothing without a KCC.
    /// </summary>
    public virtual void ApplyImpulse(Vector3 _direction, float _distance)
    {
      if (kcc == null) { return; }
      kcc.Jump(_direction * (Mathf.Sqrt(2 * Mathf.Abs(Physics.gravity.y) * _distance) * rb.mass));
    }
    /// <summary>
    /// A ground dash is flattened onto the horizontal plane and falls back to the unit's flat
    /// forward when the input has no horizontal part. An air dash keeps its 3D direction and is
    /// dropped if that direction is near zero. The 0.0001 threshold on sqrMagnitude is a length of
    /// 0.01.
    /// </summary>
    public void StartDash(Vector3 _direction, DashInfo _info)
    {
      if (!CanStartDash(_info)) { return; }
      // Captured before any state changes, so the air-dash count reflects where the dash began.
      bool airborne = !isGrounded;
      Vector3 desiredDirection = _direction;
      if (!_info.airDash)
      {
        desiredDirection = new Vector3(_direction.x, 0, _direction.z);
        if (desiredDirection.sqrMagnitude < 0.0001f) { desiredDirection = new Vector3(transform.forward.x, 0, transform.forward.z); }
      }
      if (desiredDirection.sqrMagnitude < 0.0001f) { return; }
      dashInfo = _info;
      dashDirection = desiredDirection.normalized;
      // The deadline is in simulation seconds; isDashing stays true until SimulationTime passes
      // it.
      dashEndTime = Runner.SimulationTime + _info.duration;
      if (airborne && Object != null && Object.HasStateAuthority) { airDashesUsed = (byte)(airDashesUsed + 1); }
    }
    /// <summary>
    /// Reads FixedData, the simulation snapshot, not the render-interpolated Data used by
    /// RenderMovementAnimation.
    /// </summary>
    public virtual bool isGrounded => kcc != null && kcc.FixedData.IsGrounded;
    public bool isDashing => Runner != null && dashEndTime > Runner.SimulationTime;
    /// <summary>
    /// Zero distance or duration is always rejected, and a grounded unit may always dash. In the
    /// air, only air dashes with repeats left are allowed: with maxAirRepeats 1, the first air dash
    /// passes (0 &lt; 1) and the next is refused until landing resets the count.
    /// </summary>
    public bool CanStartDash(DashInfo _info)
    {
      if (_info.distance <= 0f || _info.duration <= 0f) { return false; }
      if (isGrounded) { return true; }
      if (!_info.airDash) { return false; }
      return airDashesUsed < _info.maxAirRepeats;
    }
    /// <summary>
    /// For example, a distance of 6 over a duration of 0.3 gives 20 units per second; a zero
    /// duration gives 0 instead of dividing.
    /// </summary>
    public float dashSpeed => dashInfo.duration > 0f ? dashInfo.distance / dashInfo.duration : 0f;
    public Vector3 dashVelocity => dashDirection * dashSpeed;
    public bool moved { get; set; }
    public PlayerRef? lastHitBy { get; protected set; }
    public MeleeSwing activeSwing { get; private set; }
    public virtual Vector2 DashMoveInput => Vector2.zero;
    public const float MIN_SPEED_SHARE = 0.5f;
    /// <summary>
    /// Chooses runSpeed or moveSpeed from the networked running flag and folds the live status
    /// modifiers over it. It then passes half of the unmodified stat to StatusMath.ComposeSlow as
    /// its third argument, so a moveSpeed of 4 supplies 2.
    /// </summary>
    public virtual float currentMoveSpeed
    {
      get
      {
        int statID = running ? UnitStats.runSpeed : UnitStats.moveSpeed;
        float current = GetUnitStatValue(statID);
        return StatusMath.ComposeSlow(ApplyStatusModifiers(statID, current), 0f, current * MIN_SPEED_SHARE);
      }
    }
    public virtual Animator currentAnimator => null;
    /// <summary>
    /// True only while running is set and something marked the unit as moved during this tick;
    /// ExecuteRun clears moved on every call.
    /// </summary>
    public bool wasRunning => running && moved;
    /// <summary>
    /// Set by MarkDead via DeathSequence.DeathTickOf; DeathSequence.IsDead decides whether a value
    /// means dead.
    /// </summary>
    [Networked] public int diedAtTick { get; set; }
    public bool isDead => Object != null && Object.IsValid && DeathSequence.IsDead(diedAtTick);
    [Networked] public NetworkBool OutOfWorld { get; set; }
    /// <summary>
    /// A unit without a valid network object counts as in the world; otherwise the networked
    /// OutOfWorld flag decides.
    /// </summary>
    public virtual bool InWorld => Object == null || !Object.IsValid || !OutOfWorld;
    /// <summary>Whether a dead unit's body stays in the world. False despawns it once <see cref="DeathSequence.IsBodyDue"/> — the server decides this alone.</summary>
    public virtual bool keepsBodyOnDeath => false;

    /// <summary>
    /// Caches the sibling components; any of them may be absent, and kcc and telekinesis are
    /// null-checked where they are used.
    /// </summary>
    protected virtual void Awake()
    {
      rb = GetComponent<Rigidbody>();
      cc = GetComponent<CharacterController>();
      kcc = GetComponent<KCC>();
      telekinesis = GetComponent<TelekinesisAnchor>();
    }
    /// <summary>
    /// Unregistering here as well as in Despawned covers objects destroyed without a despawn.
    /// Toggle slots are nulled locally without OnToggleOff and without touching the mask.
    /// </summary>
    protected virtual void OnDestroy()
    {
      Unregister();
      weaponVisualizer.Clear();
      statusVisualizer.Clear();
      activeSwing = null;
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++) { activeToggleSkills[i] = null; }
    }
    /// <summary>
    /// State authority only, and only on the first call: a unit that is already dead keeps its
    /// original death tick. Dying also ends any dash and drops running.
    /// </summary>
    public void MarkDead()
    {
      if (Object == null || !Object.HasStateAuthority || isDead) { return; }
      diedAtTick = DeathSequence.DeathTickOf(Runner.Tick.Raw);
      dashEndTime = 0f;
      running = false;
    }
    /// <summary>Server-side, on every network tick: has the body outlived its linger and is now due for removal? The caller despawns.</summary>
    public bool IsBodyDue()
    {
      // Requires the unit to still be in the world as well as dead; DeathSequence compares the
      // death tick with the current tick and tick length.
      return InWorld && isDead && DeathSequence.IsBodyDue(diedAtTick, Runner.Tick.Raw, Runner.DeltaTime);
    }
    /// <summary>Pushes every running deadline on this unit back by <paramref name="_ticks"/> ticks. Only the state authority writes; others hold the same deadlines by replication.</summary>
    public void ShiftTicks(int _ticks)
    {
      if (_ticks <= 0 || Object == null || !Object.IsValid || !Object.HasStateAuthority || Runner == null) { return; }
      // Converts the tick shift into simulation seconds; for example, 3 ticks at a tick length of
      // 1/60 s give 0.05 s.
      float delta = _ticks * Runner.DeltaTime;
      float now = Runner.SimulationTime - delta;
      // The pre-shift clock the network says we have — judging against the post-shift clock drops every deadline landed during the hiccup.
      if (DeathSequence.IsDead(diedAtTick)) { diedAtTick += _ticks; }
      // Only deadlines still pending at the pre-shift time are extended; ones that had already
      // expired stay expired.
      if (globalCooldownUntil > now) { globalCooldownUntil += delta; }
      for (int i = 0; i < 3; i++)
      {
        if (categoryCooldownUntil[i] > now) { categoryCooldownUntil.Set(i, categoryCooldownUntil[i] + delta); }
      }
      if (dashEndTime > now) { dashEndTime += delta; }
      // Status durations are stored as start tick plus length, so moving startTick alone preserves
      // each status's remaining time; empty slots are skipped so they stay default.
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        StatusNetworked status = statusEffects[i];
        if (StatusMath.IsEmpty(status)) { continue; }
        status.startTick += _ticks;
        statusEffects.Set(i, status);
      }
      // The initial -999 sentinel is not moved, so a unit that never spent stamina keeps
      // regenerating freely.
      if (lastStaminaSpend > 0f) { lastStaminaSpend += delta; }
      // Toggle skills, telekinesis and subclasses (through OnShiftTicks) shift their own
      // deadlines.
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++) { activeToggleSkills[i]?.ShiftTicks(_ticks); }
      if (telekinesis != null) { telekinesis.ShiftTicks(_ticks); }
      OnShiftTicks(_ticks);
    }
    protected virtual void OnShiftTicks(int _ticks)
    {
    }
    public override void Spawned()
    {
      // Only renames the GameObject after the network id; registration is left to subclasses.
      gameObject.name = $"UnitBase [{Object.Id.Raw}]";
    }
    /// <summary>
    /// Adding is idempotent, and sorting by network id makes the list order depend only on which
    /// units exist, not on when each registered.
    /// </summary>
    protected void Register()
    {
      if (!AllUnits.Contains(this)) { AllUnits.Add(this); }
      AllUnits.Sort((a, b) => a.Object.Id.Raw.CompareTo(b.Object.Id.Raw));
      if (kcc != null) { KCC_UnitDict[kcc] = this; }
      if (plate != null) { plate.unit = this; }
    }
    /// <summary>
    /// False when no manager exists or its game mode is not the current GameMode.Instance.
    /// </summary>
    protected static bool IsGameModeKnown()
    {
      var gameMode = GameModeManager.Instance?.gameMode;
      return gameMode != null && gameMode == GameMode.Instance;
    }
    public override void FixedUpdateNetwork()
    {
      base.FixedUpdateNetwork();
      // The inequality check avoids rewriting the networked byte on every grounded tick.
      if (Object.HasStateAuthority && isGrounded && airDashesUsed != 0) { airDashesUsed = 0; }
    }
    public override void Despawned(NetworkRunner runner, bool hasState)
    {
      Unregister();
    }
    /// <summary>
    /// Entries are removed only while they still point at this unit, so a newer unit that took over
    /// the same KCC or plate keeps its binding; calling it twice is harmless.
    /// </summary>
    void Unregister()
    {
      AllUnits.Remove(this);
      if (kcc != null && KCC_UnitDict.TryGetValue(kcc, out var owner) && ReferenceEquals(owner, this)) { KCC_UnitDict.Remove(kcc); }
      if (plate != null && ReferenceEquals(plate.unit, this)) { plate.unit = null; }
    }
    /// <summary>
    /// Does nothing until stats exist. While the match is frozen, the animator speed is set to 0
    /// and the method returns before the counter comparisons, so hits, attacks and casts that
    /// arrive during the freeze play once it ends.
    /// </summary>
    public override void Render()
    {
      if (statsDict == null) { return; }
      bool frozen = MatchFreeze.IsFrozen;
      float speed = frozen ? 0f : 1f;
      if (currentAnimator != null && currentAnimator.speed != speed) { currentAnimator.speed = speed; }
      if (frozen) { return; }
      // deathShown makes the Dead trigger fire once, even though isDead stays true on every later
      // frame.
      if (isDead && !deathShown)
      {
        deathShown = true;
        SetAnimationState("Dead");
      }
      if (lastHitCounter != animationHitCounter)
      {
        // The counter is consumed even when dead, so a corpse does not play a backlog of hits.
        if (!isDead) { SetAnimationState("Hit"); }
        lastHitCounter = animationHitCounter;
      }
      if (lastAttackCounter != attackCounter)
      {
        lastAttackCounter = attackCounter;
        PlayAttack();
      }
      // Only skill ids that HeroAnimator.IsSpellCast accepts trigger the Cast animation; other
      // casts still count as a change and are consumed.
      if (castAnimWatch.Changed(castSfxCounter) && !isDead && HeroAnimator.IsSpellCast(castSfxSkillId)) { SetAnimationState("Cast"); }
      unitSfx.Render(this);
      weaponVisualizer.Tick(Time.deltaTime);
      statusVisualizer.Tick(this);
      SetAnimationState("Walk", animationStance == AnimationStance.Move);
      // Scales the walk cycle by current speed over animationRunSpeed; at the default 4.5, a speed
      // of 3.6 plays at 0.8.
      SetAnimationState("WalkAnimationMultiplier", currentMoveSpeed / animationRunSpeed);
      RenderMovementAnimation();
    }
    bool deathShown;

    // --- Stats ---
    public TOut GetUnitStat<TOut, TIn>(TIn _statID) where TOut : IStat where TIn : Enum
    {
      // The enum is converted to its integer key; a missing key throws KeyNotFoundException from
      // the dictionary indexer, and a stat of the wrong type throws InvalidCastException.
      return (TOut)(object)statsDict[Convert.ToInt32(_statID)];
    }
    public TOut GetUnitStat<TOut>(int _statID) where TOut : IStat
    {
      return (TOut)(object)statsDict[_statID];
    }
    public float GetUnitStatValue(int _statID)
    {
      // Returns the scaled value of a stat that must implement IStatScaler.
      return GetUnitStat<IStatScaler>(_statID).value;
    }

    // --- Status: per-entity effects, synced snapshot + per-frame authored cue (effect-catalog.md §4.1/§9.1) ---
    public const int MAX_STATUS_SLOTS = 16;

    protected StatusVisualizer statusVisualizer = new StatusVisualizer();

    /// <summary>Lets every live status absorb part of <paramref name="_incoming"/>, in slot order, and returns what is left.</summary>
    public float AbsorbDamage(float _incoming)
    {
      // For example, with 50 incoming, a slot 0 shield that absorbs 20 leaves 30; if slot 3 then
      // absorbs 30, the method returns 0 immediately and later slots are never asked.
      float remaining = _incoming;
      int nowTick = (int)Runner.Tick;
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        StatusNetworked status = statusEffects[i];
        if (!StatusMath.IsLive(status, nowTick)) { continue; }
        StatusDefinition definition = StatusCatalog.Get(status.defId);
        if (definition == null) { continue; }
        remaining -= definition.AbsorbDamage(this, status, remaining);
        if (remaining <= 0f) { return 0f; }
      }
      return remaining;
    }
    /// <summary>Applies — or, for a definition with a stable, live, matching slot, refreshes — a status. Only the state authority mutates; elsewhere this takes no effect. Returns whether the status was placed.</summary>
    public bool ApplyStatus(byte _defId, int _durationTicks, PlayerRef _source, float _v0 = 0f, float _v1 = 0f, float _v2 = 0f)
    {
      // Any peer may call this, but only the state authority writes; dead units and unknown or
      // zero definition ids are refused.
      if (Object == null || !Object.HasStateAuthority) { return false; }
      if (isDead) { return false; }
      if (_defId == 0 || StatusCatalog.Get(_defId) == null) { return false; }
      int nowTick = (int)Runner.Tick;
      var slots = new StatusNetworked[MAX_STATUS_SLOTS];
      // StatusMath works on plain arrays, so the networked slots are copied into a local buffer
      // first.
      for (int i = 0; i < MAX_STATUS_SLOTS; i++) { slots[i] = statusEffects[i]; } // array → buffer
      int refreshSlot = StatusMath.FindRefreshSlot(slots, _defId, _source, nowTick);
      if (refreshSlot >= 0)
      {
        // A refresh rewrites the matching slot in place with new values and duration, keeping that
        // slot's position.
        statusEffects.Set(refreshSlot, StatusMath.Refresh(slots[refreshSlot], _v0, _v1, _v2, _durationTicks, nowTick));
        return true;
      }
      // A different source, or the live instance being replaced while it is on its last tick, takes a NEW slot, so the old one finishes (effect-catalog.md §9.2).
      var remainingTicks = new int[MAX_STATUS_SLOTS];
      // -1 marks an empty slot for ChooseSlot; occupied slots report their remaining ticks.
      for (int i = 0; i < MAX_STATUS_SLOTS; i++) { remainingTicks[i] = StatusMath.IsEmpty(slots[i]) ? -1 : StatusMath.RemainingTicks(slots[i], nowTick); }
      // A persistent status (0 ticks) is compared as lasting forever, so it can displace any
      // finite one that ChooseSlot allows.
      int incomingEnd = _durationTicks == 0 ? int.MaxValue : _durationTicks;
      int slot = StatusMath.ChooseSlot(remainingTicks, incomingEnd);
      if (slot < 0) { return false; }     // every slot holds a live status that outlives this one
      // Incremented only when a slot is actually placed; refreshes keep their old instanceId.
      statusInstanceCounter = (byte)(statusInstanceCounter + 1);
      statusEffects.Set(slot, new StatusNetworked
      {
        defId = _defId,
        instanceId = statusInstanceCounter, // distinguishes this placement from whatever it replaced; never allocated by _defId
        startTick = nowTick,
        durationTicks = _durationTicks,     // 0 = PERSISTENT
        source = _source,
        v0 = _v0, v1 = _v1, v2 = _v2,
      });
      return true;
    }
    public void RemoveStatus(int _slot)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      if (_slot < 0 || _slot >= MAX_STATUS_SLOTS) { return; }
      // Writing default empties the slot; RemoveStatus is also the only path the other status
      // helpers use to clear slots.
      statusEffects.Set(_slot, default);
    }
    /// <summary>Ends every slot holding <paramref name="_defId"/>.</summary>
    public void RemoveStatusesOf(byte _defId)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        // Because empty slots also have defId 0, a zero argument ends the loop at once instead of
        // clearing empty slots.
        if (_defId == 0) { break; }
        if (statusEffects[i].defId == _defId) { RemoveStatus(i); }
      }
    }
    /// <summary>Whether any slot currently holds a live, non-expired status of <paramref name="_defId"/>.</summary>
    public bool HasStatus(byte _defId)
    {
      // Without a runner, liveness is judged at tick 0.
      int nowTick = Runner != null ? (int)Runner.Tick : 0;
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        StatusNetworked status = statusEffects[i];
        if (status.defId == _defId && StatusMath.IsLive(status, nowTick)) { return true; }
      }
      return false;
    }
    public void ClearStatuses()
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      for (int i = 0; i < MAX_STATUS_SLOTS; i++) { if (!StatusMath.IsEmpty(statusEffects[i])) { RemoveStatus(i); } }
    }
    /// <summary>Server-only. Dying ends the swing, every toggle, every held object, every status and every weapon buff.</summary>
    public void ClearOnDeath()
    {
      // CloseSwing and telekinesis.ReleaseAll run without their own authority check, while the
      // remaining clears each check for state authority.
      CloseSwing();
      ClearToggles();
      if (telekinesis != null) { telekinesis.ReleaseAll(); }
      ClearStatuses();
      ClearWeaponBuffs();
    }
    /// <summary>Server-only, once per network tick: runs each live status's tick effect and ends the ones that hit their end tick.</summary>
    public void StatusTick(float _delta)
    {
      // Expired statuses are removed instead of ticked; a status whose definition is missing from
      // the catalog stays in its slot but does nothing.
      if (Object == null || !Object.HasStateAuthority) { return; }
      if (!InWorld) { return; }
      int nowTick = (int)Runner.Tick;
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        StatusNetworked status = statusEffects[i];
        if (StatusMath.IsEmpty(status)) { continue; }
        if (!StatusMath.IsLive(status, nowTick)) { RemoveStatus(i); continue; }
        StatusCatalog.Get(status.defId)?.Tick(this, status, _delta);
      }
    }
    /// <summary>Folds every live status's modifier for <paramref name="_statID"/> over the recomputed value, in slot order (effect-catalog.md §4.1). Recomputed on demand, never written back into a stat.</summary>
    public float ApplyStatusModifiers(int _statID, float _value)
    {
      // Slot order matters when definitions combine differently, for example adding before
      // multiplying.
      int nowTick = Runner != null ? (int)Runner.Tick : 0;
      float value = _value;
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        StatusNetworked status = statusEffects[i];
        if (!StatusMath.IsLive(status, nowTick)) { continue; }
        StatusDefinition definition = StatusCatalog.Get(status.defId);
        if (definition != null) { value = definition.ModifyStat(status, _statID, value); }
      }
      return value;
    }
    /// <summary>Whether any live status denies this action gate outright — dead overrides a status.</summary>
    public bool IsActionGated(ActionGate _gate)
    {
      // Dead units are gated for every action before any status is looked at.
      if (isDead) { return true; }
      int nowTick = Runner != null ? (int)Runner.Tick : 0;
      for (int i = 0; i < MAX_STATUS_SLOTS; i++)
      {
        StatusNetworked status = statusEffects[i];
        if (!StatusMath.IsLive(status, nowTick)) { continue; }
        StatusDefinition definition = StatusCatalog.Get(status.defId);
        if (definition != null && definition.GatesAction(status, _gate)) { return true; }
      }
      return false;
    }

    // --- Effect library: melee attack animation + weapon visual (effect-catalog.md §5.1/§9.1) ---
    public virtual WeaponInfo GetCurrentWeapon() { return WeaponCatalog.GetDefault(); }
    public const int ATTACK_KIND_LIGHT = 0;
    public const int ATTACK_KIND_HEAVY = 1;

    /// <summary>Server-only. Records an attack on the networked animation state (weapon + kind + duration for speed/timing) and kicks the trigger counter. The weapon side is re-handled on every unit from this replicated state.</summary>
    public void StartAttack(WeaponInfo _weapon, bool _heavy, float _duration)
    {
      // Writes the networked attack fields without checking authority; a null weapon or
      // non-positive duration leaves everything unchanged.
      if (_weapon == null || _duration <= 0f) { return; }
      attackWeaponStep = _weapon.axisStep;
      attackKind = _heavy ? ATTACK_KIND_HEAVY : ATTACK_KIND_LIGHT;
      attackDuration = _duration;
      // The byte increment is what Render watches; the other three fields must be written first so
      // PlayAttack reads the new attack.
      attackCounter = (byte)(attackCounter + 1);
    }
    /// <summary>Server-only. Records a new cast — which spell, so proxies can pick the world cue — and kicks the counter.</summary>
    public void NoteCast(int _skillId)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      // Stored as a short, so only skill ids that fit in 16 bits arrive intact.
      castSfxSkillId = (short)_skillId;
      castSfxCounter = (byte)(castSfxCounter + 1);
    }
    /// <summary>Server-only. Short-lived open/close flag for the swing hitbox read via <see cref="activeSwing"/>.</summary>
    public void OpenSwing(MeleeSwing _swing)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      // activeSwing is a plain field, not networked, so only the state authority's copy is ever
      // set.
      activeSwing = _swing;
    }
    public void CloseSwing()
    {
      activeSwing = null;
    }
    protected WeaponVisualizer weaponVisualizer = new WeaponVisualizer();
    protected readonly UnitSfx unitSfx = new UnitSfx();

    /// <summary>
    /// Requires stats to exist, the unit not to be marked dead, and health above zero; a unit can
    /// have zero health before MarkDead runs.
    /// </summary>
    public bool IsAlive()
    {
      if (statsDict == null) { return false; }
      if (isDead) { return false; }
      IStatResource health = GetUnitStat<IStatResource>(UnitStats.health);
      return health != null && health.current > 0f;
    }
    public WeaponBuffNetworked GetWeaponBuff(int _axisStep)
    {
      int index = WeaponBuffMath.Index(_axisStep);
      // A weapon step with no buff slot reads as a default, empty buff.
      return index < 0 ? default : weaponBuffs[index];
    }
    public void SetWeaponBuff(int _axisStep, WeaponBuffNetworked _buff)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      int index = WeaponBuffMath.Index(_axisStep);
      // An unmapped step is logged and ignored rather than written to a wrong index.
      if (index < 0) { Debug.LogWarning($"UnitBase: no weapon buff slot for axis step {_axisStep}"); return; }
      weaponBuffs.Set(index, _buff);
    }
    public void ClearWeaponBuffs()
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      for (int i = 0; i < 13; i++) { weaponBuffs.Set(i, default); }
    }
    public void SetGlobalCooldown(float _timeOffset)
    {
      // For example, an offset of 1.5 at simulation time 10 gives a deadline of 11.5 and a
      // duration of 1.5.
      globalCooldownUntil = Runner.SimulationTime + _timeOffset;
      globalCooldownDuration = _timeOffset;
    }
    public void SetCategoryCooldown(CooldownCategory _category, float _seconds)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      // A non-positive duration leaves any running category cooldown untouched.
      if (_seconds <= 0f) { return; }
      categoryCooldownUntil.Set((int)_category, Runner.SimulationTime + _seconds);
      categoryCooldownDuration.Set((int)_category, _seconds);
    }
    public bool IsCategoryCooldownBlocked(CooldownCategory _category)
    {
      // CooldownMath.IsBlocked compares the current simulation time with that category's deadline;
      // without a runner, nothing is blocked.
      return Runner != null && CooldownMath.IsBlocked(Runner.SimulationTime, categoryCooldownUntil[(int)_category]);
    }
    public float CooldownProgress(Skill _skill)
    {
      if (Runner == null || _skill == null) { return 0f; }
      int category = (int)_skill.definition.cooldownCategory;
      // Mirrors CooldownRemaining's freeze pinning: while the match is frozen the countdown holds at the fight time and pauses, instead of the wait opener's pre-marked deadline draining the bar to empty and hiding its final value.
      return CooldownMath.Progress(MatchFreeze.ViewTime(Runner.SimulationTime, Runner.DeltaTime),
        globalCooldownUntil, globalCooldownDuration,
        categoryCooldownUntil[category], categoryCooldownDuration[category]);
    }
    public float CooldownRemaining(Skill _skill)
    {
      if (Runner == null || _skill == null) { return 0f; }
      int category = (int)_skill.definition.cooldownCategory;
      // Uses the same freeze-pinned view time as CooldownProgress, so remaining time and bar
      // agree.
      return CooldownMath.Remaining(MatchFreeze.ViewTime(Runner.SimulationTime, Runner.DeltaTime), globalCooldownUntil, categoryCooldownUntil[category]);
    }
    /// <summary>0 = the shared global cooldown has elapsed, 1 = it has just started. Drives the base-skill-time ring around the spell-slot bar.</summary>
    public float globalCooldownProgress
    {
      get
      {
        // For example, with a duration of 2, a deadline of 12 and a view time of 11, the remaining
        // time is 1 and the ring shows 0.5.
        if (Runner == null || globalCooldownDuration <= 0f) { return 0f; }
        float remaining = globalCooldownUntil - MatchFreeze.ViewTime(Runner.SimulationTime, Runner.DeltaTime);
        if (remaining <= 0f) { return 0f; }
        return Mathf.Clamp01(remaining / globalCooldownDuration);
      }
    }

    public float SpendStamina(float _amount)
    {
      if (_amount <= 0f) { return 0f; }
      // ChangeValue returns the change it applied, negated here so the result is the positive
      // amount actually removed. lastStaminaSpend is then updated, which pauses stamina
      // regeneration.
      float spent = -GetUnitStat<IStatResource>(UnitStats.stamina).ChangeValue(-_amount);
      lastStaminaSpend = Time.realtimeSinceStartup;
      return spent;
    }
    public void SpendMana(float _amount)
    {
      if (_amount <= 0f) { return; }
      // The mana stat's ChangeValue receives the negative amount; zero or negative requests do
      // nothing.
      GetUnitStat<IStatResource>(UnitStats.mana).ChangeValue(-_amount);
    }
    /// <summary>Restores mana directly (bypasses regen).</summary>
    public void GrantMana(float _amount)
    {
      if (_amount <= 0f) { return; }
      GetUnitStat<IStatResource>(UnitStats.mana).ChangeValue(_amount);
    }
    /// <summary>Mana still needed to fill the tank (max − current, clamped at 0).</summary>
    public float missingMana
    {
      get
      {
        IStatResource mana = GetUnitStat<IStatResource>(UnitStats.mana);
        // A missing mana stat reports 0.
        return mana != null ? Mathf.Max(0f, mana.max - mana.current) : 0f;
      }
    }
    // --- Movement ---
    // UnitStats.moveSpeed / runSpeed / jumpHeight are shared locally derived values.
    public static readonly int[] MOVEMENT_STATS = { UnitStats.moveSpeed, UnitStats.runSpeed, UnitStats.jumpHeight };

    /// <summary>
    /// Each movement stat present is recalculated with uint.MaxValue as its revision argument;
    /// stats absent from the dictionary are skipped.
    /// </summary>
    public void RecalculateMovementStats()
    {
      if (statsDict == null) { return; }
      foreach (int statId in MOVEMENT_STATS)
      {
        if (statsDict.TryGetValue(statId, out Stat stat)) { stat.Recalculate(uint.MaxValue); }
      }
    }
    public bool CanJump()
    {
      // No jump during an air dash, even one that started on the ground.
      if (isDashing && dashInfo.airDash) { return false; }
      return GetUnitStat<IStatResource>(UnitStats.stamina).current >= GetUnitStatValue(UnitStats.jumpStaminaCost) && isGrounded;
    }
    public float JumpImpulse()
    {
      float height = GetUnitStatValue(UnitStats.jumpHeight);
      // Same takeoff formula as ApplyImpulse: a height of 1.2 with g = 9.81 gives about 4.85 m/s,
      // multiplied by mass.
      return Mathf.Sqrt(2.0f * Mathf.Abs(Physics.gravity.y) * height) * rb.mass;
    }
    /// <summary>
    /// Only the stamina payment and XP reporting happen here; the physical jump impulse is applied
    /// elsewhere, presumably from JumpImpulse.
    /// </summary>
    public void Jump()
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      if (!CanJump()) { return; }
      ReportActivity(Activity.StaminaSpent, SpendStamina(GetUnitStatValue(UnitStats.jumpStaminaCost)));
      ReportActivity(Activity.Jump, 1f);
    }
    /// <summary>
    /// Per-tick run upkeep: the cost is delta times runStaminaCost, for example 0.02 × 10 = 0.2
    /// stamina. When stamina is short, running is switched off instead of draining to zero. The
    /// distance reported is delta times the unmodified runSpeed stat.
    /// </summary>
    public void ExecuteRun(float _delta)
    {
      if (!InWorld) { return; }
      if (wasRunning && GetUnitStat<IStatResource>(UnitStats.health).current != 0f)
      {
        float runStamina = _delta * GetUnitStatValue(UnitStats.runStaminaCost);
        if (GetUnitStat<IStatResource>(UnitStats.stamina).current < runStamina)
        {
          Run(false);
        }
        else
        {
          ReportActivity(Activity.StaminaSpent, SpendStamina(runStamina));
          ReportActivity(Activity.RunDistance, _delta * GetUnitStatValue(UnitStats.runSpeed));
        }
      }
      // Cleared every call, so wasRunning is true only if movement is flagged again before the
      // next tick.
      moved = false;
    }
    // --- Health / Mana / Stamina regeneration ---
    protected bool CanWriteVitals => Object != null && (Object.HasStateAuthority || Object.HasInputAuthority);

    /// <summary>
    /// Must run while statsDict still holds the original resources, that is before
    /// ReplaceBaseStats. Afterwards h.current reads networkCurHealth itself, so seeding would only
    /// copy each field onto itself.
    /// </summary>
    protected void SeedNetworkedVitals()
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      IStatResource h = GetUnitStat<IStatResource>(UnitStats.health);
      IStatResource m = GetUnitStat<IStatResource>(UnitStats.mana);
      IStatResource s = GetUnitStat<IStatResource>(UnitStats.stamina);
      networkCurHealth = h.current;
      networkMaxHealth = h.max;
      networkCurMana = m.current;
      networkMaxMana = m.max;
      networkCurStamina = s.current;
      networkMaxStamina = s.max;
    }

    /// <summary>
    /// Removes first so Add does not throw on existing keys. The new resources read the replicated
    /// fields on every peer, but writes are dropped unless this peer has state or input authority.
    /// </summary>
    protected void ReplaceBaseStats()
    {
      statsDict.Remove(UnitStats.health);
      statsDict.Remove(UnitStats.mana);
      statsDict.Remove(UnitStats.stamina);
      statsDict.Add(UnitStats.health, new StatResourceExternal(UnitStats.health, 0f, () => networkCurHealth,
        v => { if (CanWriteVitals) { networkCurHealth = v; } },
        () => networkMaxHealth,
        v => { if (CanWriteVitals) { networkMaxHealth = v; } }, perksDict));
      statsDict.Add(UnitStats.mana, new StatResourceExternal(UnitStats.mana, 0f, () => networkCurMana,
        v => { if (CanWriteVitals) { networkCurMana = v; } },
        () => networkMaxMana,
        v => { if (CanWriteVitals) { networkMaxMana = v; } }, perksDict));
      statsDict.Add(UnitStats.stamina, new StatResourceExternal(UnitStats.stamina, 0f, () => networkCurStamina,
        v => { if (CanWriteVitals) { networkCurStamina = v; } },
        () => networkMaxStamina,
        v => { if (CanWriteVitals) { networkMaxStamina = v; } }, perksDict));
    }

    /// <summary>
    /// Stops at zero health. For example, a regen of 5 per second with a delta of 0.02 adds 0.1.
    /// Stamina regeneration additionally waits until 2.5 real seconds have passed since the last
    /// stamina spend.
    /// </summary>
    public void RegenerationTick(float _delta)
    {
      if (!InWorld) { return; }
      if (isDead) { return; }
      IStatResource health = GetUnitStat<IStatResource>(UnitStats.health);
      if (health.current == 0f) { return; }
      IStatResource mana = GetUnitStat<IStatResource>(UnitStats.mana);
      IStatResource stamina = GetUnitStat<IStatResource>(UnitStats.stamina);
      IStatScaler healthRegen = GetUnitStat<IStatScaler>(UnitStats.healthRegen);
      IStatScaler manaRegen = GetUnitStat<IStatScaler>(UnitStats.manaRegen);
      IStatScaler staminaRegen = GetUnitStat<IStatScaler>(UnitStats.staminaRegen);
      ReportActivity(Activity.HealthRegenerated, health.ChangeValue(healthRegen.value * _delta));
      ReportActivity(Activity.ManaRegenerated, mana.ChangeValue(manaRegen.value * _delta));
      if (Time.realtimeSinceStartup - lastStaminaSpend >= 2.5f)
        ReportActivity(Activity.StaminaRegenerated, stamina.ChangeValue(staminaRegen.value * _delta));
    }

    // --- Combat hook: damage in, counter out (player-control.md §3) ---

    /// <summary>
    /// The server-side entry point for incoming damage. The damage is settled against this
    /// unit's resistances and live absorbing statuses, the rest is taken from health, and the
    /// settled result is reported for xp and raised as an event.
    /// </summary>
    public void ApplyDamage(DamageResult _damage)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      if (isDead) { return; }
      // Damage that totals exactly zero after perks is ignored entirely: no hit animation, sound
      // or event.
      if (_damage == null || _damage.afterPerksTotal == 0f) { return; }
      IStatResource health = GetUnitStat<IStatResource>(UnitStats.health);
      // DamageMath.Settle receives the resistance profile, AbsorbDamage for statuses, and a health
      // taker that returns the positive amount actually removed from health.
      DamageResult settled = DamageMath.Settle(_damage, ResistanceProfile.Of(this), AbsorbDamage, _incoming => -health.ChangeValue(-_incoming));
      DamageXp.Report(settled, ReportActivity);
      lastHitBy = settled.source;
      animationHitCounter = (short)(animationHitCounter + 1);
      // Tick damage still advances animationHitCounter, so the Hit animation plays, but not
      // hitSfxCounter.
      if (!_damage.tick) { hitSfxCounter = (byte)(hitSfxCounter + 1); } // dot ticks are silent
      DamageEvents.RaiseSettled(this, settled);
    }

    /// <summary>
    /// Cached delegate for GrantXP; the ??= in CreditXp and ReportActivity creates it once instead
    /// of allocating a new delegate on every call.
    /// </summary>
    Action<int, float> grantXP;

    public void GrantXP(int _perkID, float _xp)
    {
      // Units with canEarnXP off, no perks or zero XP are ignored, as are unknown perk IDs.
      if (!canEarnXP || perksDict == null || _xp == 0f) { return; }
      if (!perksDict.TryGetValue(_perkID, out PerkState _perk)) { return; }
      _xp = GameMode_withChronicle.AdjustXPForRunningMode(_perk, _xp);
      _xp = LeaverXp.Apply(_xp, LeaverXp.FactorOf(perksDict));
      // The running-mode adjustment or the leaver factor can reduce the XP to zero, which is then
      // dropped.
      if (_xp == 0f) { return; }
      uint result = _perk.GrantXP(_xp, perksDict, perkRevision);
      // A higher returned revision means the perk state changed; all stats are recalculated with
      // the new revision before onLevelUp listeners run.
      if (result > perkRevision)
      {
        perkRevision = result;
        foreach (var kv in statsDict) { kv.Value.Recalculate(perkRevision); }
        onLevelUp?.Invoke();
      }
    }
    // Consumes the charge for the trigger, resolves its ledger against the skill and, on the
    // state authority, credits the result right away.
    public LedgerResult PayXp(Skill _skill, XpCharge _charge, XpTrigger _trigger)
    {
      if (_skill == null)
      {
        Debug.LogError("UnitBase.PayXp: called with a null skill; refusing to pay without its categories.");
        return null;
      }
      // A missing charge, or one that refuses this trigger, yields null and pays nothing.
      if (_charge == null || !_charge.TryConsume(_trigger)) { return null; }
      var result = _charge.ledger.Resolve(this, _skill);
      // The ledger is resolved on every peer that calls this, but only the state authority credits
      // and logs it.
      if (Object != null && Object.HasStateAuthority)
      {
        CreditXp(result);
        XpLog.Record(this, _skill, result, _trigger);
      }
      return result;
    }

    // The callback-window sibling of PayXp: the same charge consumption and ledger
    // resolution, but the credit defers through the mode's callback queue instead of
    // reaching the bank directly.
    public LedgerResult PayXpFromCallback(Skill _skill, XpCharge _charge, XpTrigger _trigger)
    {
      if (_skill == null)
      {
        Debug.LogError("UnitBase.PayXpFromCallback: called with a null skill; refusing to pay without its categories.");
        return null;
      }
      if (_charge == null || !_charge.TryConsume(_trigger)) { return null; }
      var result = _charge.ledger.Resolve(this, _skill);
      if (Object != null && Object.HasStateAuthority)
      {
        // Same flow as PayXp, but the credit is queued through GameMode.QueueXpCredit instead of
        // going straight to CreditXp.
        GameMode.QueueXpCredit(this, result, 1);
        XpLog.Record(this, _skill, result, _trigger);
      }
      return result;
    }

    // Credits a resolved ledger result through GrantXP on this unit.
    public void CreditXp(LedgerResult _result)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      // Every credit is routed through GrantXP, so the canEarnXP, mode and leaver rules in GrantXP
      // apply.
      XpPayout.Credit(_result, grantXP ??= GrantXP);
    }

    public event Action onLevelUp;

    /// <summary>
    /// Returns the first slot's skill whose definition id matches, or null; it reads the local slot
    /// array, not the networked mask.
    /// </summary>
    public Skill ActiveToggle(int _skillId)
    {
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++)
      {
        if (activeToggleSkills[i] != null && activeToggleSkills[i].definition.id == _skillId) { return activeToggleSkills[i]; }
      }
      return null;
    }

    // Metered XP by behavior; only the state authority reports.
    public void ReportActivity(Activity _activity, float _amount)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      // ActivityReport converts the activity into perk XP and hands it to GrantXP.
      ActivityReport.Report(perksDict, _activity, _amount, grantXP ??= GrantXP);
    }

    // --- Toggles (player-control.md §5): per-unit slot arrays, not network lists ---
    public const int MAX_TOGGLE_SLOTS = 64;

    /// <summary>
    /// Local, non-networked slot array paired with the networked activeToggleMask; SetToggle must
    /// be used to keep the two in step.
    /// </summary>
    protected Skill[] activeToggleSkills = new Skill[MAX_TOGGLE_SLOTS];

    public bool IsToggleActive(int _slot)
    {
      if (_slot < 0 || _slot >= MAX_TOGGLE_SLOTS) { return false; }
      // 1L is required because slots run to 63; for example, slot 40 tests bit 40, which would not
      // be reachable with a 32-bit shift.
      return (activeToggleMask & (1L << _slot)) != 0;
    }
    public void ToggleSkill(int _slot, Skill _skill)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      if (isDead) { return; }
      if (_slot < 0 || _slot >= MAX_TOGGLE_SLOTS) { return; }
      // Pressing an active slot always turns it off, without checking the skill passed or any
      // cooldown.
      if (IsToggleActive(_slot)) { SetToggle(_slot, null); return; }
      if (_skill == null || !_skill.isToggle) { return; }
      int existing = FindActiveToggle(_skill.networked);
      // A skill already active in another slot is turned off there instead of being turned on
      // here.
      if (existing >= 0) { SetToggle(existing, null); return; }
      if (!SkillUnlocks.IsUnlocked(_skill, perksDict)) { return; }
      if (globalCooldownUntil > Runner.SimulationTime) { return; }
      if (IsCategoryCooldownBlocked(_skill.definition.cooldownCategory)) { return; }
      // Clears any other slot that holds a skill with the same skillId before the new one is
      // placed, so a skill occupies at most one slot.
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++) { if (activeToggleSkills[i] != null && activeToggleSkills[i].networked.skillId == _skill.networked.skillId) { SetToggle(i, null); } }
      // Cooldowns are charged only on the way on; turning a toggle off is free.
      SetGlobalCooldown(_skill.EffectiveCooldown(perksDict));
      SetCategoryCooldown(_skill.definition.cooldownCategory, _skill.EffectiveCategoryCooldown(perksDict));
      SetToggle(_slot, _skill);
    }
    public int FindActiveToggle(Skill.SkillNetworked _networked)
    {
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++) { if (activeToggleSkills[i] != null && Skill.SkillNetworked.IsEqual(activeToggleSkills[i].networked, _networked)) { return i; } }
      return -1;
    }
    public void ClearToggles()
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      // Each occupied slot goes through SetToggle so OnToggleOff runs and its mask bit clears.
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++) { if (activeToggleSkills[i] != null) { SetToggle(i, null); } }
    }
    /// <summary>Runs each active toggle's own per-tick cost/effect.</summary>
    public void ExecuteToggles(float _delta)
    {
      if (Object == null || !Object.HasStateAuthority) { return; }
      if (!InWorld) { return; }
      if (activeToggleMask == 0) { return; }
      // A unit at zero health loses all toggles at once.
      if (GetUnitStat<IStatResource>(UnitStats.health).current == 0f) { ClearToggles(); return; }
      IStatResource mana = GetUnitStat<IStatResource>(UnitStats.mana);
      for (int i = 0; i < MAX_TOGGLE_SLOTS; i++)
      {
        Skill skill = activeToggleSkills[i];
        if (skill == null) { continue; }
        if (skill.IsUpkeepActive(this))
        {
          float cost = skill.UpkeepMana(this) * _delta;
          if (cost > 0f)
          {
            // When upkeep cannot be paid, that toggle is switched off and its ToggleTick for this
            // tick is skipped.
            if (mana.current < cost) { SetToggle(i, null); continue; }
            SpendMana(cost);
          }
        }
        // Runs every tick for each active toggle, whether or not upkeep was charged.
        skill.ToggleTick(this, _delta);
      }
    }
    /// <summary>
    /// Turns off any previous occupant first (OnToggleOff), then clears the bit, so replacing a
    /// slot always fires off before on. It has no authority check of its own; its callers in this
    /// class check.
    /// </summary>
    protected void SetToggle(int _slot, Skill _skill)
    {
      Skill skill = activeToggleSkills[_slot];
      if (skill != null)
      {
        skill.OnToggleOff(this);
        activeToggleSkills[_slot] = null;
      }
      activeToggleMask &= ~(1L << _slot);
      if (_skill == null) { return; }
      activeToggleSkills[_slot] = _skill;
      activeToggleMask |= 1L << _slot;
      _skill.OnToggleOn(this);
    }

    // --- Windup utilities ---
    public Transform GetSpellSpawnPoint()
    {
      // Falls back to the unit's own transform when no spell spawn point is assigned.
      return spellSpawn != null ? spellSpawn : transform;
    }
    public System.Collections.Generic.IReadOnlyList<Weapon> GetWeaponInstances()
    {
      // Returns the weapon instances currently held by the weapon visualizer.
      return weaponVisualizer.weapons;
    }
  }
}
