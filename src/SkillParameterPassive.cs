using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// A passive unlock: the perk is required for the skill but lends no magnitude. It holds no slot; this parameter
    /// only gates and names it and reports the perk's level.
    /// </summary>
    public class SkillParameterPassive : SkillParameter
    {
        /// <summary>
        /// Passives share slot zero, so the definition keeps them out of its slot list.
        /// </summary>
        public int perk { get; private set; }

        public SkillParameterPassive(int _perk) : base(SkillParameterType.Passive, 0, 0, SlotRenderer.Level)
        {
            perk = _perk;
        }

        /// <summary>The perk's current level, zero when the player does not own it.</summary>
        public int Level(Dictionary<int, PerkState> _perksDict)
        {
            // Missing perks and negative levels both read as zero.
            return _perksDict != null && _perksDict.TryGetValue(perk, out PerkState state) ? Mathf.Max(0, state.level) : 0;
        }

        public override bool VerifyPerk(Dictionary<int, PerkState> _perksDict)
        {
            // Unlike the slot types, a null dictionary fails instead of throwing.
            return _perksDict != null && _perksDict.ContainsKey(perk);
        }

        public override string GetParameterName(Dictionary<int, PerkState> _perksDict)
        {
            return _perksDict != null && _perksDict.TryGetValue(perk, out PerkState state) ? state.definition.name : "";
        }

        public override List<Texture2D> GetParameterIcons(Dictionary<int, PerkState> _perksDict)
        {
            // The list always holds one entry, null when the perk is not owned.
            return new List<Texture2D> { _perksDict != null && _perksDict.TryGetValue(perk, out PerkState state) ? state.definition.icon : null };
        }

        public override string GenerateTooltipText(Dictionary<int, PerkState> _perksDict)
        {
            return _perksDict != null && _perksDict.TryGetValue(perk, out PerkState state) ? state.GenerateTooltipText() : "";
        }

        public override void GetLevelBounds(Dictionary<int, PerkState> _perksDict, out int _min, out int _max)
        {
            _min = Level(_perksDict);
            // Min equals max, so the level cannot be tuned.
            _max = _min;
        }

        public override string ToString()
        {
            return $"[passive] @ {this.perk}";
        }
    }
}
