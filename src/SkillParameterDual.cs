/*
 * A slot shared by two perks, where the sign of the level picks the side: negative levels draw on
 * perk1, positive levels on perk2, and zero is neutral. Each side has its own base value,
 * per-level scale and level cap. Verification requires both perks present, the level within
 * -maxPerkLevel1..maxPerkLevel2, and the chosen side's perk owned at least at the level's
 * magnitude. GetLevelBounds gives the same range, narrowed by owned perk levels. The display name
 * comes from perk1 only, with a trailing sign removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class SkillParameterDual : SkillParameter
    {
        public int perk1 { get; private set; }
        public int perk2 { get; private set; }
        public float scalePerLevel1 { get; private set; }
        public float scalePerLevel2 { get; private set; }
        public float baseValue1 { get; private set; }
        public float baseValue2 { get; private set; }
        public int maxPerkLevel1 { get; private set; }
        public int maxPerkLevel2 { get; private set; }
        public Texture2D icon { get; private set; }
        
        /// <summary>
        /// The default level passed to the base is always 0, the neutral point. Caps left at
        /// int.MaxValue leave that side unbounded.
        /// </summary>
        public SkillParameterDual(int _perk1, int _perk2, int _slot, float _scalePerLevel1 = 1, float _scalePerLevel2 = 1, float _baseValue1 = 0, float _baseValue2 = 0, int _maxPerkLevel1 = int.MaxValue, int _maxPerkLevel2 = int.MaxValue, SlotRenderer _slotRenderer = SlotRenderer.Level, Texture2D _icon = null) : base(SkillParameterType.Dual, _slot, 0, _slotRenderer)
        {
            perk1 = _perk1;
            perk2 = _perk2;
            scalePerLevel1 = _scalePerLevel1;
            scalePerLevel2 = _scalePerLevel2;
            baseValue1 = _baseValue1;
            baseValue2 = _baseValue2;
            maxPerkLevel1 = _maxPerkLevel1;
            maxPerkLevel2 = _maxPerkLevel2;
            icon = _icon;
        }

        public override float CalculateValue(int _level)
        {
            // With baseValue1 1 and scalePerLevel1 0.5, level -3 gives 1 + 3 × 0.5 = 2.5. Level 0
            // returns 0, not either base value.
            if (_level < 0) return baseValue1 + (-_level) * scalePerLevel1;
            if (_level > 0) return baseValue2 + _level * scalePerLevel2;
            return 0;
        }

        public override bool VerifyPerk(Dictionary<int, PerkState> _perksDict)
        {
            // Both perks are required, even when the level only uses one side.
            return _perksDict.ContainsKey(perk1) && _perksDict.ContainsKey(perk2);
        }

        public override bool VerifyLevelBounds(int _level)
        {
            return _level >= -maxPerkLevel1 && _level <= maxPerkLevel2;
        }

        public override bool VerifyPerkLevel(Dictionary<int, PerkState> _perksDict, int _level)
        {
            if (_level == 0) return true;
            // The level's sign picks which perk to index. For example, -2 needs perk1 at level 2
            // or more. The key must exist, so VerifyPerk has to pass first.
            return _level >= 0 ? _perksDict[perk2].level >= _level : _perksDict[perk1].level >= -_level;
        }

        public override string GetParameterName(Dictionary<int, PerkState> _perksDict)
        {
            // Only perk1's name is shown, so the sign of the level reads in front of it.
            return StripTrailingPolarity(LabelManager.Translate(_perksDict[perk1].definition.name, _perksDict[perk1].definition.name));
        }

        /// <summary>
        /// Drops a trailing polarity glyph ('+' or '-') from a dual pair's name, so it reads behind the slot's own sign.
        /// </summary>
        private static string StripTrailingPolarity(string _name)
        {
            if (string.IsNullOrEmpty(_name))
            {
                return _name;
            }
            switch (_name[_name.Length - 1])
            {
                case '+':
                case '-':
                    // Only one character is removed, so "Heat+" becomes "Heat" and "A--" becomes
                    // "A-".
                    return _name.Substring(0, _name.Length - 1);
                default:
                    return _name;
            }
        }

        public override List<Texture2D> GetParameterIcons(Dictionary<int, PerkState> _perksDict)
        {
            List<Texture2D> icons = new List<Texture2D>();
            // The optional slot icon comes first, followed by perk1's icon and then perk2's icon.
            if (icon != null)
            {
                icons.Add(icon);
            }
            icons.Add(_perksDict[perk1].definition.icon);
            icons.Add(_perksDict[perk2].definition.icon);
            return icons;
        }

        public override string GenerateTooltipText(Dictionary<int, PerkState> _perksDict)
        {
            return _perksDict[perk1].GenerateTooltipText() + "\n\n" + _perksDict[perk2].GenerateTooltipText();
        }
        
        public override void GetLevelBounds(Dictionary<int, PerkState> _perksDict, out int _min, out int _max)
        {
            // With maxPerkLevel1 5 and perk1 owned at level 3, the minimum is -3. With perk2 owned
            // at 7 and maxPerkLevel2 4, the maximum is 4.
            _min = -Mathf.Min(maxPerkLevel1, _perksDict[perk1].level);
            _max = Mathf.Min(maxPerkLevel2, _perksDict[perk2].level);
        }

        //a dual slot's maximum is read from the side the level's sign selects, capped by that side's limit
        public override int GetMaxLevel(int _level)
        {
            // Level 0 counts as the perk2 side.
            bool winter = _level < 0;
            // The global perk definitions are read, not the player's perk states, so this is the
            // perk's absolute ceiling rather than what the player owns.
            PerkDefinition perk = PerkDefinition.gamePerkDefinitionsDict[winter ? perk1 : perk2];
            return Mathf.Min(winter ? maxPerkLevel1 : maxPerkLevel2, perk.maxLevel);
        }

        public override string ToString()
        {
            return $"[{base.ToString()}] @ {this.perk1} => {this.perk2}";
        }
    }
}
