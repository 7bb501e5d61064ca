using System;

namespace chronicle
{
    // A slot's match counters, set against what another record already carries.
    public static class MatchStatsCarry
    {
        // The record less what is already carried; no counter goes below zero.
        public static PlayerMatchStats Less(PlayerMatchStats _row, PlayerMatchStats _carried)
        {
            // Team is taken from the row unchanged; it is never subtracted.
            return new PlayerMatchStats {
                team = _row.team,
                kills = Down(_row.kills, _carried.kills),
                deaths = Down(_row.deaths, _carried.deaths),
                assists = Down(_row.assists, _carried.assists),
                goals = Down(_row.goals, _carried.goals),
                ownGoals = Down(_row.ownGoals, _carried.ownGoals),
                damage = Math.Max(0, _row.damage - _carried.damage),
            };
        }

        // The held record, on the fresh record's team.
        public static PlayerMatchStats Restore(PlayerMatchStats _held, PlayerMatchStats _fresh)
        {
            // PlayerMatchStats is a struct, so the held record is copied and _held is left
            // unchanged.
            PlayerMatchStats o = _held;
            o.team = _fresh.team;
            return o;
        }

        private static short Down(short _value, short _carried)
        {
            // The subtraction runs in int and is clamped before the cast back to short, so 3 - 5
            // gives 0 and never wraps.
            return (short)Math.Max(0, _value - _carried);
        }
    }
}
