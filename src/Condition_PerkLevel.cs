/*
 * Gates an unlock on the level the run holds in another perk. IsMet and Progress look the perk up
 * by ID in the context's perk dictionary and compare its level with the requirement. Describe
 * names the perk from its definition.
 */
using Newtonsoft.Json;

namespace chronicle;

/// <summary>
/// Met once the player holds a given level in another perk. <c>perkID</c> is a plain int so any perk can be a gate.
/// </summary>
public class Condition_PerkLevel : UnlockCondition
{
    public int perkID { get; private set; }
    public int requiredLevel { get; private set; }

    public Condition_PerkLevel(int _perkID, int _requiredLevel) : base(ConditionKind.PerkLevel)
    {
        perkID = _perkID;
        requiredLevel = _requiredLevel;
    }

    /// <summary>
    /// IsReachable is not overridden, so it falls back to IsMet and a level still short counts as
    /// unreachable.
    /// </summary>
    public override bool IsMet(in ConditionContext _ctx)
    {
        // A null dictionary or an absent perk is never met, even when requiredLevel is 0 or below.
        if (_ctx.perks == null || !_ctx.perks.TryGetValue(perkID, out PerkState _ps)) return false;
        return _ps.level >= requiredLevel;
    }

    public override string Describe()
    {
        string name;

        if (PerkDefinition.gamePerkDefinitionsDict.TryGetValue(perkID, out PerkDefinition _pd)) name = LabelManager.Translate(_pd.name, _pd.name);
        else name = perkID.ToString();

        return LabelManager.Translate(
            "general.condition.perkLevel",
            new() { [ "perk" ] = name, [ "level" ] = requiredLevel.ToString() },
            $"{name} {requiredLevel}");
    }

    public override string Progress(in ConditionContext _ctx)
    {
        int have = 0;
        // An absent perk shows as 0, so a requirement of 3 reads 0/3.
        if (_ctx.perks != null && _ctx.perks.TryGetValue(perkID, out PerkState _ps)) have = _ps.level;
        return $"{have}/{requiredLevel}";
    }
}
