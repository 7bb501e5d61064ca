/*
 * A slot driven by one perk. Its value is baseValue plus the perk definition's value at the level,
 * multiplied by scalePerLevel, and its default level is the minimum perk level. Valid levels lie
 * within minPerkLevel..maxPerkLevel and cannot exceed the player's owned perk level. Once the
 * unlock conditions hold, the lower bound offered by GetLevelBounds becomes minUnlockedLevel
 * instead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class SkillParameterSingle : SkillParameter
    {
        public int perk { get; private set; }
        public float scalePerLevel { get; private set; }
        public float baseValue { get; private set; }
        
        public int minPerkLevel { get; private set; }
        public int maxPerkLevel { get; private set; }
        public int minUnlockedLevel { get; private set; }

        /// <param name="_minUnlockedLevel">
        /// Floor once the parameter's unlock conditions are held; defaults to the minimum perk level.
        /// </param>
        public SkillParameterSingle(int _perk, int _slot, float _scalePerLevel = 1, float _baseValue = 0, int _minPerkLevel = 1, int _maxPerkLevel = int.MaxValue, SlotRenderer _slotRenderer = SlotRenderer.Level, int? _minUnlockedLevel = null) : base(SkillParameterType.Single, _slot, _minPerkLevel, _slotRenderer)
        {
            // The base receives _minPerkLevel as its default level, so CreateDefaultSkill and the
            // locked-slot pinning both fall back to the minimum perk level.
            perk = _perk;
            scalePerLevel = _scalePerLevel;
            baseValue = _baseValue;
            minPerkLevel = _minPerkLevel;
            maxPerkLevel = _maxPerkLevel;
            minUnlockedLevel = _minUnlockedLevel ?? _minPerkLevel;
        }

        public override float CalculateValue(int _level)
        {
            // The value comes from the global perk definition, not the player's state. With
            // baseValue 2, scalePerLevel 0.5 and a perk value of 4, the result is 4.
            return baseValue + PerkDefinition.gamePerkDefinitionsDict[perk].GetValue(_level) * scalePerLevel;
        }

        public override bool VerifyPerk(Dictionary<int, PerkState> _perksDict)
        {
            // This must pass before VerifyPerkLevel and the other methods here that index
            // _perksDict directly.
            return _perksDict.ContainsKey(perk);
        }

        public override bool VerifyLevelBounds(int _level)
        {
            return _level >= minPerkLevel && _level <= maxPerkLevel;
        }

        public override bool VerifyPerkLevel(Dictionary<int, PerkState> _perksDict, int _level)
        {
            // Owning the perk at level 3 allows any level up to 3.
            return _perksDict[perk].level >= _level;
        }

        public override string GetParameterName(Dictionary<int, PerkState> _perksDict)
        {
            return _perksDict[perk].definition.name;
        }
        
        public override List<Texture2D> GetParameterIcons(Dictionary<int, PerkState> _perksDict)
        {
            return new List<Texture2D> { _perksDict[perk].definition.icon };
        }

        public override string GenerateTooltipText(Dictionary<int, PerkState> _perksDict)
        {
            return _perksDict[perk].GenerateTooltipText();
        }
        
        public override void GetLevelBounds(Dictionary<int, PerkState> _perksDict, out int _min, out int _max)
        {
            // minUnlockedLevel applies only when conditions exist and all hold. With no
            // conditions, the floor stays minPerkLevel even though IsUnlocked is true.
            // VerifyLevelBounds checks against minPerkLevel in every case.
            _min = unlockConditions.Count > 0 && IsUnlocked(_perksDict) ? minUnlockedLevel : minPerkLevel;
            // With maxPerkLevel 5 and the perk owned at level 3, the maximum is 3.
            _max = Mathf.Min(maxPerkLevel, _perksDict[perk].level);
        }

        //capped by the perk definition's own maximum
        public override int GetMaxLevel(int _level)
        {
            // The _level argument is not used, since a single perk has only one side. The cap is
            // the lower of this slot's limit and the definition's maxLevel.
            PerkDefinition perkDefintion = PerkDefinition.gamePerkDefinitionsDict[perk];
            return Mathf.Min(maxPerkLevel, perkDefintion.maxLevel);
        }

        public override string ToString()
        {
            return $"[{base.ToString()}] @ {this.perk}";
        }
    }
}
