/*
 * Declares the game's shared vocabulary: numbered enums for combat, skills, customisation,
 * matches, the server pool and the UI; static classes of balance constants; small data structs for
 * AI intent, enemy tuning, state-machine input, network input and statuses; and interfaces for
 * game-mode capabilities, services and stats. None of these types holds behaviour or shared state,
 * so other code fills the structs, reads the constants and implements the interfaces. Several
 * enums repeat member names with different numbers or underlying types, so a plain cast between
 * them does not keep the meaning. The structs that cross the network implement Fusion's
 * INetworkInput or INetworkStruct and so consist of unmanaged fields only.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fusion;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{

    /// <summary>
    /// No member has the value 0, so default(Act) and any uninitialised Act field hold a value that
    /// names no act. Valid acts run from 1 to 3.
    /// </summary>
    public enum Act : int
    {
        I = 1,
        II = 2,
        III = 3,
    }

    public enum ActionGate : int
    {
        Move = 0,
        Cast = 1,
    }

    /// <summary>
    /// Values are grouped by tens: movement 0–3, damage taken 10–11, melee 20–25, costs 30–31,
    /// regeneration 40–42, telekinesis 50 and typed damage taken 60–70. There are gaps inside and
    /// between the groups, so the values cannot serve as dense array indices, and the highest value
    /// is not the member count.
    /// </summary>
    public enum Activity : int
    {
        RunDistance = 0,
        Jump = 1,
        Dash = 2,
        AirDash = 3,
        DamageTaken = 10,
        DamageAbsorbed = 11,
        /// <summary>
        /// 21 and 22 are unused, so the weapon-specific melee values begin at 23 rather than
        /// directly after MeleeDamage.
        /// </summary>
        MeleeDamage = 20,
        MeleeDamageSword = 23,
        MeleeDamageDagger = 24,
        MeleeDamageHammer = 25,
        ManaSpent = 30,
        StaminaSpent = 31,
        HealthRegenerated = 40,
        ManaRegenerated = 41,
        StaminaRegenerated = 42,
        TelekinesisMoved = 50,
        /// <summary>
        /// Bleed is 69 and Acid is 70 here, while in LedgerTag Acid is 103 and Bleed is 120, so the
        /// two enums cannot be mapped onto each other by a fixed offset.
        /// </summary>
        DamageTakenPiercing = 60,
        DamageTakenSlashing = 61,
        DamageTakenBlunt = 62,
        DamageTakenHeat = 63,
        DamageTakenCold = 64,
        DamageTakenElectric = 65,
        DamageTakenPoison = 66,
        DamageTakenRadiation = 67,
        DamageTakenGas = 68,
        DamageTakenBleed = 69,
        DamageTakenAcid = 70,
    }

    /// <summary>
    /// A default AiIntent has every flag false, every vector zero and action set to
    /// EnemyAction.None. A zero vector is also a valid direction, so only hasLookTarget and
    /// hasAimDirection tell a set target apart from an unset one; moveDirection and dashDirection
    /// have no such flag.
    /// </summary>
    public struct AiIntent
    {
        public Vector3 moveDirection;
        public bool run;
        public bool jump;

        /// <summary>Body-yaw target: the intent's nav target while standing still, facing otherwise.</summary>
        public Vector3 lookTarget;
        public bool hasLookTarget;

        public Vector3 aimDirection;
        public bool hasAimDirection;

        public EnemyAction action;
        public Vector3 dashDirection;
    }

    /// <summary>
    /// Uses the same SPEED_BASE, SPEED_PER_METER and XP_COMPLEXITY values as DashBalance, and an
    /// equal 0.1 XP share. The difference is cost: AirDash charges a flat MANA amount, while Dash
    /// charges stamina with a per-rank step.
    /// </summary>
    public static class AirDashBalance
    {
        public const float MANA = 10f;
        public const float SPEED_BASE = 10f;
        public const float SPEED_PER_METER = 2f;
        /// <summary>XP base grows with velocity (10 base at rest, like Dash).</summary>
        public const float XP_COMPLEXITY = 10f;
        public const float XP_SHARE_AIR_DASH = 0.1f;
    }

    public enum AnimationStance : byte
    {
        Idle = 0,
        Move = 1,
    }

    /// <summary>
    /// Uses the same numbers as FlightDestination (Hold = 0, Orbit = 1), but this enum is
    /// int-backed and FlightDestination is byte-backed. They are therefore distinct types of
    /// different sizes even where the numbers agree.
    /// </summary>
    public enum ArrivalRoute : int
    {
        Hold = 0,
        Orbit = 1,
    }

    public enum AudioMixerType : int
    {
        Master = 0,
        UI = 1,
        Music = 2,
        Environment = 3,
        SoundEffects = 4,
    }

    /// <summary>
    /// The six members match the first six members of BaseStatID by name and value, so for values 1
    /// to 6 a cast keeps the name. The BaseStatID values from 100 upward have no counterpart here,
    /// and casting one of them gives an unnamed value.
    /// </summary>
    public enum BasePerkID : int
    {
        Health = 1,
        HealthReg = 2,
        Mana = 3,
        ManaReg = 4,
        Stamina = 5,
        StaminaReg = 6,
    }

    public enum BaseStatID : int
    {
        Health = 1,
        HealthReg = 2,
        Mana = 3,
        ManaReg = 4,
        Stamina = 5,
        StaminaReg = 6,
        Walk_Speed = 100,
        Run_Consumption = 101,
        Run_Speed = 102,
        Jump_Consumption = 103,
        Jump_Height = 104,
    }

    /// <summary>
    /// None, Locked, NoMana and NoStamina match SlotReason by name and value (0 to 3). From 4 on
    /// the two enums differ: 4 is Cooldown here but NoTarget in SlotReason, so a cast keeps the
    /// name only for those first four.
    /// </summary>
    public enum CombatLogFailure : int
    {
        None = 0,
        Locked = 1,
        NoMana = 2,
        NoStamina = 3,
        Cooldown = 4,
        CategoryCooldown = 5,
        CannotCast = 6,
    }

    public enum CombatLogTab : int
    {
        Status = 0,
        DamageDone = 1,
        DamageReceived = 2,
        Xp = 3,
        Costs = 4,
    }

    public enum CombatLogToggle : int
    {
        None = 0,
        Compact = 1,
        Window = 2,
    }

    public static class ConcentrationBalance
    {
        public const float EFFICIENCY_PER_LEVEL = 0.02f;
    }

    public enum ConditionKind : int
    {
        XP = 0,
        PerkLevel = 1,
        StatValue = 2,
        Act = 3,
        Activity = 4,
    }

    public enum CooldownCategory : int
    {
        Melee = 0,
        Movement = 1,
        Spell = 2,
    }

    /// <summary>
    /// Numbering starts at 1, as it does in CustomizableGender and CustomizableRace, so the default
    /// value 0 of each of these enums names no member.
    /// </summary>
    public enum CustomizableColorType : int
    {
        Hair = 1,
        Skin = 2,
        Primary = 3,
        Secondary = 4,
        LeatherPrimary = 5,
        LeatherSecondary = 6,
        BodyArt = 7,
        MetalPrimary = 8,
        MetalSecondary = 9,
        MetalDark = 10,
    }

    public enum CustomizableGender : int
    {
        Male = 1,
        Female = 2,
    }

    /// <summary>
    /// Hat / Hair / Eyebrows / Face / FacialHair / Body / Arms / Glove / Back / Legs / Belt / Shoe.
    /// </summary>
    public enum CustomizablePartType : int
    {
        /// <summary>
        /// Values come in blocks by tens: 1–5, 10–13 and 20–22. Zero and any number between the
        /// blocks names no part.
        /// </summary>
        Hat = 1,
        Hair = 2,
        Eyebrows = 3,
        Face = 4,
        FacialHair = 5,
        Body = 10,
        Arms = 11,
        Glove = 12,
        Back = 13,
        Legs = 20,
        Belt = 21,
        Shoe = 22,
    }

    public enum CustomizableRace : int
    {
        Human = 1,
        Dwarf = 2,
        Elf = 3,
        Orc = 4,
    }

    public static class DashBalance
    {
        public const float STAMINA_BASE = 30f;
        public const float STAMINA_PER_RANK = 1f;
        public const float SPEED_BASE = 10f;
        public const float SPEED_PER_METER = 2f;
        public const float XP_COMPLEXITY = 10f;
        public const float XP_SHARE_DASH = 0.1f;
    }

    public static class DeathBalance
    {
        public const float FADE_SECONDS = 1f;
        public const float RESPAWN_SECONDS = 10f;
        public const float BODY_SECONDS = 10f;
        public const float CAMERA_MOVE_SECONDS = 0.75f;
    }

    /// <summary>
    /// Completed is 0, the byte's default value, and every abort, shutdown or crash kind is
    /// non-zero.
    /// </summary>
    public enum DedicatedMatchEnd : byte
    {
        Completed = 0,
        AbortedUnderpopulated = 1,
        AbortedUnfilled = 2,
        Shutdown = 3,
        Crash = 4,
    }

    public static class DexterityBalance
    {
        public const float STAMINA_REG_PER_POINT = 0.005f;
        public const float BASE_VALUE = 10f;
    }

    /// <summary>
    /// ElementGroup has no None member, so its default value is Gas. ElementType, by contrast,
    /// reserves 0 for None.
    /// </summary>
    public enum ElementGroup : int
    {
        Gas = 0,
        Liquid = 1,
        Metal = 2,
        Acid = 3,
        Radioactive = 4,
    }

    public enum ElementType : int
    {
        None = 0,
        Air = 1,
        Water = 2,
        Copper = 3,
        Iron = 4,
        Gold = 5,
    }

    public static class EnduranceBalance
    {
        public const float EFFICIENCY_PER_LEVEL = 0.02f;
    }

    /// <summary>
    /// Numbering is shifted against EnemySkillRole: None takes 0 here, so LightAttack is 1 here but
    /// 0 there. Orbit and Gather also split into On and Off pairs here, so no single offset
    /// converts between the two enums.
    /// </summary>
    public enum EnemyAction : byte
    {
        None = 0,
        LightAttack = 1,
        HeavyAttack = 2,
        Dash = 3,
        Pull = 4,
        Levitate = 5,
        Push = 6,
        OrbitOn = 7,
        OrbitOff = 8,
        GatherOn = 9,
        GatherOff = 10,
    }

    public enum EnemyArchetypeId : byte
    {
        None = 0,
        Melee = 1,
        Caster = 2,
        Hybrid = 3,
    }

    public enum EnemySkillRole : byte
    {
        LightAttack = 0,
        HeavyAttack = 1,
        Dash = 2,
        Pull = 3,
        Levitate = 4,
        Push = 5,
        Orbit = 6,
        Gather = 7,
    }

    /// <summary>
    /// A default EnemyState is Spawn, because Spawn holds the value 0.
    /// </summary>
    public enum EnemyState : byte
    {
        Spawn = 0,
        Acquire = 1,
        Chase = 2,
        Engage = 3,
        Evade = 4,
        Gated = 5,
        Dead = 6,
    }

    /// <summary>
    /// All fields are floats with no initialisers, so a default EnemyTuning is all zeros. Every
    /// value must be supplied by whoever builds it.
    /// </summary>
    public struct EnemyTuning
    {
        public float reactionTime;
        public float decisionInterval;
        public float aimError;
        public float leadSkill;
        public float dodgeChance;
        public float aggression;
        public float preferredRange;
        public float engageRange;
        public float manaFloor;
    }

    public enum FlightDestination : byte
    {
        Hold = 0,
        Orbit = 1,
    }

    /// <summary>
    /// A flat snapshot of an enemy's current state, resume state and time in state, together with
    /// its dead, gated, target, distance, range, sight and evade conditions. As a struct it is
    /// copied on assignment, so changing a copy leaves the caller's value unchanged.
    /// </summary>
    public struct FsmInput
    {
        public EnemyState state;
        public EnemyState resumeState;
        public float stateElapsed;
        public bool dead;
        public bool gated;
        public bool hasTarget;
        public float distance;
        public float engageRange;
        public bool lineOfSight;
        public bool evadeRequested;
        public bool evadeDone;
    }

    /// <summary>
    /// Implements Fusion's INetworkInput, so it must remain an unmanaged struct. lookEpoch is a
    /// byte and wraps from 255 back to 0. barScroll is signed, so it carries scrolls in both
    /// directions within −128 to 127.
    /// </summary>
    public struct FusionInput : INetworkInput
    {
        public NetworkButtons buttons;
        public Vector2 direction;
        public Vector2 lookRotation;
        public byte lookEpoch;
        public NetworkBool hasLook;
        public sbyte barScroll;
    }

    /// <summary>
    /// Values run from 0 to 10 with no gaps: Jump, Run, the eight action slots, then
    /// TelekinesisMark.
    /// </summary>
    public enum FusionInputButton : int
    {
        Jump = 0,
        Run = 1,
        Action_1 = 2,
        Action_2 = 3,
        Action_3 = 4,
        Action_4 = 5,
        Action_5 = 6,
        Action_6 = 7,
        Action_7 = 8,
        Action_8 = 9,
        TelekinesisMark = 10,
    }

    public enum GameModeState : int
    {
        Starting = 0,
        Running = 1,
        Closing = 2,
    }

    /// <summary>
    /// The playable modes are 0 or multiples of 1000, while the two non-modes are negative. A sign
    /// test therefore separates None and ANY from every playable value.
    /// </summary>
    public enum GameModeType : int
    {
        /// <summary>No mode given; ANY is a matchmaking preference for every mode. Neither is a playable mode.</summary>
        None = -1,
        ANY = -2,
        Singleplayer = 0,
        Arena_Deathmatch = 1000,
        Playground_Football = 2000,
    }

    public static class GatherBalance
    {
        public const float UPKEEP = 0.5f;
        public const float XP_COMPLEXITY = 3f;
    }

    public enum GoalCredit : int
    {
        None = 0,
        Goal = 1,
        OwnGoal = 2,
    }

    public interface ICharacterPreview
    {
        bool IsActive { get; }
        void SetActive(bool _active);
        void Apply(CharacterAppearance _appearance);
        /// <summary>Orbit the figure: degrees per second, around its own axis.</summary>
        void Rotate(float _degrees);
        /// <summary>Position the camera on the figure's height and the part of it that fills the viewport.</summary>
        void Frame(PreviewFraming _framing);
    }

    public interface ICombatLogSource
    {
        void Poll(CombatLogContext _context);
        void Reset();
    }

    /// <summary>
    /// Exposes the rules and match length for reading and receives phase, per-user conduct and end
    /// callbacks. Conduct comes as one of the four LeaveKind words paired with a user id string.
    /// </summary>
    public interface IDedicatedMatchHost
    {
        PopulationRules Rules { get; }
        int MatchSeconds { get; }
        void OnPhase(MatchPhase _phase);
        void OnConduct(string _userId, LeaveKind _kind);
        void OnMatchOver(DedicatedMatchEnd _end);
    }

    /// <summary>
    /// All three collections are keyed by a user id string. HeldSecondsLeft maps a held user's id
    /// to the seconds remaining as a double, and the read-only collection types give callers no way
    /// to change them through this interface.
    /// </summary>
    public interface IDedicatedMatchView
    {
        System.Collections.Generic.IReadOnlyCollection<string> ConnectedUsers { get; }
        System.Collections.Generic.IReadOnlyCollection<string> HeldUsers { get; }
        System.Collections.Generic.IReadOnlyDictionary<string, double> HeldSecondsLeft { get; }
        bool Knows(string _userId);
    }

    public interface IGameMode_initUnitPlayer
    {
        /// <summary>
        /// All three out parameters must be assigned by any implementation before it returns, as C#
        /// requires, so an implementer cannot leave the perks, stats or skill list unset.
        /// </summary>
        void InitUnitPlayerFromClient(UnitPlayer _player, out Dictionary<int, PerkState> _perksDict, out Dictionary<int, Stat> _statsDict, out List<SkillDefinition> _skillList);
    }

    public interface IGameMode_loadPlayerConfig
    {
        void LoadClientPlayerConfig(Dictionary<int, PerkState> _perksDict, out List<Skill> _skills, out List<ActionBarSettings> _actionBars);
    }

    public interface IGameMode_withPlayer
    {
        UnitPlayer player { get; }
        Dictionary<int, PerkState> GetPlayerPerks(PlayerRef _player);
    }

    public interface IGameMode_withRespawnPlayer
    {
        void RespawnPlayerUnit(PlayerRef _player);
    }

    public interface IGameMode_withSelectedUnit
    {
        UnitBase selectedUnit { get; }
    }

    public interface IGameMode_withTeams
    {
        int TeamOf(PlayerRef _player);
        int TeamCount { get; }
    }

    /// <summary>
    /// Health, Mana and Stamina can be set, but their maxima are read-only, so callers can change
    /// resource levels but not caps. Position and Rotation have no setters, so Teleport is the only
    /// way to move the hero through this interface.
    /// </summary>
    public interface IHeldHero
    {
        bool Dead { get; }
        float Health { get; set; }
        float MaxHealth { get; }
        float Mana { get; set; }
        float MaxMana { get; }
        float Stamina { get; set; }
        float MaxStamina { get; }
        Vector3 Position { get; }
        Quaternion Rotation { get; }
        void Teleport(Vector3 _position, Quaternion _rotation);
    }

    public interface IHeldHeroObject
    {
        bool HeldObjectValid { get; }
        void DespawnHeld();
        void ReturnFromHold(int _liveTicks);
    }

    /// <summary>
    /// S13 identity resolution: the dedicated process proves an opaque signed ticket +
    /// account session; stats are looked up by verified user_id only. Production resolves
    /// through this server's own configured backend; tests supply a deterministic fake.
    /// </summary>
    public interface IIdentityResolver
    {
        /// <summary>
        /// Returns UnityEngine.Awaitable, whose instances Unity pools, so each returned value
        /// should be awaited only once.
        /// </summary>
        UnityEngine.Awaitable<ApiResult<IdentityData>> Resolve(string _userId, string _ticket, string _session);
    }

    /// <summary>
    /// Client-side supplier of the signed authorisation ticket (POST /api/v1/game/
    /// identity-ticket), so reserved joins prove account identity. Always safe to call:
    /// at registration it yields a structured code (NOT_LOGGED_IN/ARMED_REQUIRED/
    /// NET_TEMP_BLOCKED/NET_COOLDOWN), never raw JSON. Tests supply a deterministic fake.
    /// </summary>
    public interface IIdentityTicketService
    {
        bool LoggedIn { get; }
        UnityEngine.Awaitable<ApiResult<IdentityTicketData>> Issue(string _session);
    }

    public interface ILookSource
    {
        CharacterAppearance Load(CustomizableRace _race);
        CustomizableRace LoadSelectedRace();
    }

    public interface ILooksService
    {
        /// <summary>
        /// Look slots are chosen by race and an int slot number; the look itself travels as a
        /// JObject. Saving and deleting both answer with the race's RaceLooksData.
        /// </summary>
        Awaitable<ApiResult<RaceLooksData>> SaveSlot(CustomizableRace _race, int _slot, JObject _look);
        Awaitable<ApiResult<RaceLooksData>> DeleteSlot(CustomizableRace _race, int _slot);
    }

    public interface IMatchProgressApi
    {
        Awaitable<ApiResult<MatchProgressData>> Redeem(string _xpToken, MatchProgressPayload _payload);
    }

    public interface IMatchRecordApi
    {
        Awaitable<ApiResult<MatchRecordData>> Record(string _matchId, MatchRecordPayload _payload);
    }

    public interface IMatchTicketService
    {
        Awaitable<ApiResult<MatchTicketData>> Issue(string _session, string _ruleset);
    }

    /// <summary>
    /// Unlike the other services here, it returns Task rather than UnityEngine.Awaitable. Get and
    /// Cancel are keyed by a request id string, and Cancel's result is an untyped JToken.
    /// </summary>
    public interface IMatchmakingApi
    {
        Task<ApiResult<MatchmakingCreatedData>> Create(QueueChoice _choice);
        Task<ApiResult<MatchmakingStatusData>> Get(string _requestId);
        Task<ApiResult<JToken>> Cancel(string _requestId);
        Task<ApiResult<MatchmakingActiveData>> Active();
    }

    public interface IProgressionResolver
    {
        Awaitable<ApiResult<MatchPlayerData>> Resolve(string _userId, string _ticket, string _session);
    }

    public interface IServerControlPlane
    {
        /// <summary>
        /// Stop is raised with a PoolStop reason. NextAssignment and ReportsSent are Tasks to
        /// await, while Ready, Phase, Conduct, Ended and Draining return nothing.
        /// </summary>
        event System.Action<PoolStop> Stop;
        Task<ServerAssignment> NextAssignment();
        void Ready(string _session);
        void Phase(MatchPhase _phase);
        void Conduct(string _session, string _userId, LeaveKind _kind);
        void Ended(string _session, DedicatedMatchEnd _end);
        void Draining();
        Task ReportsSent();
    }

    /// <summary>What every unit stat is: a scaler or a resource (see Stat).</summary>
    public interface IStat
    {
    }

    /// <summary>
    /// Recalculate's default argument of uint.MaxValue comes from the interface declaration. C#
    /// takes optional values from the static type at the call site, so a call made through
    /// IStatResource or IStatScaler uses uint.MaxValue whatever default an implementing class
    /// declares.
    /// </summary>
    public interface IStatResource : IStat
    {
        float current { get; }
        float min { get; }
        float max { get; }
        float ChangeValue(float _change);
        float SetValue(float _value);
        void Recalculate(uint _revision = uint.MaxValue);
    }

    public interface IStatScaler : IStat
    {
        float value { get; }
        void Recalculate(uint _revision = uint.MaxValue);
    }

    /// <summary>
    /// Each member is its own bit (1, 2, 4, 8, 16), so an object can be in several states at once;
    /// for example, Held | Orbiting is 12. Five of the byte's eight bits are in use.
    /// </summary>
    [System.Flags]
    public enum InteractableState : byte
    {
        None = 0,
        Levitate = 1,
        Force = 2,
        Held = 4,
        Orbiting = 8,
        InFlight = 16,
    }

    /// <summary>
    /// Levitate and Force use the same bits as in InteractableState, but bit 4 is Pull here and
    /// Held there, so a cast between the two enums changes meaning.
    /// </summary>
    [System.Flags]
    public enum InteractionTypes : int
    {
        None = 0,
        Levitate = 1,
        Force = 2,
        Pull = 4,
    }

    public static class IntelligenceBalance
    {
        public const float DAMAGE_PER_LEVEL = 0.01f;
    }

    /// <summary>V7 proof discriminator (byte, versioned 1): what proof a client join carries.</summary>
    public enum JoinProof : byte
    {
        Look = 0,
        Identity = 1,
        Match = 2,
    }

    /// <summary>
    /// Stored vocabulary of the pool's leave report (pool.md § Protocol: leave, decline,
    /// timeout, no-show). The wire contract fixes exactly these words; forfeit is
    /// conduct — there is no enum value for it and never will be.
    /// </summary>
    public enum LeaveKind : byte
    {
        Leave = 0,
        Decline = 1,
        Timeout = 2,
        NoShow = 3,
    }

    public enum LedgerGroup : int
    {
        None = 0,
        Cost = 1,
        Force = 2,
        Material = 3,
        Physical = 4,
        Elemental = 5,
        Toxic = 6,
        Bleed = 7,
    }

    public enum LedgerKind : int
    {
        Mana = 0,
        Stamina = 1,
        GlobalCooldown = 2,
        CategoryCooldown = 3,
        Duration = 4,
        Damage = 5,
        Xp = 6,
    }

    /// <summary>
    /// Tags sit in blocks that start at multiples of 20: 0, 20, 40, 60, 80, 100, 120, 140 and 160.
    /// Within each block the numbers run on from the block's start.
    /// </summary>
    public enum LedgerTag : int
    {
        Cast = 0,
        Upkeep = 1,
        Absorb = 2,
        Swing = 3,
        Weight = 4,
        Movement = 5,
        Kinetic = 20,
        Wind = 21,
        Earth = 22,
        Gold = 40,
        Iron = 41,
        Copper = 42,
        Water = 43,
        Air = 44,
        Piercing = 60,
        Slashing = 61,
        Blunt = 62,
        Heat = 80,
        Cold = 81,
        Electric = 82,
        Poison = 100,
        Radiation = 101,
        Gas = 102,
        Acid = 103,
        Bleed = 120,
        True = 140,
        Mana = 160,
        Stamina = 161,
        Concentration = 162,
        Endurance = 163,
        Intelligence = 164,
        Wisdom = 165,
        Strength = 166,
        Dexterity = 167,
        Telekinesis = 168,
        ManaShield = 169,
        Dash = 170,
        AirDash = 171,
        Gatherer = 172,
        Hunter = 173,
        Marksman = 174,
    }

    public static class LevitateBalance
    {
        public const float MANA = 5f;
        public const float SECONDS = 6f;
        public const float XP_COMPLEXITY = 5f;
    }

    public enum LogoutReason : int
    {
        User = 0,
        SessionEnded = 1,
    }

    public static class ManaShieldBalance
    {
        public const float MANA_PER_DAMAGE_BASE = 2f;
        public const float MANA_PER_DAMAGE_PER_LEVEL = 0.2f;
        public const float UPKEEP = 0.5f;
        public const float XP_PER_MANA_PAID = 1f;
        public const float XP_SHARE_SHIELD = 0.5f;
    }

    /// <summary>
    /// S10 last-player phases, versioned on the wire (2·D9's byte vocabulary):
    /// Playing → Paused (last player gone on a Decline/Timeout/Leave/no-show, not the
    /// final one) or Playing → Ended; Paused → Playing (someone rejoins before the held
    /// seat runs out) or Paused → Ended (never refills); a failed start from Filling is
    /// Aborted.
    /// </summary>
    public enum MatchPhase : byte
    {
        Playing = 0,
        Ended = 1,
        Filling = 2,
        Paused = 3,
        Aborted = 4,
    }

    /// <summary>
    /// to is nullable while from is not, so an interval can carry a start with no end, and readers
    /// must handle a null to.
    /// </summary>
    public struct MatchRecordInterval
    {
        public int from;
        public int? to;
    }

    public enum MatchRulesetType : byte
    {
        Fun = 1,
        Swift = 2,
        Progression = 3,
        Season = 4,
    }

    /// <summary>
    /// The member names do not match MatchmakingStatus one for one: EXPIRED has no same-named
    /// member here, and Idle and Joining have no status string.
    /// </summary>
    public enum MatchmakingState : int
    {
        Idle = 0,
        Queued = 1,
        Assigned = 2,
        Joining = 3,
        Joined = 4,
        Failed = 5,
        Cancelled = 6,
    }

    public static class MatchmakingStatus
    {
        public const string QUEUED = "queued";
        public const string ASSIGNED = "assigned";
        public const string JOINED = "joined";
        public const string CANCELLED = "cancelled";
        public const string EXPIRED = "expired";
        public const string FAILED = "failed";
    }

    public enum ModifierKind : int
    {
        ManaCost = 0,
        StaminaCost = 1,
    }

    public enum MoveMode : byte
    {
        Hold = 0,
        Approach = 1,
        Strafe = 2,
        Kite = 3,
        Reposition = 4,
    }

    public enum NetPeer : int
    {
        Offline = 0,
        Client = 1,
        Host = 2,
    }

    public enum NodeState : int
    {
        Unlocked = 0,
        Next = 1,
        Hidden = 2,
        Unreachable = 3,
    }

    public static class OrbBalance
    {
        public const float GLOBAL_COOLDOWN_PER_LEVEL = 0.025f;
        /// <summary>Voltage low; XP_BY shares: temperature-outcome 0.5, material/importance 0.3, force 0.3.</summary>
        public const float XP_COMPLEXITY = 22f;
        public const float XP_SHARE_TEMPERATURE = 0.5f;
        public const float XP_SHARE_MATERIAL = 0.3f;
        public const float XP_SHARE_FORCE = 0.3f;
    }

    public static class OrbitBalance
    {
        public const float UPKEEP_BASE_PER_OBJECT = 0.5f;
        public const float UPKEEP_PER_KG = 0.1f;
        public const float UPKEEP_PER_KG_PER_LEVEL = 0.008f;
        public const float UPKEEP_PER_KG_FLOOR = 0.025f;
        public const float XP_COMPLEXITY = 3f;
    }

    public enum PassiveSource : int
    {
        Level = 0,
        Value = 1,
    }

    /// <summary>
    /// Implements INetworkStruct, so it must stay unmanaged. The counters are shorts, limited to
    /// 32767, and damage is an int.
    /// </summary>
    public struct PlayerMatchStats : INetworkStruct
    {
        public byte team;
        public short kills;
        public short deaths;
        public short assists;
        public short goals;
        public short ownGoals;
        public int damage;
    }

    public enum PoolLight : int
    {
        Grey = 0,
        Green = 1,
        Yellow = 2,
        Red = 3,
    }

    public enum PoolReportEnd : byte
    {
        Delivered = 0,
        Refused = 1,
        GaveUp = 2,
        Superseded = 3,
    }

    public enum PoolStop : byte
    {
        Drain = 0,
        Fatal = 1,
        Reregister = 2,
    }

    public enum PoolTile : int
    {
        Servers = 0,
        Matches = 1,
        Seats = 2,
        Searching = 3,
    }

    /// <summary>
    /// AbortedUnfilled is 4 here but 2 in DedicatedMatchEnd, so the same name does not mean the
    /// same number across these enums.
    /// </summary>
    public enum PopulationState : byte
    {
        Filling = 0,
        Playing = 1,
        Paused = 2,
        Aborted = 3,
        AbortedUnfilled = 4,
    }

    /// <summary>
    /// S7.5 typed outcome vocabulary mirrored on both sides (the server serializes these
    /// names), so the client late-section mirror fails closed on an unknown kind/action.
    /// </summary>
    public enum PostMatchOutcomeKind
    {
        Pending = 0,
        EndSession = 1,
        Continue = 2,
    }

    public enum PostMatchPhase : byte
    {
        None = 0,
        Voting = 1,
        Reveal = 2,
        Loading = 3,
        EndSession = 4,
    }

    public enum PostMatchScreen : int
    {
        None = 0,
        Score = 1,
        Vote = 2,
        Reveal = 3,
    }

    public enum PreviewFraming : int
    {
        Full = 0,
        Head = 1,
        UpperBody = 2,
        LowerBody = 3,
    }

    /// <summary>
    /// [System.Serializable] lets Unity serialise the struct in inspector fields and lists. Each
    /// entry pairs a PreviewFraming with a height and a size.
    /// </summary>
    [System.Serializable]
    public struct PreviewFramingView
    {
        public PreviewFraming framing;
        public float height;
        public float size;
    }

    public static class PullBalance
    {
        public const float MANA_BASE = 3f;
        public const float MANA_PER_MASS = 0.1f;
        public const float HOLD_SECONDS = 3.5f;
        public const float XP_COMPLEXITY = 3f;
    }

    public static class PushBalance
    {
        public const float MANA_BASE = 5f;
        public const float MANA_PER_KG = 1f;
        public const float SPEED_COST_PER_LEVEL = 0.05f;
        public const float SPEED_COST_EXPONENT = 2f;
        public const float IMPACT_FLAT = 3f;
        public const float IMPACT_PER_KG = 2f;
        public const float IMPACT_REFERENCE_MASS = 1f;
        public const float IMPACT_MASS_EXPONENT = 1f;
        public const float XP_COMPLEXITY = 10f;
    }

    /// <summary>
    /// What a Push may select, by selection size: alone it is the old single-target Push; with more
    /// than one selected it is an area impulse at the selection's centroid, except that an orbiting
    /// object stops the shape — the oldest one orbits instead (OrbitPush) and the rest are ignored.
    /// </summary>
    public enum PushSelection : int
    {
        Nothing = 0,
        Area = 1,
        OrbitOldest = 2,
    }

    public enum RampCap : int
    {
        None = 0,
        TopLevel = 1,
        RankTen = 2,
    }

    public enum RankedSwitch : int
    {
        Unknown = 0,
        Host = 1,
        Server = 2,
    }

    public enum RequirementIcon : int
    {
        Perk = 0,
        Xp = 1,
        Act = 2,
        Quest = 3,
    }

    public enum SaveVerdict : byte
    {
        Saved = 0,
        Resend = 1,
        Keep = 2,
        Drop = 3,
    }

    public enum ServerState : byte
    {
        Booting = 0,
        Idle = 1,
        Starting = 2,
        Running = 3,
        Ending = 4,
        Exiting = 5,
        Drained = 6,
    }

    public enum SessionEnd : int
    {
        HostLeft = 0,
        ConnectionLost = 1,
    }

    [System.Flags]
    public enum SkillCategory
    {
        None = 0,
        Spell = 1,
        Physical = 2,
        Movement = 4,
        Weapon = 8,
        Light = 16,
        Heavy = 32,
        Toggle = 64,
        Telekinesis = 128,
        Wind = 256,
        Earth = 512,
        Fire = 1024,
        Water = 2048,
        Soul = 4096,
        Shield = 0x00002000
    }

    public enum SkillParameterType : int
    {
        Single = 0,
        Dual = 1,
        Passive = 2,
    }

    public enum SlotReason : int
    {
        None = 0,
        Locked = 1,
        NoMana = 2,
        NoStamina = 3,
        NoTarget = 4,
        OutOfRange = 5,
        Unavailable = 6,
    }

    public enum SlotRenderer : int
    {
        Level = 0,
        Force = 1,
        Range = 2,
        Speed = 3,
        Size = 4,
        Temperature = 5,
        Material = 6,
        Mass = 7,
    }

    public enum SlotState : int
    {
        Empty = 0,
        Filled = 1,
        Damaged = 2,
    }

    public enum StatColumn : int
    {
        Left = 0,
        Right = 1,
    }

    public enum StatDefinitionType : int
    {
        Perk = 0,
        Flat = 1,
    }

    /// <summary>
    /// Holds the same defId, duration and three values as StatusNetworked. It lacks the instance
    /// id, start tick and source that the networked form adds.
    /// </summary>
    public struct StatusApplication
    {
        public byte defId;
        public int durationTicks;
        public float v0;
        public float v1;
        public float v2;
    }

    public enum StatusCategory : int
    {
        Buff = 0,
        Debuff = 1,
    }

    public enum StatusID : byte
    {
        None = 0,
        Burn = 1,
        Chill = 2,
        HotMetal = 3,
        Stunned = 4,
        ManaShield = 5,
    }

    public struct StatusNetworked : INetworkStruct
    {
        /// <summary>
        /// WORDS is a fixed number, not derived from the fields, so adding or resizing a field
        /// leaves it out of step unless it is updated as well.
        /// </summary>
        public const int WORDS = 7;

        public byte defId;
        public byte instanceId;
        public int startTick;
        public int durationTicks;
        public PlayerRef source;
        public float v0;
        public float v1;
        public float v2;
    }

    public enum StatusSfxKind : int
    {
        Applied = 0,
        Removed = 1,
    }

    /// <summary>
    /// Independent is the only member and also the default, so every value of this enum is either
    /// Independent or unnamed.
    /// </summary>
    public enum StatusStackPolicy : int
    {
        Independent = 0,
    }

    public static class StrengthBalance
    {
        public const float DAMAGE_PER_POINT = 0.05f;
        public const float HEAVY_FACTOR = 1.2f;
        /// <summary>Magnitudes are offsets from 10: delta = experience − 10 (StageCalculations.points), unclamped in both directions.</summary>
        public const float BASE_VALUE = 10f;
    }

    /// <summary>
    /// V6 Session-stuck run (valid_versions.md [6]): three escalating answers to
    /// repeated progress loss, escalated deterministically by a stall detector.
    /// The phase order is part of the contract and pinned by the V6 proof.
    /// </summary>
    public enum StuckAction : byte
    {
        None = 0,
        Jump = 1,
        Repath = 2,
        NewPoint = 3,
    }

    /// <summary>
    /// stage is a plain int with no bounds of its own here, and elapsed is a float. Both are zero,
    /// with a zero anchor, in a default StuckState.
    /// </summary>
    public struct StuckState
    {
        public Vector3 anchor;
        public float elapsed;
        public int stage;
    }

    /// <summary>
    /// Numbering starts at 1, so a default SwiftStartingTier (0) names no tier.
    /// </summary>
    public enum SwiftStartingTier : byte
    {
        Beginner = 1,
        Veteran = 2,
        Expert = 3,
    }
}
