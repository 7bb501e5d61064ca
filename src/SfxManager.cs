/*
 * Keeps the Inspector-assigned sound clips and world-sound settings in a scene singleton. Lookup
 * methods turn skill, soul-weapon perk and status ids into clips and return null where no clip is
 * set. Allows and GameplayAllowed decide whether a gameplay sound may play during a match freeze,
 * and ApplyWorldSettings copies the spatial settings onto a given AudioSource. Awake keeps the
 * first registered instance and destroys the game object of any later one; OnDestroy clears the
 * static only for the registered instance.
 */
using EvraRex;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    ///<summary>
    /// User-tweakable sounds of the chronicle: the HUD notification chime and one clip per
    /// skill, edited in the Inspector.
    /// </summary>
    public class SfxManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; duplicates never replace it.
        /// </summary>
        private static SfxManager _instance;

        [Header("UI")]
        public AudioClip notification;
        public AudioClip menuSelect;
        public AudioClip menuBack;

        [Tooltip("A soft, short clock tick on each of 3, 2, 1 while a paused match resumes")]
        public AudioClip uiResumeTick;
        [Tooltip("A low chime, once, the moment play resumes")]
        public AudioClip uiResumeChime;

        /// <summary>
        /// Stored for the resume countdown sounds; the 0..1 range is enforced only in the
        /// Inspector.
        /// </summary>
        [Range(0f, 1f)]
        public float uiResumeTickVolume = 0.2f;

        [Range(0f, 1f)]
        public float uiResumeChimeVolume = 0.45f;

        [Header("Skills")]
        public AudioClip skillDash;
        public AudioClip skillAirDash;
        public AudioClip skillPush;
        public AudioClip skillPull;
        public AudioClip skillLevitate;

        [Header("Skills - Weapons")]
        // one swing clip per soul weapon and mastery
        public AudioClip weaponSwordLight;
        public AudioClip weaponSwordHeavy;
        public AudioClip weaponDaggerLight;
        public AudioClip weaponDaggerHeavy;
        public AudioClip weaponHammerLight;
        public AudioClip weaponHammerHeavy;

        [Tooltip("The hero switched the soul weapon on the bar it is playing")]
        public AudioClip weaponSwitch;

        [Header("Buffs")]
        [Tooltip("buff<Status>On: the status appears on a unit")]
        public AudioClip buffManaShieldOn;
        [Tooltip("buff<Status>Off: the status leaves a unit (switched off, out of mana, death)")]
        public AudioClip buffManaShieldOff;

        [Header("Debuffs")]
        [Tooltip("debuff<Status>Applied: applied or refreshed")]
        public AudioClip debuffBurnApplied;
        [Tooltip("debuff<Status>Tick: while it deals damage; fire ticks at most once per Burn Sound Interval")]
        public AudioClip debuffBurnTick;
        public AudioClip debuffChillApplied;
        [Tooltip("The fire sound for now (user, 2026-09-30); shares the Burn Sound Interval")]
        public AudioClip debuffHotMetalApplied;
        public AudioClip debuffHotMetalTick;

        [Header("Character")]
        [Tooltip("A direct hit reached the unit (a fully absorbed one too); DoT ticks use their debuff's Tick sound")]
        public AudioClip characterHit;

        [Header("Footsteps")]
        [Tooltip("FootL/FootR from a walk, strafe or dash clip; a random variant, never the previous one")]
        public AudioClip[] footstepWalk;
        [Tooltip("FootL/FootR from a run clip")]
        public AudioClip[] footstepRun;
        [Tooltip("The unit left the ground rising (no pack event; from the animator-driving Render)")]
        public AudioClip[] footstepJumpStart;
        [Tooltip("The Land event")]
        public AudioClip[] footstepLand;
        [Range(0f, 1f), Tooltip("Times World Volume; quieter than combat")]
        public float footstepVolume = 0.5f;
        [Min(0f), Tooltip("At most one step per unit within this many seconds: a blend tree fires the events of several clips at once")]
        public float footstepMinInterval = 0.18f;

        [Header("World Sound (at the unit, SoundEffects mixer group)")]
        [Tooltip("Off: each player hears only their own hero. On: every unit is heard (user 2026-10-05, superseding D-chronicle-155)")]
        public bool hearOtherUnits = true;
        [Range(0f, 1f), Tooltip("0 = 2D, 1 = fully 3D at the unit; min/max distance and rolloff apply above 0")]
        public float worldSpatialBlend = 1f;
        [Range(0f, 1f)]
        public float worldVolume = 1f;
        [Min(0f)]
        public float worldMinDistance = 2f;
        [Min(0f)]
        public float worldMaxDistance = 30f;
        /// <summary>
        /// When left unset in the Inspector this is the enum's first value, Logarithmic.
        /// </summary>
        public AudioRolloffMode worldRolloff;
        [Min(0f), Tooltip("At most one hit sound per unit within this many seconds")]
        public float hitSoundMinInterval = 0.15f;
        [Min(0f), Tooltip("At most one fire sound (Burn, Hot Metal: apply and ticks together) per unit within this many seconds; damage still ticks every tick")]
        public float burnSoundInterval = 3f;

        /// <summary>
        /// Logs an error when no instance is registered but still returns null. Code that can run
        /// without one should check Exists first.
        /// </summary>
        public static SfxManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.LogError("SfxManager instance is null!");
                }
                return _instance;
            }
        }

        /// <summary>
        /// Checks without logging, unlike Instance.
        /// </summary>
        public static bool Exists => _instance != null;

        // `_gameplay` sounds stop while the match is frozen; the rule as a pure function
        public static bool Allows(bool _gameplay, bool _frozen)
        {
            return !_gameplay || !_frozen;
        }

        // what an emitter of gameplay sounds checks before it plays
        public static bool GameplayAllowed => Allows(true, MatchFreeze.IsFrozen);

        // the configured clip for a cast, or null while it has none. `_weaponStep` is only read
        // for the two WeaponAttack ids, where it picks the swing sound of the soul weapon
        public AudioClip ForCast(int _skillId, int _weaponStep)
        {
            switch ((GameMode_withChronicle.SkillID)_skillId)
            {
                case GameMode_withChronicle.SkillID.Dash:
                    return skillDash;
                case GameMode_withChronicle.SkillID.AirDash:
                    return skillAirDash;
                case GameMode_withChronicle.SkillID.Push:
                    return skillPush;
                case GameMode_withChronicle.SkillID.Pull:
                    return skillPull;
                case GameMode_withChronicle.SkillID.Levitate:
                    return skillLevitate;
                case GameMode_withChronicle.SkillID.WeaponAttack_Light:
                    return ForWeapon(_weaponStep, false);
                case GameMode_withChronicle.SkillID.WeaponAttack_Heavy:
                    return ForWeapon(_weaponStep, true);
                default:
                    return null;
            }
        }

        // the swing of a soul weapon: its perk picks the weapon, the casting skill picks the
        // mastery. Null when the perk is unknown.
        private AudioClip ForWeapon(int _weaponStep, bool _heavy)
        {
            if (!SoulWeapons.TryGet(_weaponStep, out SoulWeaponEntry _weapon))
                return null;

            switch ((GameMode_withChronicle.PerkID)_weapon.perkID)
            {
                case GameMode_withChronicle.PerkID.SoulWeapon_Sword:
                    return _heavy ? weaponSwordHeavy : weaponSwordLight;
                case GameMode_withChronicle.PerkID.SoulWeapon_Dagger:
                    return _heavy ? weaponDaggerHeavy : weaponDaggerLight;
                case GameMode_withChronicle.PerkID.SoulWeapon_Hammer:
                    return _heavy ? weaponHammerHeavy : weaponHammerLight;
                default:
                    return null;
            }
        }

        // the configured clip for a status appearing on the unit: null for a status without a clip
        public AudioClip ForStatusApplied(byte _defId)
        {
            switch ((StatusID)_defId)
            {
                case StatusID.ManaShield:
                    return buffManaShieldOn;
                case StatusID.Burn:
                    return debuffBurnApplied;
                case StatusID.Chill:
                    return debuffChillApplied;
                case StatusID.HotMetal:
                    return debuffHotMetalApplied;
                default:
                    return null;
            }
        }

        // the end edge: only Mana Shield has its own end sound; a lapsed debuff stays silent
        public AudioClip ForStatusRemoved(byte _defId)
        {
            return (StatusID)_defId == StatusID.ManaShield ? buffManaShieldOff : null;
        }

        // the sound of a tick: Burn and Hot Metal have one. Null for a status without a tick sound.
        public AudioClip ForStatusTick(byte _defId)
        {
            switch ((StatusID)_defId)
            {
                case StatusID.Burn:
                    return debuffBurnTick;
                case StatusID.HotMetal:
                    return debuffHotMetalTick;
                default:
                    return null;
            }
        }

        // the world-sound settings onto one speaker
        public void ApplyWorldSettings(AudioSource _source)
        {
            if (_source == null)
                return;

            _source.spatialBlend = worldSpatialBlend;
            _source.rolloffMode = worldRolloff;
            _source.minDistance = worldMinDistance;
            _source.maxDistance = worldMaxDistance;
            _source.volume = worldVolume;
        }

        /// <summary>
        /// The load message is logged even by a duplicate. Destroying the duplicate's whole game
        /// object also removes any other components on it.
        /// </summary>
        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[SfxManager]", EvraRex.Debug.blue) + " loaded");

            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                _instance = this;
            }
        }

        /// <summary>
        /// The identity check keeps a still-registered first instance in place when a destroyed
        /// duplicate goes away.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
