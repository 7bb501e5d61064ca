using System;
using System.Collections.Generic;

namespace chronicle.UI
{
    public static class FillTeams
    {
        // Needed seats and capacity are shared out evenly over the teams, the
        // first teams taking the remainder. Once the total joined meets the
        // minimum, no row shows needed seats.
        public static FillSlotGroup[] Split(int _needed, int _capacity, IReadOnlyList< int > _joinedPerTeam)
        {
            int teams = _joinedPerTeam?.Count ?? 0;
            FillSlotGroup[] rows = new FillSlotGroup[ teams ];
            if (teams == 0)
            {
                return rows;
            }
            int joined = 0;
            for (int i = 0; i < teams; i++)
            {
                // Negative per-team counts add nothing to the total.
                joined += Math.Max(0, _joinedPerTeam[ i ]);
            }
            // Judged on the total across teams, so one short team still shows no rings once the
            // sum meets the minimum.
            bool met = joined >= Math.Max(0, _needed);
            for (int i = 0; i < teams; i++)
            {
                int needed = met ? 0 : Share(_needed, teams, i);
                // Teams are numbered from 1, keeping them apart from FFA (-1) in the row keys.
                rows[ i ] = new FillSlotGroup(_joinedPerTeam[ i ], needed, Share(_capacity, teams, i), i + 1);
            }
            return rows;
        }

        private static int Share(int _total, int _teams, int _index)
        {
            if (_total <= 0 || _teams <= 0)
            {
                return 0;
            }
            // E.g. 7 over 3 teams gives 3, 2, 2.
            return _total / _teams + (_index < _total % _teams ? 1 : 0);
        }
    }
}
