/*
 * Base for skill slot parameters. Each holds a slot number, a default level, a renderer kind and
 * optional unlock conditions. Subclasses override the value, verification, naming, icon, tooltip
 * and bound methods, whose base versions accept everything and return zero or empty results.
 * GetShare turns a level into a 0..1 fraction of the subclass's maximum, and WithUnlock attaches
 * conditions fluently at construction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public abstract class SkillParameter
    {
        public SkillParameterType type { get; private set; }
        public int defaultLevel { get; private set; }
        public int slot { get; private set; }
        public SlotRenderer slotRenderer { get; private set; }
        /// <summary>
        /// Filled only through WithUnlock. An empty list means the parameter counts as unlocked.
        /// </summary>
        public List<UnlockCondition> unlockConditions { get; } = new List<UnlockCondition>();
        
        public SkillParameter(SkillParameterType _type, int _slot, int _defaultLevel = 0, SlotRenderer _slotRenderer = SlotRenderer.Level)
        {
            type = _type;
            slot = _slot;
            defaultLevel = _defaultLevel;
            slotRenderer = _slotRenderer;
        }

        public virtual float CalculateValue(int _level) { return 0;}

        public virtual bool VerifyPerk(Dictionary<int, PerkState> _perksDict) { return true; }

        public virtual bool VerifyLevelBounds(int _level) { return true; }

        public virtual bool VerifyPerkLevel(Dictionary<int, PerkState> _perksDict, int _level) { return true; }
        
        public virtual string GetParameterName(Dictionary<int, PerkState> _perksDict) { return ""; }
        
        public virtual List<Texture2D> GetParameterIcons(Dictionary<int, PerkState> _perksDict) { return new List<Texture2D>(); }

        public virtual string GenerateTooltipText(Dictionary<int, PerkState> _perksDict) { return ""; }
        
        public virtual void GetLevelBounds(Dictionary<int, PerkState> _perksDict, out int _min, out int _max)
        {
            _min = 0; _max = 0;
        }

        public float GetShare(int _level)
        {
            // The maximum can depend on the level, because dual slots pick a side by sign. For a
            // maximum of 4 and a level of -2, the magnitude is 2 and the share is 0.5.
            int maxLevel = GetMaxLevel(_level);
            // A maximum of zero or below returns 0 instead of dividing. A level above the maximum
            // clamps to 1.
            return maxLevel <= 0 ? 0f : Mathf.Clamp01((float)Magnitude(_level) / maxLevel);
        }

        public virtual int GetMaxLevel(int _level) { return 0; }

        /// <summary>Unsigned magnitude of a slot level; dual slots use the sign for the perk side.</summary>
        public static int Magnitude(int _level)
        {
            return _level >= 0 ? _level : -_level;
        }

        public bool IsUnlocked(Dictionary<int, PerkState> _perksDict)
        {
            // An empty list short-circuits, so no ConditionContext is built.
            return unlockConditions.Count == 0 || UnlockCondition.AllMet(unlockConditions, ConditionContext.ForPerks(_perksDict));
        }

        public override string ToString()
        {
            return $"[{this.slot}]";
        }
    }

    public static class SkillParameterExtensions
    {
        /// <summary>Adds unlock conditions to a parameter and returns it.</summary>
        public static T WithUnlock<T>(this T _parameter, params UnlockCondition[] _conditions) where T : SkillParameter
        {
            // The same instance is returned, and T keeps the subclass type, so the result can be
            // assigned straight to a typed variable or list.
            _parameter.unlockConditions.AddRange(_conditions);
            return _parameter;
        }
    }
}
