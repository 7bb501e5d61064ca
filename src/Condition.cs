using System.Collections.Generic;
using Newtonsoft.Json;

namespace chronicle;

/// <summary>
/// Read-only evaluation context passed to Conditions, built from the run's runtime state. Passed via `in`, so adding
/// fields requires no Condition signature change.
/// </summary>
public readonly struct ConditionContext
{
    public readonly Dictionary<int, PerkState> perks;
    /// <summary>
    /// This is a copy taken when the context is built, so a later change to GameRules.act is not
    /// seen by an existing context.
    /// </summary>
    public readonly Act act;                // mirrors GameRules.act, copied at build time
    public readonly PerkState subject;      // the perk carrying the unlock condition (Condition_XP reads its own XP); null elsewhere
    public readonly LifetimeCounters counters; // the squad's long-run activity tallies (Condition_Activity); null when not carried

    public ConditionContext(Dictionary<int, PerkState> _perks, Act _act, PerkState _subject = null, LifetimeCounters _counters = null)
    {
        perks = _perks;
        act = _act;
        subject = _subject;
        counters = _counters;
    }

    public static ConditionContext ForPerks(Dictionary<int, PerkState> _perks, PerkState _subject = null)
        => new ConditionContext(_perks, GameRules.act, _subject, LifetimeCounters.Of(_perks));
}

/// <summary>
/// A single clause in an AND-only Condition list. Conditions are pure functions of (ConditionContext) and must not
/// mutate state.
/// </summary>
public abstract class UnlockCondition
{
    /// <summary>
    /// Implementations must not mutate state, because lists are evaluated repeatedly and in order.
    /// </summary>
    public abstract bool IsMet(in ConditionContext _ctx);
    public abstract string Describe();

    public ConditionKind kind { get; private set; }

    protected UnlockCondition(ConditionKind _kind)
    {
        kind = _kind;
    }

    /// <summary>
    /// Whether this condition can still be met by play. Defaults to <see cref="IsMet"/>; conditions that only grow
    /// override it.
    /// </summary>
    public virtual bool IsReachable(in ConditionContext _ctx) => IsMet(in _ctx);

    /// <summary>
    /// Human-readable "current/required" string for a condition's progress, or empty for Conditions that don't
    /// run on a countable axis. Pairs with <see cref="Describe"/>: Describe names what's required; Progress
    /// shows where the player stands.
    /// </summary>
    public virtual string Progress(in ConditionContext _ctx) => "";

    /// <summary>
    /// Evaluation over the full condition list. Empty list is treated as met.
    /// </summary>
    public static bool AllMet(List<UnlockCondition> _conditions, in ConditionContext _ctx)
    {
        // Stops at the first unmet condition, so later clauses are never evaluated; an empty list
        // returns true.
        for (int i = 0; i < _conditions.Count; i++)
        {
            if (!_conditions[i].IsMet(_ctx)) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether every condition in the list is reachable (see <see cref="IsReachable"/>).
    /// </summary>
    public static bool AllReachable(List<UnlockCondition> _conditions, in ConditionContext _ctx)
    {
        // Like AllMet, this stops at the first failure. Growth-only conditions always pass, so the
        // list is unreachable only through a clause that is currently unmet and does not override
        // IsReachable.
        for (int i = 0; i < _conditions.Count; i++)
        {
            if (!_conditions[i].IsReachable(_ctx)) return false;
        }
        return true;
    }
}
