using System.Collections.Generic;

namespace chronicle
{
    // What a mode shows: a content filter, not a new game mode. Modes differ only in the skills
    // their picks are drawn from and the perks their rows show. Racial perks are never shown here.
    public static class ModeContent
    {
        // A story's picks come only from its allowed skills; null allows them all.
        public static List<SkillDefinition> FilterSkills(List<SkillDefinition> _skills, IReadOnlyCollection<int> _allowed)
        {
            // Null means no filter, and the same list instance is returned rather than a copy.
            if (_allowed == null || _skills == null)
                return _skills;
            // ContainsId is a linear scan, so each skill costs the size of the allowed collection.
            return _skills.FindAll(s => ContainsId(_allowed, s.id));
        }

        // What the upgrade screen shows: the always-shown perks, plus the perks of every skill now
        // available, minus the removed ones. Racial perks are dropped through
        // RaceRules rather than special-cased here.
        public static HashSet<int> ShownPerks(IEnumerable<int> _always, IEnumerable<SkillDefinition> _skills,
                                              Dictionary<int, StatDefinition> _stats, IEnumerable<int> _never = null)
        {
            // A null _always, _skills or _stats each counts as empty.
            HashSet<int> shown = new HashSet<int>(_always ?? new int[0]);
            if (_skills != null)
                AddSkillPerks(shown, _skills, _stats ?? new Dictionary<int, StatDefinition>());
            if (_never != null)
                shown.ExceptWith(_never);
            // Racial perks are removed last, so neither _always nor a skill can bring one back.
            shown.RemoveWhere(IsRacial);
            return shown;
        }

        // A perk has a race exactly when RaceRules names one for it.
        static bool IsRacial(int _perkID) { return RaceRules.RaceOfId(_perkID).HasValue; }

        static void AddSkillPerks(HashSet<int> _shown, IEnumerable<SkillDefinition> _skills, Dictionary<int, StatDefinition> _stats)
        {
            foreach (SkillDefinition skill in _skills)
            {
                // A skill shows the perks its unlock requirements depend on, stat conditions included.
                foreach (UnlockCondition condition in skill.unlockRequirements)
                    foreach (int source in PerkGraph.Sources(condition, _stats))
                        _shown.Add(source);
                foreach (SkillParameter slot in skill.slotParameters)
                {
                    // A gated slot contributes nothing here, even though its perks may be real.
                    if (slot.unlockConditions is { Count: > 0 }) // gated slots add no perks here
                        continue;
                    if (slot is SkillParameterSingle single)
                        _shown.Add(single.perk);
                    else if (slot is SkillParameterDual dual)
                    {
                        _shown.Add(dual.perk1);
                        _shown.Add(dual.perk2);
                    }
                }
                // Every declared passive's perk is shown.
                foreach (SkillParameterPassive passive in skill.passiveParameters)
                    _shown.Add(passive.perk);
            }
        }

        static bool ContainsId(IReadOnlyCollection<int> _ids, int _id)
        {
            foreach (int id in _ids)
                if (id == _id)
                    return true;
            return false;
        }
    }
}
