/*
 * Holds a fixed table of three enemy archetypes, built once when the class is first used, and
 * exposes it for iteration or lookup by id. Each archetype pairs an id, a name, a unit stats path,
 * a starting tier, a skill loadout, brain tuning values and a race. Loadout turns role and skill
 * pairs into slots whose item index is the pair's position in the list.
 */
using System.Collections.Generic;

namespace chronicle
{
    // The three starter foes, each with a role-keyed loadout of skills and its brain's tuning.
    public static class EnemyArchetypes
    {
        /// <summary>
        /// Returns the shared array, so the entries are the same instances Get returns.
        /// </summary>
        public static IReadOnlyList<EnemyArchetype> All { get { return all; } }

        /// <summary>
        /// Linear scan that returns the first archetype with the id, or null when none has it.
        /// </summary>
        public static EnemyArchetype Get(EnemyArchetypeId _id)
        {
            for (int i = 0; i < all.Length; i++)
                if (all[i].id == _id) return all[i];
            return null;
        }

        // Each slot's item index is its position in the loadout.
        static EnemySkillSlot[] Loadout(params (EnemySkillRole role, GameMode_withChronicle.SkillID skill)[] _roles)
        {
            // Example: Melee's light attack, heavy attack and dash become slots with item indices
            // 0, 1 and 2, each storing its skill id cast to int.
            EnemySkillSlot[] slots = new EnemySkillSlot[_roles.Length];
            for (int i = 0; i < _roles.Length; i++)
                slots[i] = new EnemySkillSlot(_roles[i].role, i, (int)_roles[i].skill);
            return slots;
        }

        /// <summary>
        /// The order here is the order of All. Melee and Hybrid load the same unit stats path and
        /// differ in loadout and tuning.
        /// </summary>
        static EnemyArchetype[] Build()
        {
            return new EnemyArchetype[]
            {
                new EnemyArchetype(EnemyArchetypeId.Melee, "Melee", "Data/UnitStats/Chronicle/Goblin_Warrior", SwiftStartingTier.Beginner,
                    Loadout(
                        (EnemySkillRole.LightAttack, GameMode_withChronicle.SkillID.WeaponAttack_Light),
                        (EnemySkillRole.HeavyAttack, GameMode_withChronicle.SkillID.WeaponAttack_Heavy),
                        (EnemySkillRole.Dash, GameMode_withChronicle.SkillID.Dash)),
                    new EnemyTuning
                    {
                        reactionTime = 0.25f, decisionInterval = 0.2f, aimError = 0f, leadSkill = 0f, dodgeChance = 0.35f,
                        aggression = 0.4f, preferredRange = 2f, engageRange = 3f, manaFloor = 0f
                    },
                    CustomizableRace.Human),
                new EnemyArchetype(EnemyArchetypeId.Caster, "Caster", "Data/UnitStats/Chronicle/Goblin_Archer", SwiftStartingTier.Beginner,
                    Loadout(
                        (EnemySkillRole.Pull, GameMode_withChronicle.SkillID.Pull),
                        (EnemySkillRole.Levitate, GameMode_withChronicle.SkillID.Levitate),
                        (EnemySkillRole.Push, GameMode_withChronicle.SkillID.Push),
                        (EnemySkillRole.Orbit, GameMode_withChronicle.SkillID.Orbit),
                        (EnemySkillRole.Gather, GameMode_withChronicle.SkillID.Gather),
                        (EnemySkillRole.Dash, GameMode_withChronicle.SkillID.Dash),
                        (EnemySkillRole.LightAttack, GameMode_withChronicle.SkillID.WeaponAttack_Light)),
                    new EnemyTuning
                    {
                        reactionTime = 0.3f, decisionInterval = 0.25f, aimError = 6f, leadSkill = 0.8f, dodgeChance = 0.3f,
                        aggression = 0.6f, preferredRange = 11f, engageRange = 14f, manaFloor = 0.25f
                    },
                    CustomizableRace.Human),
                new EnemyArchetype(EnemyArchetypeId.Hybrid, "Hybrid", "Data/UnitStats/Chronicle/Goblin_Warrior", SwiftStartingTier.Beginner,
                    Loadout(
                        (EnemySkillRole.LightAttack, GameMode_withChronicle.SkillID.WeaponAttack_Light),
                        (EnemySkillRole.HeavyAttack, GameMode_withChronicle.SkillID.WeaponAttack_Heavy),
                        (EnemySkillRole.Pull, GameMode_withChronicle.SkillID.Pull),
                        (EnemySkillRole.Push, GameMode_withChronicle.SkillID.Push),
                        (EnemySkillRole.Orbit, GameMode_withChronicle.SkillID.Orbit),
                        (EnemySkillRole.Dash, GameMode_withChronicle.SkillID.Dash)),
                    new EnemyTuning
                    {
                        reactionTime = 0.25f, decisionInterval = 0.2f, aimError = 5f, leadSkill = 0.6f, dodgeChance = 0.3f,
                        aggression = 0.45f, preferredRange = 2.5f, engageRange = 3.5f, manaFloor = 0.25f
                    },
                    CustomizableRace.Human),
            };
        }

        /// <summary>
        /// Initialized when the class is first used, so All and Get always see the built table.
        /// </summary>
        static readonly EnemyArchetype[] all = Build();
    }
}
