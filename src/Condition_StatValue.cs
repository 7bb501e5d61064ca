/*
 * Gates an unlock on a derived stat's value. IsMet and Progress each look the stat up by ID in
 * StatDefinition's table and recompute its value from the context's perks on every call. They then
 * compare it with, or print it against, the target. Describe names the stat through its label.
 */
using Newtonsoft.Json;

namespace chronicle;

/// <summary>
/// Met once a derived stat's computed value reaches a target. The value is calculated from the run's perks.
/// </summary>
public class Condition_StatValue : UnlockCondition
{
    public int statID { get; private set; }
    public float requiredValue { get; private set; }

    public Condition_StatValue(int _statID, float _requiredValue) : base(ConditionKind.StatValue)
    {
        statID = _statID;
        requiredValue = _requiredValue;
    }

    /// <summary>
    /// IsReachable is not overridden, so it falls back to IsMet and a stat below its target counts
    /// as unreachable for AllReachable.
    /// </summary>
    public override bool IsMet(in ConditionContext _ctx)
    {
        // A null perk dictionary or an unknown stat ID leaves the condition unmet, and Progress
        // returns an empty string in the same cases.
        if (_ctx.perks == null) return false;
        if (!StatDefinition.gameStatDefintions.TryGetValue(statID, out StatDefinition _sd)) return false;
        return _sd.CalculateValue(_ctx.perks) >= requiredValue;
    }

    public override string Describe()
    {
        string name;

        if (StatDefinition.gameStatDefintions.TryGetValue(statID, out StatDefinition _sd)) name = LabelManager.Translate(_sd.name, _sd.name);
        else name = statID.ToString();

        string value = EvraRex.Format.FloatToString(requiredValue, 0);
        return LabelManager.Translate(
            "general.condition.statValue",
            new() { [ "stat" ] = name, [ "value" ] = value },
            $"{name} {value}");
    }

    public override string Progress(in ConditionContext _ctx)
    {
        if (_ctx.perks == null) return "";
        if (!StatDefinition.gameStatDefintions.TryGetValue(statID, out StatDefinition _sd)) return "";
        return EvraRex.Format.FloatToString(_sd.CalculateValue(_ctx.perks), 0) + "/" + EvraRex.Format.FloatToString(requiredValue, 0);
    }
}
