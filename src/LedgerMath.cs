using UnityEngine;

namespace chronicle{

    public static class LedgerMath {

        /* The sigma for a ledger line: a growing ledger is multiplied by
         * '(1 + sigma)', never below zero. */
        public static float Apply(LedgerKind _kind, float _raw, float _sigma){
            // Growing kinds multiply by 1 + sigma, clamped at zero; e.g. sigma -1.5 gives 0, sigma
            // 0.5 turns 10 into 15.
            if(!LedgerTags.IsReduction(_kind))
                return _raw * Mathf.Max(0f, 1f + _sigma);

            /* A reduction trades by its sign: a negative sigma raises the line,
             * a positive one divides it by '1 + sigma', which is monotone, down
             * to the kind's floor. */
            if(_sigma < 0f)
                return _raw * (1f - _sigma);
            // E.g. sigma 1 halves the line; the floor stops large sigmas driving a cost or
            // cooldown toward zero.
            return _raw * Mathf.Max(1f / (1f + _sigma), BalanceRules.Floor(_kind));
        }
    }
}
