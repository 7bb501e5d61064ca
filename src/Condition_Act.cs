/*
 * Unlock condition that passes once the context's act reaches the stored act. It describes itself
 * as story progression or as a numbered act unlock.
 */
using System.Collections.Generic;
using EvraRex;

namespace chronicle
{
    public class Condition_Act : UnlockCondition
    {
        public Act act { get; private set; }

        public Condition_Act(Act _act) : base(ConditionKind.Act)
        {
            act = _act;
        }

        public override bool IsMet(in ConditionContext _ctx)
        {
            // Uses >= so later acts keep the condition met.
            return _ctx.act >= act;
        }

        public override string Describe()
        {
            if (GameRules.storyActs)
                return LabelManager.Translate("general.condition.story", "Story progression");
            string actNumber = ((int)act).ToString();
            return LabelManager.Translate("general.condition.act", new Dictionary<string, string> { { "act", actNumber } }, $"Act {actNumber} unlock");
        }
    }
}
