using System;
using System.Collections.Generic;
using Fusion;

namespace chronicle
{
    /// <summary>
    /// The one door an activity result comes through: the lifetime counter and
    /// the XP grant are committed together on the same perk dictionary.
    /// </summary>
    public static class ActivityReport
    {
        public static void Report(Dictionary<int, PerkState> _perks, Activity _activity, float _amount,
            Action<int, float> _grantXP)
        {
            // If the perks have no counters, the counter is skipped but XP is still granted.
            LifetimeCounters.Of(_perks)?.Add(_activity, _amount);
            ActivityTable.GrantXp(_activity, _amount, _perks, _grantXP);
        }
    }
}
