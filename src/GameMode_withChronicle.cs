/*
 * Base for the chronicle game modes. It holds the shared numeric ids for perks, skills and stats,
 * static skill-parameter factories, and virtual settings that subclasses override. Init builds the
 * perk, stat and skill content and registers it with those settings. The initUnitPlayer members
 * rebuild a client's perks from networked data and derive stats through the subclass's
 * MakeStatsDict. Static helpers send XP adjustment and the XP-grant check to whichever mode is
 * running.
 */
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle
{
    // Network copy - CHANGE CAREFULLY!!!
    // The serialized definition of the perk tree, skill tree and stats
    public abstract class GameMode_withChronicle : GameMode, IGameMode_initUnitPlayer
    {
        public const string lbl = "gameMode.chronicle";
        /// <summary>
        /// Built from lbl, so lblP reads "gameMode.chronicle.perks"; these three are static but not
        /// readonly.
        /// </summary>
        public static string lblP = lbl + ".perks";
        public static string lblS = lbl + ".stats";
        public static string lblC = lbl + ".categories";
        /// <summary>
        /// Ids run in numbered bands: vitals 1–6, attributes 10–15, affinities 20–25, resistances
        /// 31–41, abilities from 1000, and races from 10000 in steps of 100.
        /// </summary>
        public enum PerkID
        {
            Health = 1,
            HealthReg = 2,
            Mana = 3,
            ManaReg = 4,
            Stamina = 5,
            StaminaReg = 6,

            Strength = 10,
            Dexterity = 11,
            Constitution = 12,
            Intelligence = 13,
            Wisdom = 14,
            Charisma = 15,

            Soul = 20,
            Wind = 21,
            Earth = 22,
            FirePlus = 23,
            FireMinus = 24,
            Water = 25,

            Resist_Heat = 31,
            Resist_Cold = 32,
            Resist_Piercing = 33,
            Resist_Slashing = 34,
            Resist_Blunt = 35,
            Resist_Electric = 36,
            Resist_Poison = 37,
            Resist_Radiation = 38,
            Resist_Gas = 39,
            Resist_Bleed = 40,
            Resist_Acid = 41,

            MarathonRunner = 1000,
            SpeedRunner = 1001,
            Runner = 1002,
            ParkourRunner = 1003,
            TitansBlood = 1004,

            Concentration = 2000,
            Endurance = 2001,

            Telekinesis = 3000,
            Dash = 3001,
            AirDash = 3002,
            Gatherer = 3003,
            Hunter = 3004,
            Marksman = 3005,
            GiveShape_Orb = 3100,
            GiveShape_Thorn = 3101,
            GiveShape_Wall = 3102,
            SoulWeapon_Sword = 3202,
            SoulWeapon_Dagger = 3203,
            SoulWeapon_Hammer = 3204,
            ManaShield = 3300,

            Race_Human = 10000,
            Race_Dwarf = 10100,
            Race_Elf = 10200,
            Race_Orc = 10300,
        }

        /// <summary>
        /// Levitate is PerkID.Soul + 0, which is 20, so Levitate through Orbit take 20–24.
        /// </summary>
        public enum SkillID
        {
            Levitate = (int)PerkID.Soul + 0,
            Push = 21,
            Pull = 22,
            Gather = 23,
            Orbit = 24,

            ManaShield = 100,
            Dash = 200,
            AirDash = 201,

            WeaponAttack_Light = 1000,
            WeaponAttack_Heavy = 1001,
            WeaponBuff = 1002,

            CreateShape_Orb = 2000,
            CreateShape_Thorn = 2001,
            CreateShape_Wall = 2002,

            /// <summary>
            /// The arena's default bar offers these too; no definition carries their ids, so
            /// GameMode_Arena_Deathmatch.BuildDefaults leaves their slots empty.
            /// </summary>
            Fireball = 3000,
            IceShard = 3001,
            Heal = 3002,
            Tourniquet = 3003
        };
        /// <summary>
        /// The values 1–41 match PerkID's, and movement adds 100–104, which PerkID does not have.
        /// </summary>
        public enum StatID
        {
            Health = 1,
            HealthReg = 2,
            Mana = 3,
            ManaReg = 4,
            Stamina = 5,
            StaminaReg = 6,

            Strength = 10,
            Dexterity = 11,
            Constitution = 12,
            Intelligence = 13,
            Wisdom = 14,
            Charisma = 15,

            Soul = 20,
            Wind = 21,
            Earth = 22,
            FirePlus = 23,
            FireMinus = 24,
            Water = 25,

            Resist_Heat = 31,
            Resist_Cold = 32,
            Resist_Piercing = 33,
            Resist_Slashing = 34,
            Resist_Blunt = 35,
            Resist_Electric = 36,
            Resist_Poison = 37,
            Resist_Radiation = 38,
            Resist_Gas = 39,
            Resist_Bleed = 40,
            Resist_Acid = 41,

            Walk_Speed = 100,
            Run_Consumption = 101,
            Run_Speed = 102,
            Jump_Consumption = 103,
            Jump_Height = 104,
        };

        /// <summary>
        /// makeSkillParam_Telekinesis always uses this slot.
        /// </summary>
        public const int TELEKINESIS_SLOT = 2;
        /// <summary>
        /// Shared static instances, each keyed by a perk id. Three of them take their id from
        /// ChronicleContent.HumanNode.
        /// </summary>
        public static readonly SkillParameterPassive skillParameter_concentration = new SkillParameterPassive((int)PerkID.Concentration);
        public static readonly SkillParameterPassive skillParameter_endurance = new SkillParameterPassive((int)PerkID.Endurance);
        public static readonly SkillParameterPassive skillParameter_intelligence = new SkillParameterPassive((int)PerkID.Intelligence);
        public static readonly SkillParameterPassive skillParameter_strength = new SkillParameterPassive((int)PerkID.Strength);
        public static readonly SkillParameterPassive skillParameter_wisdom = new SkillParameterPassive((int)PerkID.Wisdom);
        public static readonly SkillParameterPassive skillParameter_steadyHand = new SkillParameterPassive(ChronicleContent.HumanNode(2));
        public static readonly SkillParameterPassive skillParameter_resolve = new SkillParameterPassive(ChronicleContent.HumanNode(4));
        public static readonly SkillParameterPassive skillParameter_broadTraining = new SkillParameterPassive(ChronicleContent.HumanNode(8));
        public static readonly SkillParameterPassive skillParameter_orcishBrutality = new SkillParameterPassive((int)PerkID.Race_Orc);
        /// <summary>
        /// The Earth and Water builders differ only in the stat id and the slot renderer.
        /// </summary>
        public static SkillParameterSingle makeSkillParam_Earth(int _slot)
        { return new SkillParameterSingle((int)StatID.Earth, _slot, 1f, 0f, 1, int.MaxValue, SlotRenderer.Speed); }

        public static SkillParameterSingle makeSkillParam_Water(int _slot)
        { return new SkillParameterSingle((int)StatID.Water, _slot, 1f, 0f, 1, int.MaxValue, SlotRenderer.Material); }

        /// <summary>
        /// Pairs FireMinus with FirePlus in one dual parameter shown with the temperature icon.
        /// </summary>
        public static SkillParameterDual makeSkillParam_Fire(int _slot)
        { return new SkillParameterDual((int)StatID.FireMinus, (int)StatID.FirePlus, _slot, -10f, 100f, 0f, 0f, int.MaxValue, int.MaxValue, SlotRenderer.Temperature,
            ChronicleContent.Icon(i => i.perks.affinity.temperature)); }

        /// <summary>
        /// The slot is fixed to TELEKINESIS_SLOT, and only the renderer can change, with Mass as
        /// the default.
        /// </summary>
        public static SkillParameterSingle makeSkillParam_Telekinesis(SlotRenderer _renderer = SlotRenderer.Mass)
        { return new SkillParameterSingle((int)PerkID.Telekinesis, TELEKINESIS_SLOT, 1f, 0f, 1, int.MaxValue, _renderer); }

        /// <summary>
        /// These defaults go to ContentRegistry.Register in Init; a subclass overrides a property
        /// to change what gets registered.
        /// </summary>
        protected virtual Act act => Act.I;

        protected virtual int perkLevelCap => 0;

        protected virtual TreeVisibility treeVisibility => TreeVisibility.Next;

        protected virtual bool storyActs => false;

        protected virtual IReadOnlyCollection<int> allowedSkills => null;
        protected virtual IReadOnlyDictionary<int, int> perkCaps => null;
        protected virtual IReadOnlyCollection<int> alwaysShownPerks => null;
        protected virtual IReadOnlyCollection<int> neverShownPerks => null;
        protected virtual bool showsResearch => true;
        protected virtual bool showsPerks => true;

        protected virtual bool grantsXP => true;

        /// <summary>
        /// By default XP passes through unchanged.
        /// </summary>
        public virtual float AdjustXP(PerkState _perk, float _xp) { return _xp; }

        // The running mode decides
        public static float AdjustXPForRunningMode(PerkState _perk, float _xp)
        {
            // Falls back to the unchanged XP when the running mode is not a chronicle mode.
            return GameMode.Instance is GameMode_withChronicle mode ? mode.AdjustXP(_perk, _xp) : _xp;
        }

        /// <summary>
        /// True when there is no instance or it is not a chronicle mode; otherwise the mode's
        /// grantsXP decides.
        /// </summary>
        public static bool RunningModeGrantsXP => GameMode.Instance is not GameMode_withChronicle mode || mode.grantsXP;

        /// <summary>
        /// Perks and stats are built before skills, and skills are filtered by allowedSkills before
        /// all of it is registered, so overrides must be in place by the time Init runs.
        /// </summary>
        protected virtual void Init()
        {
            ChronicleContent.BuildPerksAndStats(out var builtPerkCategories, out var builtPerkDefinitions,
                out var builtStatCategories, out var builtStatDefinitions);
            perkCategories = builtPerkCategories;
            perkDefinitions = builtPerkDefinitions;
            statCategories = builtStatCategories;
            statDefinitions = builtStatDefinitions;
            ChronicleContent.BuildSkills(out var builtSkillCategories, out var allSkills);
            skillCategories = builtSkillCategories;
            skillDefinitions = ModeContent.FilterSkills(allSkills, allowedSkills);

            ContentRegistry.Register(perkDefinitions, statDefinitions, skillDefinitions, act, perkLevelCap, treeVisibility, storyActs, perkCaps, alwaysShownPerks, showsResearch, neverShownPerks, showsPerks);
        }

        #region IGameMode_initUnitPlayer
        abstract protected Dictionary<int, Stat> MakeStatsDict(Dictionary<int, PerkState> _perksDict);

        public void InitUnitPlayerFromClient(UnitPlayer _player, out Dictionary<int, PerkState> _perksDict, out Dictionary<int, Stat> _statsDict, out List<SkillDefinition> _skillList)
        {
            // Perk states are rebuilt from the player's networked initial perk data against this
            // mode's definitions.
            _perksDict = PerkState.RebuildFromNetworked(perkDefinitions, _player.initialPerkData.ToArray());
            _statsDict = MakeStatsDict(_perksDict);
            // Stats come from the rebuilt perks, so the client's stats follow the perk data it
            // received.
            _skillList = SelectHeroSkills();
        }

        /// <summary>
        /// Null means the mode offers no spawn point.
        /// </summary>
        protected virtual Transform GetHeroSpawnPoint(PlayerRef _player) { return null; }

        /// <summary>
        /// Returns a new list, so callers can add or remove entries without changing
        /// skillDefinitions.
        /// </summary>
        protected virtual List<SkillDefinition> SelectHeroSkills() { return new List<SkillDefinition>(skillDefinitions); }

        // _perksDict passed in case unlock-conditions have to be considered
        protected virtual void GetHeroDefaults(Dictionary<int, PerkState> _perksDict, out List<Skill> _skills, out ActionBarSettings _bar)
        {
            _skills = new List<Skill>();
            // The default bar has all eight entries null.
            _bar = new ActionBarSettings(null, null, null, null, null, null, null, null);
        }

        public Dictionary<int, Stat> MakeUnitStats(Dictionary<int, PerkState> _perksDict)
        {
            // Public way in to the protected MakeStatsDict.
            return MakeStatsDict(_perksDict);
        }

        #endregion
    }
}
