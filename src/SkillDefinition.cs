/*
 * Abstract skill templates kept in a static registry keyed by id, which SetGameSkills refills
 * wholesale. The constructor derives two views of the parameter list: slot parameters (those with
 * a non-zero slot), sorted by slot number, and passive parameters, picked out by type. Callers
 * pass a player's perk states and a map from slot number to level. CanCreate checks every slot
 * parameter against them, PinLockedSlots and ThrowIfLockedOffDefault keep locked slots at their
 * default level, and CreateDefaultSkill builds a level map from defaults before handing it to the
 * subclass's CreateSkill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Skill template: id, description, parameters and unlock requirements.
    /// </summary>
    public abstract class SkillDefinition
    {
        /// <summary>
        /// One registry is shared by every definition. Dictionary.Add throws on a repeated key, so
        /// two definitions with the same id cannot both be registered.
        /// </summary>
        public static Dictionary<int, SkillDefinition> gameSkillDefintions { get; private set; } = new Dictionary<int, SkillDefinition>();

        /// <summary>Replaces the registry.</summary>
        public static void SetGameSkills(List<SkillDefinition> _skillDefinitions)
        {
            // Clearing first means ids absent from the new list disappear. A duplicate id in the
            // list makes Add throw midway, after the earlier entries are already in.
            gameSkillDefintions.Clear();
            _skillDefinitions.ForEach(d => gameSkillDefintions.Add(d.id, d));
        }
        
        //basic context infos
        public int id { get; protected set; }
        public string name { get; protected set; }
        public string description { get; protected set; }
        public Texture2D icon { get; protected set; }

        //other data
        public List<SkillParameter> parameters { get; protected set; }
        public List<SkillParameter> slotParameters { get; private set; }
        public List<SkillParameterPassive> passiveParameters { get; private set; }
        
        public List<UnlockCondition> unlockRequirements { get; protected set; } = new List<UnlockCondition>();

        //tooltips
        public Category category { get; protected set; }

        protected SkillDefinition(int _id, string _name, string _description, Texture2D _icon, List<SkillParameter> _parameters, 
            List<UnlockCondition> _unlockRequirements = null, Category _category = null)
        {
            this.id = _id;
            this.name = _name;
            this.description = _description;
            this.icon = _icon;
            this.parameters = _parameters;
            // A null argument becomes an empty list, so later reads of unlockRequirements never
            // see null.
            this.unlockRequirements = _unlockRequirements ?? new List<UnlockCondition>();
            this.category = _category;

            // Slot 0 means the parameter holds no slot, so passive parameters, which are built
            // with slot 0, are left out here.
            this.slotParameters = parameters.FindAll(p => p.slot != 0);
            // Ascending by slot number, so slots given as 3, 1, 2 are kept as 1, 2, 3.
            this.slotParameters.Sort((a, b) => a.slot - b.slot);
            // Picked by runtime type rather than by slot, so this list is independent of
            // slotParameters.
            this.passiveParameters = parameters.OfType<SkillParameterPassive>().ToList();
        }

        public abstract CooldownCategory cooldownCategory { get; }
        public abstract SkillCategory categories { get; }
        
        /// <summary>
        /// The base version returns null. _slotValues maps a slot number to its chosen level.
        /// </summary>
        public virtual Skill CreateSkill(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues, string _id = null) {
            return null;
        }
        
        /// <summary>Skill with every slot at its default level.</summary>
        public virtual Skill CreateDefaultSkill(Dictionary<int, PerkState> _perksDict)
        {
            // For slot parameters on slots 1 (default 1) and 2 (default 0), this builds {1: 1, 2:
            // 0}. No _id is passed, so CreateSkill receives null for it.
            Dictionary<int, int> defaults = new Dictionary<int, int>();
            foreach (SkillParameter slot in this.slotParameters)
            {
                defaults[slot.slot] = slot.defaultLevel;
            }
            return CreateSkill(_perksDict, defaults);
        }
        
        /// <summary>Passive presence is binary, not level-graded.</summary>
        public bool HasPassive(int _perk)
        {
            // Only the perk id is matched; the perk's level plays no part.
            return this.passiveParameters.Exists(p => p.perk == _perk);
        }
        
        /// <summary>Descriptive text.</summary>
        public virtual string GenerateTooltip()
        {
            return LabelManager.Translate(this.description, null);
        }
        
        public bool CheckUnlocked(Dictionary<int, PerkState> _perksDict)
        {
            ConditionContext context = ConditionContext.ForPerks(_perksDict);
            return UnlockCondition.AllMet(this.unlockRequirements, context);
        }
        
        /// <summary>Whether every slot passes all verification methods.</summary>
        public bool CanCreate(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotValues)
        {
            // Null input yields false instead of throwing.
            if (_perksDict == null || _slotValues == null)
            {
                return false;
            }
            
            foreach (SkillParameter slot in this.slotParameters)
            {
                // Every slot needs an entry, or the check fails. Keys that match no slot are
                // ignored.
                if (!_slotValues.TryGetValue(slot.slot, out int value))
                {
                    return false;
                }

                // VerifyPerk runs first, and || stops at the first failure. The Single and Dual
                // versions of VerifyPerkLevel index the dictionary directly, so they only run once
                // the perk keys are known to be present.
                if (!slot.VerifyPerk(_perksDict) || 
                    !slot.VerifyLevelBounds(value) ||
                    !slot.VerifyPerkLevel(_perksDict, value))
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>Force locked slots back to default in place.</summary>
        public void PinLockedSlots(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotData)
        {
            foreach (SkillParameter slot in this.slotParameters)
            {
                // The caller's dictionary is changed in place, and a missing key is added at its
                // default. Unlocked slots are left as they are.
                if (!slot.IsUnlocked(_perksDict))
                {
                    _slotData[slot.slot] = slot.defaultLevel;
                }
            }
        }
        
        /// <summary>Reject slot levels that put a locked slot off its default level.</summary>
        public void ThrowIfLockedOffDefault(Dictionary<int, PerkState> _perksDict, Dictionary<int, int> _slotLevels)
        {
            foreach (SkillParameter slot in this.slotParameters)
            {
                // A slot passes if its key is missing or its level equals the default. A slot that
                // is both locked and off its default throws, and the first such slot stops the
                // loop.
                if (_slotLevels.TryGetValue(slot.slot, out int level) && level != slot.defaultLevel && !slot.IsUnlocked(_perksDict))
                {
                    throw new UnityException($"Skill: Slot {slot.slot} in skill {this.name} is locked and must stay at {slot.defaultLevel}");
                }
            }
        }

        public override string ToString()
        {
            return LabelManager.Translate(this.name, null);
        }
    }
}
