/*
 * Gathers the icon textures the UI uses into one inspector-filled component, reachable through a
 * static instance that Awake registers and OnDestroy clears, with duplicates destroying
 * themselves. The textures sit in nested serializable classes grouped by area (perks, skills,
 * stats, status effects, slots and general UI), so callers reach one through a chained path such
 * as perks.race.human. Any slot left unassigned reads as null, and PickIcon lets a caller try
 * several slots in order and take the first one that is set.
 */
using EvraRex;
using UnityEngine;
using Debug = EvraRex.Debug;

namespace chronicle
{
    public class IconManager : MonoBehaviour
    {
        private static IconManager _instance;
        public static IconManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.LogError("IconManager instance is null!");
                }
                return _instance;
            }
        }
        /// <summary>
        /// Lets callers check for the manager without triggering the error log in the Instance
        /// getter.
        /// </summary>
        public static bool Exists => _instance != null;

        /// <summary>
        /// Unity's serializer creates instances for these serializable class fields, so chained
        /// paths through them reach a texture field, which may itself still be null.
        /// </summary>
        public IconManager_Perks perks;
        public IconManager_Skills skills;
        public IconManager_Stats stats;
        public IconManager_Status status;
        public IconManager_Slots slots;
        public IconManager_UI ui;



        /// <summary>
        /// Each class below is a plain serializable container of texture slots with no behavior. It
        /// groups its fields under one foldout in the inspector.
        /// </summary>
        [System.Serializable]
        public class IconManager_Perks_Base
        {
            public Texture2D health;
            public Texture2D healthReg;
            public Texture2D mana;
            public Texture2D manaReg;
            public Texture2D stamina;
            public Texture2D staminaReg;
        }

        [System.Serializable]
        public class IconManager_Perks_Attributes
        {
            public Texture2D strength;
            public Texture2D dexterity;
            public Texture2D constitution;
            public Texture2D intelligence;
            public Texture2D wisdom;
            public Texture2D charisma;
        }

        [System.Serializable]
        public class IconManager_Perks_Affinity
        {
            public Texture2D soul;
            public Texture2D wind;
            public Texture2D earth;
            public Texture2D firePlus;
            public Texture2D fireMinus;
            public Texture2D water;
            public Texture2D temperature;
        }

        /// <summary>
        /// A flat set of eleven slots, one per resistance kind.
        /// </summary>
        [System.Serializable]
        public class IconManager_Perks_Resistance
        {
            public Texture2D piercing;
            public Texture2D slashing;
            public Texture2D blunt;
            public Texture2D heat;
            public Texture2D cold;
            public Texture2D electric;
            public Texture2D poison;
            public Texture2D radiation;
            public Texture2D gas;
            public Texture2D acid;
            public Texture2D bleed;
        }

        /// <summary>
        /// These slots are separate from the similarly named ones in IconManager_Skills, so a perk
        /// and a skill can show different art or one can be left unassigned.
        /// </summary>
        [System.Serializable]
        public class IconManager_Perks_SkillComponents
        {
            public Texture2D dash;
            public Texture2D airDash;
            public Texture2D telekinesis;
            public Texture2D soulWeapon_light;
            public Texture2D soulWeapon_heavy;
            public Texture2D soulWeapon_sword;
            public Texture2D soulWeapon_dagger;
            public Texture2D soulWeapon_hammer;
            public Texture2D giveShape_orb;
            public Texture2D giveShape_thorn;
            public Texture2D giveShape_wall;
            public Texture2D manaShield;
            public Texture2D gatherer;
            public Texture2D hunter;
            public Texture2D marksman;
        }

        [System.Serializable]
        public class IconManager_Perks_Evolved
        {
            public Texture2D runner;
            public Texture2D marathonRunner;
            public Texture2D speedRunner;
            public Texture2D parkourRunner;
            public Texture2D titansBlood;
        }

        [System.Serializable]
        public class IconManager_Perks_Passive
        {
            public Texture2D conentration;
            public Texture2D endurance;
        }

        /// <summary>
        /// Race slots and named perk slots share this one flat class, and only field order groups
        /// them.
        /// </summary>
        [System.Serializable]
        public class IconManager_Perks_Race
        {
            public Texture2D human;
            public Texture2D quickStudy;
            public Texture2D steadyHand;
            public Texture2D jackOfAllTrades;
            public Texture2D resolve;
            public Texture2D secondWind;
            public Texture2D wanderersLegs;
            public Texture2D humanSpirit;
            public Texture2D broadTraining;
            public Texture2D survivor;
            public Texture2D silverTongue;

            public Texture2D dwarf;

            public Texture2D orc;
        }

        [System.Serializable]
        public class IconManager_Perks_Categories
        {
            public Texture2D stats;
            public Texture2D skills;
            public Texture2D passive;
            public Texture2D race;
        }

        [System.Serializable]
        public class IconManager_Perks
        {
            public IconManager_Perks_Categories categories;

            public IconManager_Perks_Base @base;
            public IconManager_Perks_Attributes attributes;
            public IconManager_Perks_Affinity affinity;
            public IconManager_Perks_Resistance resistance;
            public IconManager_Perks_SkillComponents skillComponents;
            public IconManager_Perks_Evolved evolved;
            public IconManager_Perks_Passive passive;
            public IconManager_Perks_Race race;
        }



        [System.Serializable]
        public class IconManager_Skills_Categories
        {
            public Texture2D melee;
            public Texture2D movement;
            public Texture2D defense;
            public Texture2D telekinesis;
            public Texture2D shape;
        }

        /// <summary>
        /// Skill icons pair a categories set with individual skill slots, so a skill lookup can
        /// fall back to its category texture through PickIcon.
        /// </summary>
        [System.Serializable]
        public class IconManager_Skills
        {
            [Header("Categories")]
            public IconManager_Skills_Categories categories;

            [Header("Base")]
            public Texture2D dash;
            public Texture2D airDash;
            public Texture2D push;
            public Texture2D levitate;
            public Texture2D pull;
            public Texture2D gather;
            public Texture2D orbit;

            [Header("Defense")]
            public Texture2D manaShield;

            [Header("States")]
            public Texture2D toggledFrame;

            [Header("Melee")]
            public Texture2D weaponAttack_light;
            public Texture2D weaponAttack_heavy;
            public Texture2D weaponBuff;

            [Header("Composite")]
            public Texture2D createShape_orb;
            public Texture2D createShape_thorn;
            public Texture2D createShape_wall;
        }



        /// <summary>
        /// Buff and debuff sets each carry their own frame texture alongside their effect icons.
        /// </summary>
        [System.Serializable]
        public class IconManager_Status_Buffs
        {
            [Header("Frame")]
            public Texture2D frame;

            [Header("Effects")]
            public Texture2D manaShield;
        }

        [System.Serializable]
        public class IconManager_Status_Debuffs
        {
            [Header("Frame")]
            public Texture2D frame;

            [Header("Effects")]
            public Texture2D burn;
            public Texture2D chill;
            public Texture2D hotMetal;
            public Texture2D stunned;
        }

        [System.Serializable]
        public class IconManager_Status
        {
            public IconManager_Status_Buffs buffs;
            public IconManager_Status_Debuffs debuffs;
        }



        [System.Serializable]
        public class IconManager_Slots_Temperature
        {
            public Texture2D deepCold;
            public Texture2D cold;
            public Texture2D neutral;
            public Texture2D hot;
            public Texture2D searing;
        }
        [System.Serializable]
        public class IconManager_Slots_Material
        {
            public Texture2D metal;
            public Texture2D liquid;
            public Texture2D gas;
            public Texture2D acid;
            public Texture2D radioactive;
        }
        [System.Serializable]
        public class IconManager_Slots_Speed
        {
            public Texture2D slow;
            public Texture2D medium;
            public Texture2D fast;
            public Texture2D max;
        }
        [System.Serializable]
        public class IconManager_Slots_Size
        {
            public Texture2D small;
            public Texture2D medium;
            public Texture2D max;
        }
        /// <summary>
        /// Temperature, material, speed and size provide one texture per step (five, five, four and
        /// three of them), whereas level, force, range and mass below have one texture each.
        /// </summary>
        [System.Serializable]
        public class IconManager_Slots
        {
            public IconManager_Slots_Temperature temperature;
            public IconManager_Slots_Material material;
            public IconManager_Slots_Speed speed;
            public IconManager_Slots_Size size;

            [Header("Single glyph, tinted by tier")]
            public Texture2D level;
            public Texture2D force;
            public Texture2D range;
            public Texture2D mass;
        }



        [System.Serializable]
        public class IconManager_Stats_Categories
        {
            public Texture2D primary;
            public Texture2D secondary;
        }

        /// <summary>
        /// Stats hold only a categories set with two slots.
        /// </summary>
        [System.Serializable]
        public class IconManager_Stats
        {
            [Header("Categories")]
            public IconManager_Stats_Categories categories;
        }

        [System.Serializable]
        public class IconManager_UI
        {
            public Texture2D forgeBadge;
            public Texture2D xpRequirement;
            public Texture2D actRequirement;
            public Texture2D questRequirement;
        }

        void Awake()
        {
            Debug.Log($"- {Debug.Colorize("[IconManager]", Debug.blue)} loaded");
            // The duplicate check runs after the log line, so a copy that is about to be destroyed
            // still reports itself as loaded.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }
        void OnDestroy()
        {
            // Only the registered instance clears the static slot, so destroying a rejected
            // duplicate leaves the live manager in place.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // First non-null icon wins; pass id-specific lookups before their category fallback.
        public static Texture2D PickIcon(params Texture2D[] _icons)
        {
            // Checks arguments left to right. For example, PickIcon(specific, fallback) returns
            // fallback when specific is unassigned, and returns null when neither is set or when
            // no arguments are passed.
            foreach (Texture2D _icon in _icons)
                if (_icon != null) return _icon;
            return null;
        }
    }
}
