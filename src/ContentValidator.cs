/*
 * Validates content definitions (perks, stats, skills, chapters and perk passives) and collects
 * readable error messages instead of stopping at the first problem. Each Validate method has a
 * ThrowIf wrapper that joins every message into one InvalidOperationException. Validate first
 * builds id-keyed lookups, then checks conditions, the perk count, level dependency cycles, the
 * racial stat ceiling, slot perk ids and, when given a lookup, label keys against them. Cycle
 * detection treats each perk level as a graph node and walks it depth first.
 * ThrowIfPassivesDisagree raises every perk to its top level before calling ValidatePassives, so
 * conditional passives are visible.
 */
using System.Collections.Generic;

namespace chronicle
{
    // Structural validation of content data: catches misconfiguration at load rather than as a
    // silent wrong tooltip.
    public static class ContentValidator
    {
        /// <summary>
        /// Returns every problem found, in the order the checks run, and an empty list when the
        /// content passes. Passing null for _hasLabel skips the label checks entirely.
        /// </summary>
        public static List<string> Validate(List<PerkDefinition> _perks, List<StatDefinition> _stats,
                                            List<SkillDefinition> _skills, System.Func<string, bool> _hasLabel = null)
        {
            List<string> errors = new List<string>();
            Dictionary<int, PerkDefinition> perks = new Dictionary<int, PerkDefinition>();
            Dictionary<int, StatDefinition> stats = new Dictionary<int, StatDefinition>();
            HashSet<int> skillIds = new HashSet<int>();

            // The lookups keep the first definition of a duplicated id; for example, two perks
            // with id 7 give one "duplicate perk id 7" error, and later references to 7 resolve to
            // the first one. The loops below still walk the raw lists, so both copies are checked.
            foreach (PerkDefinition p in _perks)
                if (perks.ContainsKey(p.id)) errors.Add($"duplicate perk id {p.id}");
                else perks.Add(p.id, p);
            foreach (StatDefinition s in _stats)
                if (stats.ContainsKey(s.id)) errors.Add($"duplicate stat id {s.id}");
                else stats.Add(s.id, s);
            foreach (SkillDefinition sd in _skills)
                if (!skillIds.Add(sd.id)) errors.Add($"duplicate skill id {sd.id}");

            // Levels must reference known perks/stats and promise no more than exists.
            foreach (PerkDefinition p in _perks)
                for (int i = 0; i < p.levelInfos.Count; i++)
                    CheckConditions(p.levelInfos[i].conditions, $"perk {p.id} level {i + 1}", perks, stats, errors);
            foreach (SkillDefinition sd in _skills)
            {
                // Skill requirements and per-slot unlock conditions go through the same check,
                // each tagged with its own location for the messages.
                CheckConditions(sd.unlockRequirements, $"skill {sd.id}", perks, stats, errors);
                foreach (SkillParameter sp in sd.slotParameters)
                    CheckConditions(sp.unlockConditions, $"skill {sd.id} slot {sp.slot}", perks, stats, errors);
            }

            // The packed network field has a fixed capacity; exceeding it is a wire break.
            if (_perks.Count > 200)
                errors.Add($"perk definitions ({_perks.Count}) exceed INITIAL_PERK_CAPACITY " +
                    "(200). Raising the cap changes UnitPlayer's " +
                    "network layout and the bytes every client carries - it is a wire change, not a config bump.");

            // FindCycles reads the raw perk list with the stat lookup, while CheckConvergence
            // reads the perk lookup with the raw stat list.
            FindCycles(_perks, stats, errors);
            CheckConvergence(perks, _stats, errors);

            // Slot parameters name perk ids; a typo there is the same silent tooltip problem.
            foreach (SkillDefinition sd in _skills)
                foreach (SkillParameter sp in sd.slotParameters)
                    CheckSlotPerks(sp, $"skill {sd.id} slot {sp.slot}", perks, errors);

            // Every label must exist by key.
            if (_hasLabel != null)
            {
                // Null keys are allowed and skipped; only non-null keys are passed to the
                // callback.
                foreach (PerkDefinition p in _perks)
                    foreach (string key in new[] { p.name, p.description, p.gainDescription, p.curDescription, p.valueString, p.summaryDescription })
                        if (key != null && !_hasLabel(key)) errors.Add($"perk {p.id}: missing label {key}");
                foreach (StatDefinition s in _stats)
                    foreach (string key in new[] { s.name, s.description, s.valueString })
                        if (key != null && !_hasLabel(key)) errors.Add($"stat {s.id}: missing label {key}");
                foreach (SkillDefinition sd in _skills)
                    foreach (string key in new[] { sd.name, sd.description })
                        if (key != null && !_hasLabel(key)) errors.Add($"skill {sd.id}: missing label {key}");
            }
            return errors;
        }

        public static void ThrowIfInvalid(List<PerkDefinition> _perks, List<StatDefinition> _stats,
                                          List<SkillDefinition> _skills, System.Func<string, bool> _hasLabel = null)
        {
            // All messages are joined with newlines, so one exception reports everything Validate
            // found.
            List<string> errors = Validate(_perks, _stats, _skills, _hasLabel);
            if (errors.Count > 0)
                throw new System.InvalidOperationException("Content is invalid:\n" + string.Join("\n", errors));
        }

        // A Skill with no unlock requirement is unlocked for everyone from the start
        // (AllMet over an empty list is true), which is easy to write by accident.
        public static List<string> ValidateSkillGates(List<SkillDefinition> _skills)
        {
            List<string> errors = new List<string>();
            // Checks only that each skill's requirement list is not empty, not what the
            // requirements contain.
            foreach (SkillDefinition sd in _skills)
                if (sd.unlockRequirements.Count == 0)
                    errors.Add($"skill {sd.id}: declares no unlock requirement, so it is unlocked for " +
                        "everyone from the start - AllMet over an empty list is true. Declare the gate, " +
                        "or declare Condition_Act(Act.I) to say the skill is open on purpose.");
            return errors;
        }

        public static void ThrowIfSkillGatesMissing(List<SkillDefinition> _skills)
        {
            List<string> errors = ValidateSkillGates(_skills);
            if (errors.Count > 0)
                throw new System.InvalidOperationException("Skills without an unlock requirement:\n" + string.Join("\n", errors));
        }

        // Chapters must be sane: a start definition exists, capped perks exist and the caps lie within
        // their levels and never go down, a multiplier cannot flip the sign of XP, and acts never go back.
        public static List<string> ValidateChapters(System.Collections.Generic.IReadOnlyList<ChapterDefinition> _chapters, List<PerkDefinition> _perks)
        {
            List<string> errors = new List<string>();
            // Without at least one entry there is no start definition, so that single error is
            // returned and nothing else is checked.
            if (_chapters == null || _chapters.Count == 0)
            {
                errors.Add("chapters: no start definition");
                return errors;
            }
            Dictionary<int, PerkDefinition> perks = new Dictionary<int, PerkDefinition>();
            // TryAdd keeps the first perk of a duplicated id and ignores the rest here; Validate
            // is what reports duplicates.
            foreach (PerkDefinition p in _perks)
                perks.TryAdd(p.id, p);
            Act last = Act.I;
            // Holds the most recent cap seen for each perk across chapters, including caps that
            // were out of range.
            Dictionary<int, int> highest = new Dictionary<int, int>();
            for (int i = 0; i < _chapters.Count; i++)
            {
                ChapterDefinition d = _chapters[i];
                // Index 0 is the start definition, so later chapters are numbered from 1 in
                // messages.
                string where = i == 0 ? "chapter start" : $"chapter {i}";
                if (d.act.HasValue)
                {
                    if (d.act.Value < last)
                        errors.Add($"{where}: act {d.act.Value} comes before act {last}");
                    else last = d.act.Value;
                }
                // Written as a negated >= so NaN fails too, because every comparison with NaN is
                // false; exactly 0 passes.
                if (d.xpMultiplier.HasValue && !(d.xpMultiplier.Value >= 0f))
                    errors.Add($"{where}: xp multiplier {d.xpMultiplier.Value} is not zero or more");
                foreach (KeyValuePair<int, int> cap in d.perkCaps)
                {
                    if (!perks.TryGetValue(cap.Key, out PerkDefinition perk))
                    {
                        errors.Add($"{where}: caps unknown perk {cap.Key}");
                        continue;
                    }
                    // The range check and the lowering check are independent, so one cap can
                    // produce two errors, e.g. a cap of 0 after an earlier cap of 2.
                    if (cap.Value < 1)
                        errors.Add($"{where}: caps perk {cap.Key} at {cap.Value}, below level 1");
                    else if (cap.Value > perk.maxLevel)
                        errors.Add($"{where}: caps perk {cap.Key} at {cap.Value}, which has only {perk.maxLevel}");
                    // Example: chapter 1 caps perk 5 at 3 and chapter 2 caps it at 2, giving
                    // "lowers perk 5's cap from 3 to 2". The stored value then becomes 2, so a
                    // chapter 3 cap of 2 passes.
                    if (highest.TryGetValue(cap.Key, out int previous) && cap.Value < previous)
                        errors.Add($"{where}: lowers perk {cap.Key}'s cap from {previous} to {cap.Value}");
                    // Stored even after an error, so each chapter is compared only with the one
                    // that last capped the perk.
                    highest[cap.Key] = cap.Value;
                }
            }
            return errors;
        }

        public static void ThrowIfChaptersInvalid(System.Collections.Generic.IReadOnlyList<ChapterDefinition> _chapters, List<PerkDefinition> _perks)
        {
            List<string> errors = ValidateChapters(_chapters, _perks);
            if (errors.Count > 0)
                throw new System.InvalidOperationException("Chapters are invalid:\n" + string.Join("\n", errors));
        }

        // A passive's declaration and the passives that reach a skill must agree, in both directions:
        // a reaching passive that is not declared, and a declaration no passive reaches, are both errors.
        // Walked with perks at max so conditional passives appear.
        public static List<string> ValidatePassives(List<PerkDefinition> _perks,
                                                    List<SkillDefinition> _skills,
                                                    Dictionary<int, PerkState> _perksAtMax)
        {
            List<string> errors = new List<string>();
            foreach (SkillDefinition skill in _skills)
            {
                // Collects, for this skill only, the ids of perks with at least one passive that
                // reaches any line of any of its ledgers.
                HashSet<int> reaching = new HashSet<int>();
                foreach (Skill forge in Forges(skill, _perksAtMax))
                    foreach (Ledger ledger in forge.AllLedgers())
                    {
                        // Each ledger is resolved with no modifiers and no category, and every
                        // resolved line is tested against every passive of every perk, so the cost
                        // grows with skills × ledgers × lines × passives.
                        foreach (LedgerLine line in ledger.Resolve(ModifierSet.Empty, SkillCategory.None).lines)
                            foreach (PerkDefinition perk in _perks)
                                foreach (Passive ps in perk.passives)
                                    if (IsAttackerSide(ps.kind) && ps.Reaches(ledger.kind, line.tag, skill.categories))
                                        reaching.Add(perk.id);
                    }
                // First direction: a reaching perk that the skill does not declare.
                foreach (int id in reaching)
                    if (!skill.HasPassive(id))
                        errors.Add($"skill {skill.id}: perk {id} has a passive that reaches it but is not declared");
                // Second direction: a declared perk that no passive reached.
                foreach (SkillParameterPassive declared in skill.passiveParameters)
                    if (!reaching.Contains(declared.perk))
                        errors.Add($"skill {skill.id}: declares perk {declared.perk}, but no passive of it reaches the skill");
            }
            return errors;
        }

        public static void ThrowIfPassivesDisagree(List<PerkDefinition> _perks, List<SkillDefinition> _skills)
        {
            // The level changes must happen before ValidatePassives runs, because Forges builds
            // the skills from these same states.
            Dictionary<int, PerkState> atMax = PerkState.MakePerkStateDictionary(_perks);
            foreach (PerkState state in atMax.Values)
                state.SetLevel(state.definition.maxLevel, atMax, false);
            List<string> errors = ValidatePassives(_perks, _skills, atMax);
            if (errors.Count > 0)
                throw new System.InvalidOperationException("Passive declarations disagree with the perks' passives:\n" + string.Join("\n", errors));
        }

        // Every kind except Xp counts for the reach walk.
        static bool IsAttackerSide(LedgerKind _kind) { return _kind != LedgerKind.Xp; }

        // The three forges a skill presents: its default, the slots at their lowest levels, and the
        // slots at their highest levels.
        static IEnumerable<Skill> Forges(SkillDefinition _skill, Dictionary<int, PerkState> _perks)
        {
            // Yields lazily: the default skill first, then all slots at their lowest levels, then
            // all slots at their highest.
            yield return _skill.CreateDefaultSkill(_perks);
            Dictionary<int, int> low = new Dictionary<int, int>();
            Dictionary<int, int> high = new Dictionary<int, int>();
            foreach (SkillParameter sp in _skill.slotParameters)
            {
                // The bounds come from the perk states passed in, which ThrowIfPassivesDisagree
                // has raised to their top levels.
                sp.GetLevelBounds(_perks, out int min, out int max);
                low[sp.slot] = min;
                high[sp.slot] = max;
            }
            yield return _skill.CreateSkill(_perks, low);
            yield return _skill.CreateSkill(_perks, high);
        }

        // Rejects conditions on unknown sources, a Condition_PerkLevel past maxLevel (forever false),
        // a Condition_StatValue on a stat with a negative coefficient (could flip back once true), and
        // a Condition_Activity with an unknown activity or a count that is not above 0.
        static void CheckConditions(List<UnlockCondition> _conditions, string _where,
                                    Dictionary<int, PerkDefinition> _perks,
                                    Dictionary<int, StatDefinition> _stats, List<string> _errors)
        {
            // Only the three condition types below are examined; any other condition passes
            // unchecked.
            foreach (UnlockCondition condition in _conditions)
            {
                if (condition is Condition_PerkLevel perkLevel)
                {
                    // An unknown perk and a required level above the perk's maxLevel are separate
                    // errors; the level check runs only when the perk exists.
                    if (!_perks.TryGetValue(perkLevel.perkID, out PerkDefinition perk))
                        _errors.Add($"{_where}: needs unknown perk {perkLevel.perkID}");
                    else if (perkLevel.requiredLevel > perk.maxLevel)
                        _errors.Add($"{_where}: needs perk {perkLevel.perkID} at level {perkLevel.requiredLevel}, " +
                            $"which has only {perk.maxLevel}");
                }
                else if (condition is Condition_StatValue statValue)
                {
                    if (!_stats.TryGetValue(statValue.statID, out StatDefinition stat))
                        _errors.Add($"{_where}: needs unknown stat {statValue.statID}");
                    else if (HasNegativeCoefficient(stat))
                        _errors.Add($"{_where}: stat {statValue.statID} has a negative coefficient, so a " +
                            $"condition on it could flip back");
                }
                else if (condition is Condition_Activity activity)
                {
                    // Catches integers cast to Activity that match no declared member.
                    if (!System.Enum.IsDefined(typeof(Activity), activity.activity))
                        _errors.Add($"{_where}: needs unknown activity {(int)activity.activity}");
                    // The negated comparison rejects zero, negatives and NaN; infinity passes that
                    // test, so it is rejected separately.
                    if (!(activity.count > 0) || double.IsInfinity(activity.count))
                        _errors.Add($"{_where}: needs {activity.activity} {activity.count}, which is " +
                            $"not a count above 0");
                }
            }
        }

        /// <summary>
        /// A single slot checks its one perk id and a dual slot checks both; other parameter kinds
        /// add no errors.
        /// </summary>
        static void CheckSlotPerks(SkillParameter _sp, string _where, Dictionary<int, PerkDefinition> _perks, List<string> _errors)
        {
            if (_sp is SkillParameterSingle single)
            { if (!_perks.ContainsKey(single.perk)) _errors.Add($"{_where}: names unknown perk {single.perk}"); }
            else if (_sp is SkillParameterDual dual)
            {
                if (!_perks.ContainsKey(dual.perk1)) _errors.Add($"{_where}: names unknown perk {dual.perk1}");
                if (!_perks.ContainsKey(dual.perk2)) _errors.Add($"{_where}: names unknown perk {dual.perk2}");
            }
        }

        // Racial perks converge: the racial contributions to one stat, every racial perk at its own
        // top level, must stay under the 30% ceiling.
        static void CheckConvergence(Dictionary<int, PerkDefinition> _byId, List<StatDefinition> _stats, List<string> _errors)
        {
            // For each stat, sums coefficient × top-level value over multiplier entries whose perk
            // is known and has a home race; other entries are ignored. Example: coefficients 0.5
            // and 1 with top values 0.2 and 0.15 give 0.1 + 0.15 = 0.25, under the ceiling.
            foreach (StatDefinition stat in _stats)
            {
                float total = 0f;
                foreach (KeyValuePair<int, float> c in stat.perks_multiplier)
                    if (_byId.TryGetValue(c.Key, out PerkDefinition perk) && perk.homeRace.HasValue)
                        total += c.Value * perk.GetValue(perk.maxLevel);
                // A small tolerance: a stat authored exactly at the limit must not trip it by rounding.
                if (total > 0.3f + 1e-6f)
                    _errors.Add($"convergence ceiling: stat {stat.id} takes {total:P1} from racial perks at their " +
                        $"top levels, over the {0.3f:P0} cap (spec 8.5)");
            }
        }

        /// <summary>
        /// True when any flat or multiplier coefficient, the third element of a cross entry, the
        /// second element of a multiplier-above entry, or a perk stat's base multiplier is below
        /// zero; zero does not count.
        /// </summary>
        static bool HasNegativeCoefficient(StatDefinition _s)
        {
            foreach (float f in _s.perks_flat.Values) if (f < 0) return true;
            foreach (float f in _s.perks_multiplier.Values) if (f < 0) return true;
            foreach (var (_, _, m) in _s.perks_cross) if (m < 0) return true;
            foreach (var (_, m, _) in _s.perks_multiplier_above) if (m < 0) return true;
            if (_s is StatDefinition_Perk perkStat && perkStat.basePerkMultiplier < 0) return true;
            return false;
        }

        static void FindCycles(List<PerkDefinition> _perks, Dictionary<int, StatDefinition> _stats, List<string> _errors)
        {
            Dictionary<int, int> maximums = new Dictionary<int, int>();
            // A perk's top node is its number of level infos, not its maxLevel field.
            foreach (PerkDefinition p in _perks) maximums[p.id] = p.levelInfos.Count;
            Dictionary<(int, int), List<(int, int)>> edges = new Dictionary<(int, int), List<(int, int)>>();
            foreach (PerkDefinition p in _perks)
                for (int i = 0; i < p.levelInfos.Count; i++)
                {
                    int level = i + 1;
                    List<(int, int)> deps = new List<(int, int)>();
                    // Each level depends on the one below it, so a perk's levels form a chain and
                    // a cycle into any level reaches the whole chain.
                    if (level > 1) deps.Add((p.id, level - 1));
                    foreach (UnlockCondition c in p.levelInfos[i].conditions)
                    {
                        if (c is Condition_PerkLevel pl)
                        {
                            // Unknown perks and required levels of zero or less add no edge. A
                            // required level past the target's level count is clamped: needing
                            // perk 4 at level 9 when it has 3 levels points to node 4 level 3.
                            if (maximums.ContainsKey(pl.perkID) && pl.requiredLevel > 0)
                                deps.Add((pl.perkID, System.Math.Min(pl.requiredLevel, maximums[pl.perkID])));
                        }
                        else
                        {
                            // Any other condition depends on the perks that feed it, each at its
                            // top level, so a cycle through a stat is caught like any other.
                            foreach (int source in PerkGraph.Sources(c, _stats))
                                if (maximums.TryGetValue(source, out int sourceMax) && sourceMax > 0)
                                    deps.Add((source, sourceMax));
                        }
                    }
                    // Nodes are keyed by perk id and level.
                    edges[(p.id, level)] = deps;
                }
            Dictionary<(int, int), int> state = new Dictionary<(int, int), int>(); // 0 unseen, 1 on stack, 2 done
            // Every node is tried as a start with a fresh path; nodes already finished return at
            // once.
            foreach (var node in edges.Keys) Visit(node, edges, state, new List<(int, int)>(), _errors);
        }

        /// <summary>
        /// Depth-first walk: reaching a node that is still on the stack means a cycle. The message
        /// is the path from that node's first appearance back to it, e.g. 1@1 -&gt; 2@1 -&gt; 1@1.
        /// The walk is recursive, so its depth follows the longest dependency chain.
        /// </summary>
        static void Visit((int, int) _node, Dictionary<(int, int), List<(int, int)>> _edges,
                          Dictionary<(int, int), int> _state, List<(int, int)> _path, List<string> _errors)
        {
            _state.TryGetValue(_node, out int s);
            if (s == 2) return;
            if (s == 1) { int i = _path.IndexOf(_node); _errors.Add("perk cycle: " + string.Join(" -> ", _path.GetRange(i, _path.Count - i).ConvertAll(x => $"{x.Item1}@{x.Item2}")) + $" -> {_node.Item1}@{_node.Item2}"); return; }
            _state[_node] = 1;
            _path.Add(_node);
            if (_edges.TryGetValue(_node, out List<(int, int)> deps)) foreach (var d in deps) Visit(d, _edges, _state, _path, _errors);
            // The node is removed from the path before being marked done, so the path always
            // matches the nodes marked 1.
            _path.RemoveAt(_path.Count - 1);
            _state[_node] = 2;
        }
    }
}
