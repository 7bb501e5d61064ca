using Newtonsoft.Json;

namespace chronicle;

/// <summary>
/// Met once a perk's own accrued XP reaches a target. Reads the subject perk's <c>currentXP</c>, no external state.
/// </summary>
public class Condition_XP : UnlockCondition
{
    public float requiredXP { get; private set; }

    public Condition_XP(float _requiredXP) : base(ConditionKind.XP)
    {
        requiredXP = _requiredXP;
    }

    public override bool IsMet(in ConditionContext _ctx)
        => _ctx.subject != null && _ctx.subject.currentXP >= requiredXP;

    // XP only accrues, so a perk still short of its target is merely not there yet.
    public override bool IsReachable(in ConditionContext _ctx) => true;

    public override string Describe()
    {
        // Truncated toward zero for display: 99.9 XP shows as 99.
        string v = ((int) requiredXP).ToString();
        return LabelManager.Translate(
            "general.condition.xp",
            new() { [ "value" ] = v },
            $"{v} XP");
    }

    public override string Progress(in ConditionContext _ctx)
    {
        if (_ctx.subject == null) return "";
        return $"{(int) _ctx.subject.currentXP}/{(int) requiredXP}";
    }
}
