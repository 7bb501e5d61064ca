/*
 * Checks skills against a perk dictionary to clear locked skills from an action bar and a skill
 * list, and to pick out the definitions to show.
 */
using System.Collections.Generic;

namespace chronicle
{
    public static class SkillUnlocks
    {
        /// <summary>
        /// Null definitions and definitions without requirements count as unlocked, so only real
        /// requirements reach CheckUnlocked.
        /// </summary>
        public static bool IsUnlocked(SkillDefinition _definition, Dictionary<int, PerkState> _perks) =>
            _definition == null || _definition.unlockRequirements.Count == 0
            || _definition.CheckUnlocked(_perks);

        public static bool IsUnlocked(Skill _skill, Dictionary<int, PerkState> _perks) =>
            _skill == null || IsUnlocked(_skill.definition, _perks);

        public static bool CanPlace(Skill _skill, Dictionary<int, PerkState> _perks) =>
            IsUnlocked(_skill, _perks);

        public static void DropLocked(Dictionary<int, PerkState> _perks, List<Skill> _skills, ActionBarSettings _bar)
        {
            // Empty bar slots are skipped. A locked slot is set to null rather than removed, so
            // the slot indices stay the same.
            if (_bar != null)
                for (int i = 0; i < _bar.slots.Count; i++)
                    if (_bar.slots[i] != null && !IsUnlocked(_bar.slots[i], _perks))
                        _bar.SetSlot(i, null);

            _skills?.RemoveAll(s => !IsUnlocked(s, _perks));
        }

        public static List<SkillDefinition> Visible(IEnumerable<SkillDefinition> _skills, Dictionary<int, PerkState> _perks)
        {
            var result = new List<SkillDefinition>();
            if (_skills == null) return result;

            // Null entries pass IsUnlocked and are kept in the result.
            foreach (var skill in _skills)
                if (IsUnlocked(skill, _perks)) result.Add(skill);
            return result;
        }
    }
}
