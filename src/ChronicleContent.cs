/*
 * Assembles the game's static content: campaign acts, chapter data, skill definitions with their
 * categories, and the full perk and stat catalogue. BuildPerksAndStats first creates the perk and
 * stat category dictionaries. It then passes one shared ContentBuilder through Stats and the seven
 * Perks_ methods in a fixed order, and finally reads back the built perks and the collected stats.
 * Every definition finds its category by string key, so the keys created in PerkCategories,
 * StatCategories and BuildSkills must match the lookups further down. Icons come through Icon,
 * which yields null when no IconManager exists, and perks refer to each other only by integer ID
 * inside unlock conditions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fusion;
using UnityEngine;
using UnityEngine.Assertions;
using static chronicle.GameMode_withChronicle;
using Object = UnityEngine.Object;

namespace chronicle;

/// <summary>
/// Holds only static builders, helpers and constants, with no static fields. Each Build method
/// therefore allocates fresh lists and dictionaries on every call.
/// </summary>
public static class ChronicleContent
{
    /// <summary>
    /// Passed as the level count to LevelsLinear for each of the five attributes built through the
    /// Attribute helper in Perks_Attributes. Charisma is built without it.
    /// </summary>
    public const int ATTRIBUTE_LEVELS = 21;

    /// <summary>
    /// Offsets added to the human race base ID, the same sum that Node and HumanNode compute. The
    /// value 2 equals the offset that steadyHand is registered with, 4 is the offset of resolve and
    /// 8 of broadTraining. For example, HumanNode(HUMAN_RESOLVE) returns the ID that the resolve
    /// perk receives in Perks_Races.
    /// </summary>
    public const int HUMAN_STEADY_HAND = 2;
    public const int HUMAN_RESOLVE = 4;
    public const int HUMAN_BROAD_TRAINING = 8;
    
    
    public static List<CampaignAct> BuildCampaign()
    {
        return new List<CampaignAct>()
        {
            new(Act.I, new List<CampaignChapter>()
            {
                new(0, new List<CampaignMission>() {

                }),
                new(1, new List<CampaignMission>()
                {
                    new(_number: 1, _scene: "Singleplayer_1_1_1"),
                    new(_number: 2, _scene: "Singleplayer_1_1_2"),
                    new(_number: 3, _scene: "Singleplayer_1_1_3"),
                })
            }),
            new(Act.II),
            new(Act.III)
        };
    }

    public static List<ChapterDefinition> BuildChapters()
    {
        var chapters = new List<ChapterDefinition>()
        {
            new(_act: Act.I, _xpMultiplier:1 ) 
            {},

            new (null, null, new Dictionary<int, int>
            {
                {10, 5},
                {11, 5},
                {12, 5},
                {13, 5},
                {14, 5},
                {1002, 3},
            }),
        };
        return chapters;
    }

    /// <summary>
    /// Only the category dictionaries must exist before any helper runs, because every helper looks
    /// up categories by key. Stats refer to perks by PerkID number alone, so Stats can register
    /// them before any perk exists. The perk list comes from a single BuildPerks call after all
    /// seven Perks_ methods have run, while the stat list is read directly from the builder's stats
    /// field.
    /// </summary>
    public static void BuildPerksAndStats(
        out Dictionary<string, Category> _perkCategories,
        out List<PerkDefinition> _perks,
        out Dictionary<string, Category> _statCategories,
        out List<StatDefinition> _stats)
    {
        _perkCategories = PerkCategories();
        _statCategories = StatCategories();

        // One builder collects both stats, added through Add, and perks, added through Perk chains
        // or Add. All eight helper calls below write into this same instance.
        var flicker = new ContentBuilder();

        Stats(flicker, _statCategories);

        Perks_Base(flicker, _perkCategories);
        Perks_Attributes(flicker, _perkCategories);
        Perks_Affinity(flicker, _perkCategories);
        Perks_Skills(flicker, _perkCategories);
        Perks_Passive(flicker, _perkCategories);
        Perks_Evolved(flicker, _perkCategories);
        Perks_Races(flicker, _perkCategories);

        _perks = flicker.BuildPerks();
        _stats = flicker.stats;
    }

    /// <summary>
    /// The five category keys built here are the same strings used as skill subcategories in
    /// PerkCategories. Indexing cats with a key that is not in the dictionary throws
    /// KeyNotFoundException.
    /// </summary>
    public static void BuildSkills(
        out Dictionary<string, Category> _skillCategories,
        out List<SkillDefinition> _skills)
    {
        var cats = Category.MakeCategoryDictionary(new List<CategoryDefinition>
        {
            //Category for Weapon skillsets (melee)
            new("melee", lblC + ".skills.melee.name",
                Icon(i => i.skills.categories.melee)),
            //Category for Movement skillsets 
            new("movement", lblC + ".skills.movement.name",
                Icon(i => i.skills.categories.movement)),
            //Category for Defense skillsets
            new("defense", lblC + ".skills.defense.name",
                Icon(i => i.skills.categories.defense)),
            //Category for Telekinesis skillsets 
            new("telekinesis", lblC + ".skills.telekinesis.name",
                Icon(i => i.skills.categories.telekinesis)),
            //Category for Shape skillsets
            new("shape", lblC + ".skills.shape.name",
                Icon(i => i.skills.categories.shape)),
            
        });
        _skillCategories = cats;

        // Each skill gets its SkillID cast to int and one of the five categories. The list is
        // grouped by category rather than ordered by ID.
        _skills = new List<SkillDefinition>()
        {
            // Telekinesis skills
            new SkillDefintion_Levitate(_id:(int) SkillID.Levitate, _category: cats["telekinesis"]),
            new SkillDefintion_Push(_id:(int) SkillID.Push, _category: cats["telekinesis"]),
            new SkillDefintion_Pull(_id:(int) SkillID.Pull, _category: cats["telekinesis"]),
            new SkillDefintion_Gather(_id:(int) SkillID.Gather, _category: cats["telekinesis"]),
            new SkillDefintion_Orbit(_id:(int) SkillID.Orbit, _category: cats["telekinesis"]),
            
            // Defense skills
            new SkillDefintion_ManaShield(_id:(int) SkillID.ManaShield,_category: cats["defense"]),

            // Movement skills
            new SkillDefintion_Dash(_id:(int) SkillID.Dash,_category: cats["movement"]),
            new SkillDefintion_AirDash(_id:(int) SkillID.AirDash,_category: cats["movement"]),

            // Weapon Skills
            new SkillDefintion_WeaponBuff(_id:(int) SkillID.WeaponBuff, _category: cats["melee"]),
            new SkillDefintion_WeaponAttack_Light(_id:(int) SkillID.WeaponAttack_Light,_category: cats["melee"]),
            new SkillDefintion_WeaponAttack_Heavy(_id:(int) SkillID.WeaponAttack_Heavy,_category: cats["melee"]),

            // Shape skills
            new SkillDefintion_CreateShape_Orb(_id: (int) SkillID.CreateShape_Orb, _category: cats["shape"]),
            new SkillDefintion_CreateShape_Thorn(_id: (int) SkillID.CreateShape_Thorn, _category: cats["shape"]),
            new SkillDefintion_CreateShape_Wall(_id: (int) SkillID.CreateShape_Wall, _category: cats["shape"]),

        };
    }
    /// <summary>
    /// Invokes the selector only when IconManager.Exists is true, so content can still be built
    /// without an IconManager; every definition then carries a null icon. The selector runs at
    /// once, so each icon is fixed when its definition is built.
    /// </summary>
    public static Texture2D Icon(Func<IconManager, Texture2D> _pick) =>
        IconManager.Exists
            ? _pick(IconManager.Instance) : null;
    
    /// <summary>
    /// Builds four top-level perk categories. Stats, skills and race each carry subcategories,
    /// while passive has none. Lookups such as cat["stats"]["affinity"] and cat["race"][rk] in the
    /// Perks_ methods depend on these exact keys. The race keys are the lowercase race names,
    /// because Node derives its key by lowercasing the CustomizableRace name.
    /// </summary>
    static Dictionary<string, Category> PerkCategories()
    {
        return Category.MakeCategoryDictionary(new List<CategoryDefinition>
        {
            new("stats", lblC + ".perks.stats.name", Icon(i => i.perks.categories.stats))
            {
                subCategories = new List<CategoryDefinition>
                {
                    new("base", lblC + ".perks.stats.base"),
                    new("regeneration", lblC + ".perks.stats.regeneration"),
                    new("attributes", lblC + ".perks.stats.attributes" ),
                    new("affinity", lblC + ".perks.stats.affinity"),
                    new("resistances", lblC + ".perks.stats.resistances")
                }
            },

            new("skills", lblC + ".perks.skills.name", Icon(i => i.perks.categories.skills))
            {
                subCategories = new List<CategoryDefinition>
                {
                    new("melee", lblC + ".perks.skills.melee" ),
                    new("movement", lblC + ".perks.skills.movement"),
                    new ("defense", lblC + ".perks.skills.defense" ),
                    new("telekinesis", lblC + ".perks.skills.telekinesis" ),
                    new("shape", lblC + ".perks.skills.shape" ),
                }
            },

            new("passive", lblC + ".perks.passive.name", Icon(i => i.perks.categories.passive)),

            new("race", lblC + ".perks.race.name", Icon(i => i.perks.categories.race))
            {
                subCategories = new List<CategoryDefinition>()
                {
                    new("human", lblC + ".perks.race.human"),
                    new ("dwarf", lblC + ".perks.race.dwarf"),
                    new("elf" , lblC + ".perks.race.elf"),
                    new ("orc" , lblC + ".perks.race.orc")
                }
            }
        });
    }

    /// <summary>
    /// Creates two top-level stat groups. Primary has five subcategories that mirror the perk stats
    /// subcategories. Secondary holds basisActions, which receives the flat stats, and a second
    /// resistances bucket that Res selects for non-primary resistance types.
    /// </summary>
    static Dictionary<string, Category> StatCategories()
    {
        return Category.MakeCategoryDictionary(new List<CategoryDefinition>
        {
            new("primary", lblC + ".stats.primary.name", Icon(i => i.stats.categories.primary))
            {
                subCategories = new List<CategoryDefinition>
                {
                    new("base", lblC + ".stats.primary.base"),
                    new("regeneration", lblC + ".stats.primary.regeneration" ),
                    new ("attributes", lblC + ".stats.primary.attributes"),
                    new("affinity",lblC + ".stats.primary.affinity"),
                    new("resistances", lblC + ".stats.primary.resistances")
                }
            },

            new("secondary", lblC + ".stats.secondary.name", Icon(i => i.stats.categories.secondary))
            {
                subCategories = new List<CategoryDefinition>
                {
                    new("basisActions", lblC + ".stats.secondary.basisActions" ),
                    new("resistances", lblC + ".stats.primary.resistances")
                }
            }
        });
    }

    /// XP thresholds by level, entry [0] corresponds to level 2.
    /// cost(level) = 50 * (level - 1)^2
    
    public static float ResistanceXP(int _level)
    {
        // Levels of 1 or below clamp to zero steps and cost nothing. For example, level 2 needs
        // 50, level 3 needs 200 and level 18 needs 50 * 17 * 17 = 14450.
        int steps = Math.Max(0, _level - 1);
        return 50f * steps * steps;
    }

    public static float[] ResistanceXPs()
    {
        // Seventeen slots cover levels 2 through 18, so xps[0] = 50 and xps[16] = 14450.
        float[] xps = new float[17];
        for (int i = 2; i <= 18; i++) xps[i - 2] = ResistanceXP(i);
        return xps;
    }
    
    /// <summary>
    /// Registers six elemental affinity perks on stats/affinity, then eleven damage resistances on
    /// stats/resistances. Soul gates its later levels on soul weapon perk levels, while
    /// Perks_Skills gates each soul weapon on a Soul level, so the two sets of perks unlock one
    /// another in turn.
    /// </summary>
    static void Perks_Affinity (ContentBuilder c, Dictionary<string,Category> cat)
    {
        string path = lblP + ".affinity";
        Category onStat = cat["stats"]["affinity"];

        // Level 1 has no condition. Level 2 requires the sword soul weapon perk at level 5, and
        // level 3 requires the hammer soul weapon perk at level 5.
        c.Perk((int)PerkID.Soul, onStat, path + ".soul", Icon(i => i.perks.affinity.soul))
            .Labels(_gain:true, _cur:true, _value:false)
            .Level(1)
            .Level(2, new Condition_PerkLevel((int)PerkID.SoulWeapon_Sword, 5))
            .Level(3, new Condition_PerkLevel((int)PerkID.SoulWeapon_Hammer, 5));
    
        c.Perk((int)PerkID.Wind, onStat, path + ".wind", Icon(i => i.perks.affinity.wind))
            .Labels(_gain:true, _cur:true, _value:false)
            .Levels(1);
        
        c.Perk((int)PerkID.Earth, onStat, path + ".earth", Icon(i => i.perks.affinity.earth))
            .Labels(_gain:true, _cur:true, _value:false)
            .Levels(1,2,3,4,5,6);
        

        // Fire+ and Fire- are the only builder-made affinities here that turn on the value label.
        // Fire- climbs in negative steps, from -10 down to -100.
        c.Perk((int)PerkID.FirePlus, onStat, path + ".fire+", Icon(i => i.perks.affinity.firePlus))
            .Labels(_gain:true, _cur:true, _value:true)
            .Levels(100, 200, 300, 400, 500, 600,700,800,900,1000);

        c.Perk((int)PerkID.FireMinus, onStat, path + ".fire-", Icon(i => i.perks.affinity.fireMinus))
            .Labels(_gain:true, _cur:true, _value:true)
            .Levels(-10,-20, -30, -40, -50, -60, -70, -80, -90, -100);

        // Water bypasses the fluent builder and is added as a finished PerkDefinition_Elements.
        // Its name, description, gain and cur label keys and its five level values of 1 to 5 are
        // therefore spelled out here instead of being derived from a single key.
        c.Add(new PerkDefinition_Elements(_id: (int) PerkID.Water, _category: onStat, 
            _name: path+".water.name", _description: path+".water.description", _gainDescription: path+".water.gain", _curDescription : path + ".water.cur",
            _icon: Icon(i => i.perks.affinity.water), 
            _levelInfos: new List<PerkLevelInfo>
            {
                new(_value: 1f), 
                new(_value: 2f), 
                new(_value: 3f),
                new(_value: 4f), 
                new(_value: 5f)
            }));
        
        //Resistances

        var resP= lblP + ".resistances";
        var onRes = cat["stats"]["resistances"];
        // Computed once here and then reused by all eleven resistance perks registered below.
        float[] resistXp = ResistanceXPs();   

        // Gives every resistance the same shape: a key under the resistances label path, gain and
        // cur labels without the value label, level values from ResistanceBalance.VALUES paired
        // with the shared threshold array, and XP from its matching DamageTaken activity at factor
        // 1.
        PerkBuilder Resistance(PerkID _id, string _key, Activity _learnsFrom, Texture2D _icon)
        {
            return c.Perk((int)_id, onRes, resP+"."+_key, _icon)
                .Labels(true, true, false)
                .LevelsXP(ResistanceBalance.VALUES, resistXp)
                .XpFrom( _learnsFrom, 1f);
        }
        
        Resistance(PerkID.Resist_Piercing, "piercing", Activity.DamageTakenPiercing, 
            Icon(i =>i.perks.resistance.piercing));
        Resistance(PerkID.Resist_Slashing, "slashing",  Activity.DamageTakenSlashing,
            Icon(i => i.perks.resistance.slashing));
        Resistance(PerkID.Resist_Blunt, "blunt",  Activity.DamageTakenBlunt,
            Icon(i => i.perks.resistance.blunt));
        
        Resistance(PerkID.Resist_Heat, "heat",  Activity.DamageTakenHeat,
            Icon(i => i.perks.resistance.heat));
        Resistance(PerkID.Resist_Cold, "cold",  Activity.DamageTakenCold,
            Icon(i => i.perks.resistance.cold));
        Resistance(PerkID.Resist_Electric, "electric",  Activity.DamageTakenElectric,
            Icon(i => i.perks.resistance.electric));
        
        Resistance(PerkID.Resist_Poison, "poison",  Activity.DamageTakenPoison,
            Icon(i => i.perks.resistance.poison));
        Resistance(PerkID.Resist_Radiation, "radiation",  Activity.DamageTakenRadiation,
            Icon(i => i.perks.resistance.radiation));
        Resistance(PerkID.Resist_Gas, "gas",  Activity.DamageTakenGas,
            Icon(i => i.perks.resistance.gas));
        Resistance(PerkID.Resist_Acid, "acid",  Activity.DamageTakenAcid,
            Icon(i => i.perks.resistance.acid));
        
        Resistance(PerkID.Resist_Bleed, "bleed",  Activity.DamageTakenBleed,
            Icon(i => i.perks.resistance.bleed));
    }
       
    public static float AttributeXP(int _level)
    {
        return 50f * (_level - 1) * (_level - 1);
    }
    
    /// <summary>
    /// Builds five attributes through the Attribute helper, each with its own XP sources and
    /// passive effects, and builds Charisma separately.
    /// </summary>
    static void Perks_Attributes (ContentBuilder c, Dictionary<string,Category> cat)
    {
        var path = lblP + ".attributes";
        var onAttributes = cat["stats"]["attributes"];
        
        // Every attribute made here gets LevelsLinear with arguments 10 and 2, a count of
        // ATTRIBUTE_LEVELS, the AttributeXP curve, and two extra entries that pair 6 with Act.II
        // and 13 with Act.III. AttributeXP gives level 1 → 0, level 5 → 800 and level 21 → 20000.
        PerkBuilder Attribute(PerkID _id, string _key, Texture2D _icon)
        {            
            return c.Perk((int)_id, onAttributes, path+"."+_key, _icon)
                .LevelsLinear(10, 2, _count:ATTRIBUTE_LEVELS, _xp:AttributeXP,
                    new(6, Act.II), new(13, Act.III));
        } ;

        // XP comes from melee damage with factor 0.5. Two Value-sourced damage passives sit in the
        // Physical group: one applies to Weapon skills, and the other to skills flagged with both
        // Weapon and Heavy.
        Attribute(PerkID.Strength,"strength", Icon(i => i.perks.attributes.strength))
            .XpFrom(Activity.MeleeDamage, 0.5f)
            .Passive(LedgerKind.Damage, PassiveSource.Value, 0.05f, -10f, null, LedgerGroup.Physical, SkillCategory.Weapon)
            .Passive(LedgerKind.Damage, PassiveSource.Value, 0.010000003f, -10f, null, LedgerGroup.Physical,
                SkillCategory.Weapon | SkillCategory.Heavy)
            ;
        
        // The only attribute here with two XP sources, melee damage at factor 0.25 and run
        // distance at factor 0.1. It also adds a MultAbove on stamina regeneration with arguments
        // 0.005 and 10.
        Attribute(PerkID.Dexterity, "dexterity", Icon(i => i.perks.attributes.dexterity))
            .XpFrom(Activity.MeleeDamage, 0.25f)
            .XpFrom(Activity.RunDistance, 0.1f)
            .MultAbove((int) StatID.StaminaReg, 0.005f, 10f)
            ;
        
        Attribute(PerkID.Constitution, "constitution", Icon(i => i.perks.attributes.constitution))
            .XpFrom(Activity.DamageTaken, 0.5f)
            ;
        
        Attribute(PerkID.Intelligence, "intelligence", Icon(i => i.perks.attributes.intelligence))
            .Passive(LedgerKind.Damage, PassiveSource.Level, 0.01f, 0f, null, null, SkillCategory.Spell)
            ;
        
        Attribute(PerkID.Wisdom, "wisdom", Icon(i => i.perks.attributes.wisdom))
            .XpFrom(Activity.ManaRegenerated, 0.2f)
            .Passive(LedgerKind.Duration, PassiveSource.Value, 0.0025f, -10f, null, null, SkillCategory.Spell)
            .Passive(LedgerKind.Mana, PassiveSource.Value, 0.0025f, -10f, null, null, SkillCategory.Spell)
            ;

        // Charisma skips the Attribute helper and has a single level valued 10, with no XP curve
        // or XP source.
        c.Perk((int)PerkID.Charisma, onAttributes, path+".charisma", Icon(i =>  i.perks.attributes.charisma))
            .Levels(10)
        ;
            
        
    }

    /// <summary>
    /// Each base perk lists (value, XP threshold) tuples whose first threshold is 0, and learns
    /// from the one activity that matches its resource at factor 1. Only the three regeneration
    /// perks call Labels, and they are placed on the regeneration subcategory instead of base.
    /// </summary>
    static void Perks_Base (ContentBuilder c, Dictionary<string,Category> cat)
    {
        var path = lblP + ".base";
        
        var onBase = cat["stats"]["base"];
        var onRegen = cat["stats"]["regeneration"];

        // Eleven levels, from 100 up to 200 in steps of 10. The thresholds grow from 200 to 61750.
        c.Perk((int) PerkID.Health, onBase, path + ".health", Icon(i => i.perks.@base.health))
            .LevelsXP((100, 0), (110, 200), (120, 550), (130, 1200), (140, 2600), (150, 4900), (160, 9000), (170, 16000), (180, 25500), (190, 40500),
                (200, 61750))
            .XpFrom(Activity.DamageTaken, 1f);
        
            
        c.Perk((int) PerkID.HealthReg, onRegen, path + ".healthReg", Icon(i => i.perks.@base.healthReg))
            .Labels(true, true, false)
            .LevelsXP((0.5f, 0), (0.6f, 100), (0.7f, 300), (0.8f, 600), (0.9f, 1300), (1f, 2500))
            .XpFrom(Activity.HealthRegenerated, 1f);
            
        // Nineteen levels, from 100 up to 750.
        c.Perk((int) PerkID.Mana, onBase, path + ".mana", Icon(i =>  i.perks.@base.mana) )
            .LevelsXP((100,0), (110,100), (120,250), (130,500), (140,750), (150,1000), (175,1500), (200,2500),
                (225,5000), (250,7500), (300,10000), (350,20000), (450,50000), (500,100000), (550,100000),
                (600,100000), (650, 100000), (700,100000), (750,100000))
            .XpFrom(Activity.ManaSpent, 1f);
        
        c.Perk((int) PerkID.ManaReg, onRegen, path + ".manaReg", Icon(i =>  i.perks.@base.manaReg))
            .Labels(true, true, false)
            .LevelsXP((5f, 0f), (5.5f, 100f), (6f, 200f), (6.5f, 350f), (7f, 600f), (7.5f, 1000f), (8f, 1600f), (8.5f,2200f),
                (9f, 3000f), (9.5f, 4000f), (10f, 5200f), (11f, 6700f), (12f, 8500f), (13f, 10600f), (14f, 13000f), (15f, 15600f))
            .XpFrom(Activity.ManaRegenerated, 1f);
        
        // Six levels from 100 to 150, with thresholds that rise steeply from 1000 to 250000.
        c.Perk((int) PerkID.Stamina, onBase, path + ".stamina", Icon(i =>  i.perks.@base.stamina))
            .LevelsXP((100, 0), (110, 1000), (120, 10000), (130, 50000), (140, 100000), (150, 250000))
            .XpFrom(Activity.StaminaSpent, 1f);
        
        c.Perk((int) PerkID.StaminaReg, onRegen, path + ".staminaReg",  Icon(i =>  i.perks.@base.staminaReg))
            .Labels(true, true, false)
            .LevelsXP((20,0), (22,2000), (24, 10000), (26, 25000), (28, 50000), (30, 80000))
            .XpFrom(Activity.StaminaRegenerated, 1f);
            
    }
    
    /// <summary>
    /// Builds the runner family and Titan's Blood on the passive category, under the same label
    /// path that Perks_Passive uses. Runner is the only root. MarathonRunner and SpeedRunner each
    /// require Runner at level 5 plus an attribute value, and ParkourRunner in turn requires
    /// MarathonRunner at level 5. The icons are fetched once at the top of the method and then
    /// passed into the perks.
    /// </summary>
    static void Perks_Evolved (ContentBuilder c, Dictionary<string,Category> cat)
    {
        var path = lblP + ".passive";
        
        var onPassive = cat["passive"];
        var iconRunner = Icon(i => i.perks.evolved.runner);
        var iconMarathon = Icon(i => i.perks.evolved.marathonRunner);
        var iconSpeedRunner = Icon(i => i.perks.evolved.speedRunner);
        var iconParkour = Icon(i => i.perks.evolved.parkourRunner);
        var iconTitan = Icon(i => i.perks.evolved.titansBlood);
        
        // Shared by the three runner branches. Level sets level 1 together with its unlock
        // conditions, and ThenXP adds levels 2 to 5 using four thresholds.
        var mediumLevels = new float[] { 2, 3, 4, 5};

        // The gaps between thresholds grow by 100 each time: 100, 100, 200, 300 and so on up to
        // 800, which totals 3700 at level 10. Each level lowers run consumption through a
        // multiplier of -0.01.
        c.Perk((int) PerkID.Runner, onPassive, path + ".runner", iconRunner)
            .LevelsXP((1, 0), (2, 100), (3, 200), (4, 400), (5, 700), (6, 1100), (7, 1600), (8, 2200), (9, 2900), (10, 3700))
            .XpFrom(Activity.RunDistance, 1f)
            .Mult((int) StatID.Run_Consumption, -0.01f);

        
        // Needs Runner at level 5 and Constitution at 14 to unlock. After that it follows the same
        // thresholds and run-consumption multiplier that SpeedRunner uses for run speed.
        c.Perk((int) PerkID.MarathonRunner, onPassive, path + ".marathonRunner", iconMarathon)
            .Level(1, new Condition_PerkLevel((int) PerkID.Runner, 5),
                new Condition_StatValue((int) StatID.Constitution, 14f))
            .ThenXP(mediumLevels, new float[] {200, 400, 700, 1100})
            .XpFrom(Activity.RunDistance, 1f)
            .Mult((int) StatID.Run_Consumption, -0.01f);
        
        c.Perk((int) PerkID.SpeedRunner, onPassive, path + ".speedRunner", iconSpeedRunner)
            .Level(1, new Condition_PerkLevel((int) PerkID.Runner, 5),
                new Condition_StatValue((int) StatID.Dexterity, 16f))
            .ThenXP(mediumLevels, new float[] {200, 400, 700, 1100})
            .XpFrom(Activity.RunDistance, 1)
            .Mult((int) StatID.Run_Speed, 0.025f);

        // Gated on MarathonRunner rather than Runner, which makes it the third step of that
        // branch. It learns from jumps with factor 10 and has the smallest thresholds in the
        // family, 50 to 400.
        c.Perk((int) PerkID.ParkourRunner, onPassive, path + ".parkourRunner", iconParkour)
            .Level(1, new Condition_PerkLevel((int) PerkID.MarathonRunner, 5),
                new Condition_StatValue((int) StatID.Dexterity, 20f))
            .ThenXP(mediumLevels, new float[] {50, 100, 200, 400})
            .XpFrom(Activity.Jump, 10)
            .Mult((int) StatID.Jump_Height, -0.025f);
        
        
        
        // Has two condition-gated levels valued 0.5 and 1 and no XP thresholds. The second level
        // asks for higher Constitution (20) and Strength (25) than the first, which asks for 15 of
        // each.
        c.Perk((int) PerkID.TitansBlood, onPassive, path + ".titansBlood", iconTitan)
            .Level(0.5f, new Condition_StatValue((int) StatID.Strength, 15f),
                new Condition_StatValue((int) StatID.Constitution, 15f))
            .Level(1, new Condition_StatValue((int) StatID.Constitution, 20f),
                new Condition_StatValue((int) StatID.Strength, 25f))
            .Cross(_stat:1, _otherPerk:12, _k:1);
        
    }

    /// <summary>
    /// Registers Concentration and Endurance on the passive category, sharing one ten-level value
    /// table and one threshold table.
    /// </summary>
    static void Perks_Passive (ContentBuilder c, Dictionary<string,Category> cat)
    {
        var path = lblP + ".passive";
        var onPassive = cat["passive"];
        
        // Ten level values are paired with nine thresholds, one fewer than the levels. The gaps
        // between thresholds grow by 250 each step: 250, 500, 750 and so on up to 2000, ending at
        // 9250.
        var levels = new float[] {1, 2, 3, 4, 5, 6, 7, 8, 9, 10};
        var xps = new float[] {250, 500, 1000, 1750, 2750, 4000, 5500, 7250, 9250};
        
        // Only the gain label is shown. Each level adds -0.02 to the ManaCost modifier, and two
        // Level-sourced mana passives of 0.02 follow: one passes Upkeep and Absorb as tags, and
        // the other passes Upkeep in the tag slot with SkillCategory.Shield.
        c.Perk((int) PerkID.Concentration, onPassive, path + ".concentration", Icon(i => i.perks.passive.conentration))
            .Labels(_gain:true, _cur:false, _value:false)
            .LevelsXP(levels, xps)
            .Modifier(ModifierKind.ManaCost, _perLevel:-0.02f)
            .Passive(LedgerKind.Mana, PassiveSource.Level, 0.02f, 0f, null, null, SkillCategory.None,
                new[] {LedgerTag.Upkeep, LedgerTag.Absorb})
            .Passive(LedgerKind.Mana, PassiveSource.Level, 0.02f, 0f, LedgerTag.Upkeep, null, SkillCategory.Shield)
            ;            
        
        // Learns from stamina spent at factor 0.5. Each level applies -0.02 to the stamina cost
        // modifier and to the run consumption and jump height multipliers, and adds a 0.02 stamina
        // passive.
        c.Perk((int) PerkID.Endurance, onPassive, path + ".endurance", Icon(i => i.perks.passive.endurance))
            .LevelsXP(levels, xps)
            .XpFrom(Activity.StaminaSpent, 0.5f)
            .Modifier(ModifierKind.StaminaCost, _perLevel:-0.02f)
            .Passive(LedgerKind.Stamina, PassiveSource.Level, 0.02f, 0f)
            .Mult((int) StatID.Run_Consumption, -0.02f)
            .Mult((int) StatID.Jump_Height, -0.02f)
            ;
          
    }

    /// <summary>
    /// Uses the same ID formula as Node, the race base plus an offset. For example,
    /// HumanNode(HUMAN_BROAD_TRAINING) equals the ID registered for broadTraining.
    /// </summary>
    public static int HumanNode(int _offset) => RaceRules.BaseOf(CustomizableRace.Human) + _offset;

    /// <summary>
    /// Builds the human root with ten levels, ten human nodes through Node, and the dwarf and orc
    /// roots. Every node is gated on its race's root level and may add its own extra conditions.
    /// The dwarf and orc roots both open only after the human root reaches level 5.
    /// </summary>
    static void Perks_Races (ContentBuilder c, Dictionary<string,Category> cat)
    {
        var path = lblP + ".race";
        var onRace = cat["race"];
        
        float[] rootXp = RaceRules.RootXpThresholds();
        // The human root is registered with the literal ID 10000, and dwarfGate refers to that
        // same literal. Its ten levels use the XP thresholds from RaceRules.RootXpThresholds.
        c.Perk(10000, onRace["human"], path + ".human.root", Icon(i => i.perks.race.human))
            .Labels(_gain:true, _cur:true, _value:false)
            .HomeRace(CustomizableRace.Human)
            .LevelsXP(new[] {1f, 2, 3, 4, 5, 6, 7, 8, 9, 10}, rootXp)
            .Summary()
            // Steady-hand and tenacity durations have no stat of their own, so all three lines land
            // on stamina regeneration, the stat of the weapon-class line, and count there once.
            .Mult((int) StatID.StaminaReg, 0.004f)
            .Mult((int) StatID.StaminaReg, 0.004f)
            .Mult((int) StatID.StaminaReg,0.004f)
            ;

        // Thresholds for node levels 2 to 5. Because this array has four entries, Node accepts at
        // most 5 levels; a larger _levels indexes past the end and throws.
        float[] nodeXp = { 25, 100, 225, 400};
        
        
        // Builds one race node with ID BaseOf(_race) + _offset under cat["race"][rk], where rk is
        // the lowercase race name. Level 1 requires the race root at level _gate plus every extra
        // condition in _deed. Levels 2 to _levels then follow by XP.
        PerkBuilder Node(CustomizableRace _race, int _offset , string _key, int _gate, int _levels, 
            Texture2D _icon, params UnlockCondition[] _deed)
        {
            string rk = _race.ToString().ToLowerInvariant();
            var reqs = new List<UnlockCondition>
            {
                new Condition_PerkLevel(RaceRules.RootOf(_race), _gate)
            };
            // An activity condition that names no race is reissued with the same activity and
            // count but scoped to this node's race. Every other condition, including race-scoped
            // activity conditions, is passed through unchanged.
            foreach (var condition in _deed)
            {
                reqs.Add( condition is Condition_Activity ca && !ca.race.HasValue ? 
                    new Condition_Activity(ca.activity, ca.count, _race) : condition);
            }
            
            //Create levels and XP thresholds
            float[] levels = new float[_levels - 1];
            float[] xps = new float[_levels - 1];
            // Fills levels with 2, 3, … up to _levels and fills xps from the start of nodeXp. For
            // example, _levels = 3 gives levels {2, 3} and xps {25, 100}, and _levels = 1 leaves
            // both arrays empty.
            for (int i = 0; i < _levels - 1; i++)
            {
                levels[i] = i + 2f;
                xps[i] = nodeXp[i];
            }
            
            // The race's root is taken from RaceRules.RootOf for the gate, while the node's own ID
            // comes from BaseOf plus the offset. The two must stay consistent with the literal
            // root IDs used in this method.
            return c.Perk(RaceRules.BaseOf(_race) + _offset, cat["race"][rk], path + "."+rk + "." + _key, _icon)
                .Labels(true, true, false)
                .HomeRace(_race)
                .Level(1, reqs.ToArray())
                .ThenXP(levels,  xps);
            
        }

        var race = CustomizableRace.Human;
        
        // The calls below pass the offset, the root gate level and the level count, in that order.
        // Here quickStudy is offset 1, opens at root level 2, has 3 levels, and adds a
        // Level-sourced XP passive of 0.02.
        Node(race, 1, "quickStudy", 2, 3,  Icon(i => i.perks.race.quickStudy)) 
            .Passive(LedgerKind.Xp, PassiveSource.Level, 0.02f, 0f)
            ;
        
        Node(race, 2, "steadyHand", 3, 4, Icon(i =>i.perks.race.steadyHand))
            .Summary()
            .Passive(LedgerKind.Duration, PassiveSource.Level, 0.015f, 0f, null, null,
                SkillCategory.Weapon | SkillCategory.Light)
            ;
        
        Node(race, 3, "jackOfAllTrades", 4, 4, Icon(i => i.perks.race.jackOfAllTrades))
            .Summary()
            .Flat((int) StatID.Strength, 0.5f)
            .Flat((int) StatID.Dexterity, 0.5f)
            .Flat((int) StatID.Constitution, 0.5f)
            .Flat((int) StatID.Intelligence, 0.5f)
            .Flat((int) StatID.Wisdom, 0.5f)
            .Flat((int) StatID.Charisma, 0.5f)
            ;

    // Uses the HUMAN_RESOLVE constant as its offset, opens at root level 6 and has 3 levels. Its
    // duration passive is tagged Swing.
    Node(race,HUMAN_RESOLVE, "resolve", 6, 3, Icon(i => i.perks.race.resolve))
            .Summary()
            .Passive(LedgerKind.Duration, PassiveSource.Level, 0.015f, 0f, null, null, SkillCategory.None,
                new[] {LedgerTag.Swing});

        
        // secondWind and broadTraining both use the maximum of five levels, and so both consume
        // all four nodeXp thresholds.
        Node(race,5, "secondWind", 7, 5, Icon(i => i.perks.race.secondWind))
            .Mult((int) StatID.Run_Consumption, 0.02f);
        
        Node(race, 6, "wanderersLegs", 8, 4,  Icon(i => i.perks.race.wanderersLegs))
            .Mult((int) StatID.Run_Speed, 0.015f);
        
        Node(race, 7, "humanSpirit", 9, 3,  Icon(i => i.perks.race.humanSpirit))
            .Mult((int) StatID.Run_Consumption, 0.02f);
        
        // Besides needing root level 4, this node needs both the sword and the dagger soul weapon
        // perks at level 3.
        Node(race, HUMAN_BROAD_TRAINING, "broadTraining", 4, 5,  Icon(i => i.perks.race.broadTraining),
                new UnlockCondition[]
                {
                    new Condition_PerkLevel((int) PerkID.SoulWeapon_Sword,3),
                    new Condition_PerkLevel((int) PerkID.SoulWeapon_Dagger,3)
                })
            .Passive(LedgerKind.Damage, PassiveSource.Level, 0.01f, 0f, null, null, SkillCategory.Weapon)
            ;
        
        // The DamageTaken condition with a count of 1e4 names no race, so Node rescopes it to
        // Human. At each level the node applies a 0.015 multiplier to all eleven resistance stats.
        Node(race, 9, "survivor", 6, 4,  Icon(i => i.perks.race.survivor),
                new UnlockCondition[]
                {
                    new Condition_Activity(Activity.DamageTaken, 1e4)
                })
            .Summary()
            .Mult((int) StatID.Resist_Piercing, 0.015f)
            .Mult((int) StatID.Resist_Slashing, 0.015f)
            .Mult((int) StatID.Resist_Blunt , 0.015f)
            .Mult((int) StatID.Resist_Heat, 0.015f)
            .Mult((int) StatID.Resist_Cold, 0.015f)
            .Mult((int) StatID.Resist_Electric, 0.015f )
            .Mult((int) StatID.Resist_Poison , 0.015f)
            .Mult((int) StatID.Resist_Radiation, 0.015f)
            .Mult((int) StatID.Resist_Gas, 0.015f)
            .Mult((int) StatID.Resist_Acid, 0.015f)
            .Mult((int) StatID.Resist_Bleed, 0.015f);
        
        // A stat-value condition that Node passes through unchanged: Charisma at 14, on top of
        // needing root level 8.
        Node(race, 10, "silverTongue", 8, 3,  Icon(i => i.perks.race.silverTongue),
                new UnlockCondition[]
                {
                    new Condition_StatValue((int) StatID.Charisma, 14f)
                })
            .Passive(LedgerKind.Xp, PassiveSource.Level, 0.02f, 0f)
            ;

        // Requires level 5 of perk 10000, the human root registered above. This one condition
        // instance gates both the dwarf root and the orc root.
        var dwarfGate = new Condition_PerkLevel(10000, 5);
        // Level 1 depends only on the gate. ThenXP then adds levels 2 to 10 against the same
        // rootXp array that the human root uses.
        c.Perk(10100, onRace["dwarf"], path + ".dwarf.root", Icon(i => i.perks.race.dwarf))
            .Labels(_gain:true, _cur:true, _value:false)
            .HomeRace(CustomizableRace.Dwarf)
            .Level(1, dwarfGate)
            .ThenXP(new[] {2f, 3, 4, 5, 6, 7, 8, 9, 10}, rootXp)
            .Mult((int) StatID.Run_Consumption, 0.01f);
        
        c.Perk(10300, onRace["orc"], path + ".orc.root", Icon(i => i.perks.race.orc))
            .Labels(_gain:true, _cur:true, _value:false)
            .HomeRace(CustomizableRace.Orc)
            .Level(1, dwarfGate)
            .ThenXP(new[] {2f, 3, 4, 5, 6, 7, 8, 9, 10}, rootXp)
            .Passive(LedgerKind.Damage, PassiveSource.Level, 0.008f, 0f, null, null, SkillCategory.Weapon);
            
    }

    /// <summary>
    /// Builds the telekinesis chain, the movement, defense and shape skill perks, and one melee
    /// perk per soul weapon. Gatherer needs Telekinesis at level 4 and Hunter at level 1; Marksman
    /// needs both of those at level 2. Dash needs Runner at level 3, and AirDash needs Act II.
    /// Shape perks use plain Levels with no XP thresholds.
    /// </summary>
    static void Perks_Skills(ContentBuilder c, Dictionary<string,Category> cat)
    {
        var path = lblP + ".skills";
        var onSkill = cat["skills"];

        
        // The thresholds follow 25·n² for n = 1 to 9, so 25, 100, 225 and so on up to 2025. Each
        // is paired with a level value from TelekinesisBalance.MASS_BY_LEVEL.
        c.Perk((int) PerkID.Telekinesis, onSkill["telekinesis"], path+ ".telekinesis", 
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.telekinesis, i.skills.push)))
            .Labels(_gain: true, _cur: false, _value: true)
            .LevelsXP(TelekinesisBalance.MASS_BY_LEVEL,
                new float[] {25, 100, 225, 400, 625, 900, 1225, 1600, 2025});
        
        // Level 1 takes the first FLOOR_BY_LEVEL value behind the Telekinesis level 4 gate. Above
        // then supplies the remaining values as XP-driven levels, paired with GathererBalance.XP.
        c.Perk((int) PerkID.Gatherer, onSkill["telekinesis"], path+".gatherer",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.gatherer, i.skills.gather)))
            .Labels(_gain: true, _cur: false, _value: true)
            .Level(GathererBalance.FLOOR_BY_LEVEL[0], new Condition_PerkLevel((int) PerkID.Telekinesis, 4) )
            .ThenXP(Above(GathererBalance.FLOOR_BY_LEVEL), GathererBalance.XP);
        
        // Level 1 unlocks at Telekinesis level 1. Levels 2 to 5 follow the thresholds in
        // HunterBalance.XP.
        c.Perk((int) PerkID.Hunter, onSkill["telekinesis"], path + ".hunter",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.hunter, i.skills.push)))
            .Labels(_gain: true, _cur: false, _value: true)
            .Level(1, new Condition_PerkLevel((int) PerkID.Telekinesis, 1))
            .ThenXP(new float[] {2, 3, 4, 5}, HunterBalance.XP);   
        
        // The marksman perk uses the first five REFUND_BY_LEVEL values.
        c.Perk((int) PerkID.Marksman, onSkill["telekinesis"], path + ".marksman",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.marksman, i.skills.push)))
            .Labels(_gain: true, _cur: false, _value: true)
            .Level(MarksmanBalance.REFUND_BY_LEVEL[0], new Condition_PerkLevel((int) PerkID.Gatherer, 2),
                new Condition_PerkLevel((int) PerkID.Hunter, 2))
            .ThenXP(new float[] {MarksmanBalance.REFUND_BY_LEVEL[1], MarksmanBalance.REFUND_BY_LEVEL[2],
                    MarksmanBalance.REFUND_BY_LEVEL[3], MarksmanBalance.REFUND_BY_LEVEL[4]}, 
                MarksmanBalance.XP);
        
        //Movement
        c.Perk((int) PerkID.Dash, onSkill["movement"], path + ".dash",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.dash, i.skills.dash)))
            .Labels(_gain: true, _cur:false, _value:true)
            .Level(2f, new Condition_PerkLevel((int) PerkID.Runner, 3) )
            .ThenXP(new float[] {2.5f, 3f, 3.5f, 4f, 4.5f, 5f}, new float[] {10, 100, 300, 600, 1000, 1500});
            
        
        // Level 1 is valued 3 and gated on reaching Act II. Fourteen further levels climb by 0.5
        // up to 10, using the 25·n² thresholds extended to n = 14, which ends at 4900.
        c.Perk((int) PerkID.AirDash, onSkill["movement"], path + ".airDash",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.airDash, i.skills.airDash)))
            .Labels(_gain: true, _cur: false, _value: true)
            .Level(3f, new Condition_Act(Act.II))
            .ThenXP(new float[] {3.5f, 4f, 4.5f, 5f, 5.5f, 6, 6.5f, 7, 7.5f, 8, 8.5f, 9f, 9.5f, 10},
                    new float[] {25, 100, 225, 400, 625, 900, 1225, 1600, 2025, 2500, 3025, 3600, 4225, 4900});
        

        //Defense
        c.Perk((int) PerkID.ManaShield ,onSkill["defense"], path+ ".manaShield",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.manaShield, i.skills.manaShield)))
            .Labels(_gain:true, _cur:false, _value:true)
            .Percent()
            .LevelsXP((0.1f, 0), (0.2f,25), (0.3f, 150), (0.4f, 500), (0.5f, 1500), (0.6f, 3000),
                (0.7f, 5500), (0.8f, 9000), (0.9f,14000));
        
        
        //Shapes
        
        c.Perk((int) PerkID.GiveShape_Orb,onSkill["shape"], path+ ".giveShape_orb",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.giveShape_orb, i.skills.createShape_orb)))
            .Labels(_gain:true, _cur:false, _value:true)
            .Levels(25,30,35,40,45,50);

        
        // Thorn and orb share the values 25 to 50 in steps of 5. Wall uses fractional values from
        // 0.5 to 2.
        c.Perk((int) PerkID.GiveShape_Thorn,onSkill["shape"], path+ ".giveShape_thorn",
                Icon(i => IconManager.PickIcon(i.perks.skillComponents.giveShape_thorn, i.skills.createShape_thorn)))
            .Labels(_gain:true, _cur:false, _value:true)
            .Levels(25,30,35,40,45,50);
        
        c.Perk((int) PerkID.GiveShape_Wall,onSkill["shape"], path+ ".giveShape_wall",
                Icon(i =>IconManager.PickIcon(i.perks.skillComponents.giveShape_wall, i.skills.createShape_wall)))
            .Labels(_gain:true, _cur:false, _value:true)
            .Levels(0.5f,0.75f, 1, 1.5f,2f);
        
        
        // Each SoulWeapons.All entry becomes a melee perk with that entry's own ID and label.
        // Level 1 is gated on Soul at the entry's soulLevel, levels 2 to 6 use the shared
        // MASTERY_XP thresholds, and XP comes from the entry's own mastery activity.
        foreach (var sw in SoulWeapons.All)
        {
            c.Perk(sw.perkID, onSkill["melee"], path + "." + sw.label, 
                    Icon(i => SoulWeaponIcon(i, sw)) )
                .Level(1, new Condition_PerkLevel((int) PerkID.Soul, sw.soulLevel))
                .ThenXP(new float[] {2, 3, 4, 5, 6}, SoulWeapons.MASTERY_XP)
                .XpFrom(sw.mastery, 1f)
                ;
        }
        
        
    }

    /// <summary>
    /// Drops the first element, so {a, b, c} becomes {b, c}. The input needs at least one element:
    /// a one-element array gives an empty result, and an empty array makes the result length
    /// negative, which throws.
    /// </summary>
    static float[] Above(float[] _values)
    {
        float[] result = new float[_values.Length - 1];
        Array.Copy(_values, 1, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Sword, dagger and hammer have dedicated icon fields. Any other perk ID maps to null and
    /// falls through to the fallback that follows.
    /// </summary>
    static Texture2D SoulWeaponIcon (IconManager _i, SoulWeaponEntry _w)
    {
        Texture2D per = ((PerkID) _w.perkID) switch
        {
            PerkID.SoulWeapon_Sword => _i.perks.skillComponents.soulWeapon_sword,
            PerkID.SoulWeapon_Dagger => _i.perks.skillComponents.soulWeapon_dagger,
            PerkID.SoulWeapon_Hammer => _i.perks.skillComponents.soulWeapon_hammer,
            _ => null
        };
        
        // If the dedicated icon is null, the sign of axisStep picks the candidate pair passed to
        // PickIcon. A negative step chooses the light-attack icons, a positive step the
        // heavy-attack icons, and zero pairs the light-attack skill icon with the soul affinity
        // icon.
        return per != null ? per : (_w.axisStep < 0 ? IconManager.PickIcon(_i.perks.skillComponents.soulWeapon_light, _i.skills.weaponAttack_light) :
            _w.axisStep > 0 ? IconManager.PickIcon(_i.perks.skillComponents.soulWeapon_heavy, _i.skills.weaponAttack_heavy) :
                IconManager.PickIcon(_i.skills.weaponAttack_light, _i.perks.affinity.soul));
    }
    /// <summary>
    /// Registers every stat in display groups. There are six base and regeneration stats and eleven
    /// resistances, all with value keys, plus six attributes and six affinities without them; each
    /// of these is tied to the perk of the same name. Five flat movement stats come last and have
    /// no perk.
    /// </summary>
    static void Stats(ContentBuilder c, Dictionary<string,Category> cat)
    {
        Category onBase = cat["primary"]["base"];
        Category onRegen = cat["primary"]["regeneration"];
        Category onAttributes = cat["primary"]["attributes"];
        Category onAffinity = cat["primary"]["affinity"];
        Category onResistance = cat["primary"]["resistances"];
        Category onResSecondary = cat["secondary"]["resistances"];

        // Looks up the resistance type whose stat matches _id and returns the primary or secondary
        // resistances category depending on IsPrimary for that type's tag. An ID with no matching
        // type falls back to the primary category.
        Category Res(StatID _id)
        {
            foreach (ResistanceType t in ResistanceTypes.All)
                if (t.stat == _id) return ResistanceDisplayOrder.IsPrimary(t.tag) ? onResistance : onResSecondary;
            return onResistance;
        }

        // tiny local so the flat block reads row-by-row instead of torrents of arguments
        StatDefinition_Flat F(StatID _id, string _key, float _base) => 
            new((int)_id, cat["secondary"]["basisActions"], 
                lblS + ".secondary." + _key + ".name",
                lblS + ".secondary." + _key + ".description",
                Icon(i => i.perks.attributes.dexterity), _base);

        // Each Add here passes _withValue:true, so these stats get a value label key. The
        // attribute and affinity stats below do not.
        c.Add(   Add( StatID.Health, onBase, "base.health", Icon( i => i.perks.@base.health),
            PerkID.Health, _withValue:true) );

        c.Add(Add( StatID.HealthReg, onRegen, "base.healthReg", Icon(i =>i.perks.@base.healthReg),
            PerkID.HealthReg, _withValue:true));

        c.Add(
            Add(StatID.Mana, onBase, "base.mana", Icon( i =>i.perks.@base.mana),
                PerkID.Mana, _withValue:true) );

        c.Add(Add(StatID.ManaReg, onRegen, "base.manaReg", Icon(i => i.perks.@base.manaReg),
            PerkID.ManaReg, _withValue:true));
        
        c.Add(Add( StatID.Stamina, onBase, "base.stamina",
            Icon(i => i.perks.@base.stamina), PerkID.Stamina, _withValue:true));
        
        c.Add(Add(StatID.StaminaReg, onRegen, "base.staminaReg", Icon(i => i.perks.@base.staminaReg),
            PerkID.StaminaReg, _withValue:true));

        // Attribute stats use the attributes key prefix and no value label. Each one points at the
        // attribute perk with the same name.
        c.Add(
            Add(StatID.Strength, onAttributes, "attributes.strength", Icon(i => i.perks.attributes.strength),
                PerkID.Strength));
        
        c.Add(
            Add(StatID.Dexterity, onAttributes, "attributes.dexterity", Icon(i => i.perks.attributes.dexterity),
                PerkID.Dexterity) );
        
        c.Add(
            Add(StatID.Constitution, onAttributes, "attributes.constitution", Icon(i => i.perks.attributes.constitution),
                PerkID.Constitution));

        c.Add(
            Add(StatID.Intelligence, onAttributes, "attributes.intelligence", Icon(i => i.perks.attributes.intelligence),
                PerkID.Intelligence));

        c.Add(
            Add(StatID.Wisdom, onAttributes, "attributes.wisdom", Icon(i => i.perks.attributes.wisdom),
                PerkID.Wisdom) );
        
        c.Add(
            Add(StatID.Charisma, onAttributes, "attributes.charisma", Icon(i => i.perks.attributes.charisma),
                PerkID.Charisma) );
        
        // The six affinity stats map one-to-one onto the affinity perks from Perks_Affinity,
        // including Water, which was added there as a ready-made definition.
        c.Add(Add(StatID.Soul, onAffinity, "affinity.soul", Icon(i => i.perks.affinity.soul), PerkID.Soul));
        
        c.Add(Add(StatID.Wind, onAffinity, "affinity.wind", Icon(i => i.perks.affinity.wind), PerkID.Wind));
        
        c.Add(Add(StatID.Earth, onAffinity, "affinity.earth", Icon(i => i.perks.affinity.earth), PerkID.Earth));
        
        c.Add(Add(StatID.FirePlus, onAffinity, "affinity.fire+", Icon(i => i.perks.affinity.firePlus), PerkID.FirePlus));
        
        c.Add(Add(StatID.FireMinus, onAffinity, "affinity.fire-", Icon(i =>i.perks.affinity.fireMinus), PerkID.FireMinus));
        
        c.Add(Add(StatID.Water, onAffinity, "affinity.water", Icon(i => i.perks.affinity.water), PerkID.Water));
        
        // Each resistance stat gets its category from Res, so the primary or secondary grouping is
        // decided by ResistanceDisplayOrder rather than here.
        c.Add(
            Add(StatID.Resist_Piercing, Res(StatID.Resist_Piercing), "resistances.piercing",
                Icon(i => i.perks.resistance.piercing), PerkID.Resist_Piercing, _withValue:true) 
        );
        
        c.Add(
            Add(StatID.Resist_Slashing,  Res(StatID.Resist_Slashing), "resistances.slashing", 
                Icon(i => i.perks.resistance.slashing), PerkID.Resist_Slashing, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Blunt, Res(StatID.Resist_Blunt), "resistances.blunt", 
                Icon(i => i.perks.resistance.blunt), PerkID.Resist_Blunt, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Heat, Res(StatID.Resist_Heat), "resistances.heat",
                Icon(i => i.perks.resistance.heat), PerkID.Resist_Heat, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Cold, Res(StatID.Resist_Cold), "resistances.cold", 
                Icon(i => i.perks.resistance.cold), PerkID.Resist_Cold, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Electric, Res(StatID.Resist_Electric), "resistances.electric", 
                Icon(i => i.perks.resistance.electric), PerkID.Resist_Electric, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Poison, Res(StatID.Resist_Poison), "resistances.poison", 
                Icon(i => i.perks.resistance.poison), PerkID.Resist_Poison, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Radiation, Res(StatID.Resist_Radiation), "resistances.radiation", 
                Icon(i => i.perks.resistance.radiation), PerkID.Resist_Radiation, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Gas, Res(StatID.Resist_Gas), "resistances.gas", 
                Icon(i => i.perks.resistance.gas), PerkID.Resist_Gas, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Acid, Res(StatID.Resist_Acid),  "resistances.acid", 
                Icon(i => i.perks.resistance.acid), PerkID.Resist_Acid, _withValue:true)
        );
        
        c.Add(
            Add(StatID.Resist_Bleed, Res(StatID.Resist_Bleed), "resistances.bleed", 
                Icon(i => i.perks.resistance.bleed), PerkID.Resist_Bleed, _withValue:true)
        );

        /*=*=*=* Flat actions (no perk) *=*=*=*/
        c.Add(F(StatID.Walk_Speed,       "walk_speed",       5f));
        // All five flat stats land in secondary/basisActions with the dexterity icon. The float
        // argument is the base value handed to StatDefinition_Flat, for example 7.5 for run speed.
        c.Add(F(StatID.Run_Consumption,  "run_consumption",  10f));
        c.Add(F(StatID.Run_Speed,        "run_speed",        7.5f));
        c.Add(F(StatID.Jump_Consumption, "jump_consumption", 40f));
        c.Add(F(StatID.Jump_Height,      "jump_height",      1.5f));
    }
     

    /// <summary>
    /// Builds the label keys from lblS and _key. For example, "base.health" yields lblS +
    /// ".base.health.name" and lblS + ".base.health.description", and lblS + ".base.health.value"
    /// only when _withValue is true.
    /// </summary>
    internal static StatDefinition_Perk Add(StatID _id, Category _cat, string _key, Texture2D _icon, 
        PerkID _perk, bool _withValue = false)
    {
        // The value key is only set when _withValue is true. Otherwise it stays null, and the base
        // perk multiplier is fixed at 1.
        return new((int) _id, _category: _cat, _name: lblS + "." + _key + ".name",
            _description:lblS + "." + _key +  ".description", _icon: _icon, (int)_perk,
            _basePerkMultiplier: 1f, _valueString: _withValue ? lblS + "." + _key + ".value":null);
    }
   
}
