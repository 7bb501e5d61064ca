/*
 * Builds the score tables and decides the match outcome from per-player stats. Build returns red
 * and blue groups for Football and a single group with team 0 for any other kind, filling rows and
 * sorting them. Outcome reads only those groups, so it relies on Build having run first: it
 * compares the football groups' goals, or reads the top two rows of the free-for-all group.
 * Nothing here touches the engine, so the same inputs give the same tables.
 */
using System.Collections.Generic;

namespace chronicle
{
public sealed class MatchStatsRow
{
    public int id;
    public PlayerMatchStats stats;
    public int points;
    public bool local;
}

public sealed class MatchStatsGroup
{
    public int team; // 0 free-for-all; 1 red, 2 blue for football
    public int kills;
    public int deaths;
    public int assists;
    public int goals;
    public int points;
    public readonly List<MatchStatsRow> rows = new List<MatchStatsRow>();
}

/// <summary>
/// The match mode the stats table is built for.
/// </summary>
public enum MatchStatsKind
{
    Arena = 0,
    Football = 1
}

public readonly struct MatchOutcome
{
    public readonly bool draw;
    public readonly int winnerId;   // free-for-all winner's player id; -1 otherwise
    public readonly int winnerTeam; // football winning team: 0 draw, 1 red, 2 blue

    public MatchOutcome(bool _draw, int _winnerId, int _winnerTeam)
    {
        draw = _draw;
        winnerId = _winnerId;
        winnerTeam = _winnerTeam;
    }
}

/// <summary>
/// Pure table logic shared by the score views — no engine access, so the same
/// inputs always yield the same groups.
/// </summary>
public static class MatchStatsTable
{
    public const int GOAL_POINTS = 1;
    public const int OWN_GOAL_POINTS = -1;

    // Football teams. 0 is the match table's free-for-all.
    public const int TEAM_RED = 1;
    public const int TEAM_BLUE = 2;

    // Free-for-all score: a kill is worth two assists.
    public const int FFA_SCORE_PER_KILL = 100;
    public const int FFA_SCORE_PER_ASSIST = 50;

    /// <summary>
    /// OWN_GOAL_POINTS is -1, so points are goals minus own goals: 3 goals and 1 own goal give 2.
    /// </summary>
    public static int Points(PlayerMatchStats _stats) => _stats.goals + _stats.ownGoals * OWN_GOAL_POINTS;

    public static List<MatchStatsGroup> Build(
        MatchStatsKind _kind,
        IEnumerable<(int id, PlayerMatchStats stats)> _players,
        int _localId,
        int _redScore,
        int _blueScore)
    {
        var groups = new List<MatchStatsGroup>();
        if (_kind == MatchStatsKind.Football) {
            // Each team's goals come from the score passed in, not from its rows. Points, by
            // contrast, are summed from the rows below.
            var red = new MatchStatsGroup { team = TEAM_RED, goals = _redScore };
            var blue = new MatchStatsGroup { team = TEAM_BLUE, goals = _blueScore };
            groups.Add(red);
            groups.Add(blue);
            if (_players != null) {
                foreach ((int id, PlayerMatchStats s) in _players) {
                    // A player whose team is neither red nor blue gets no row in the football
                    // table.
                    var g = s.team == TEAM_RED ? red : s.team == TEAM_BLUE ? blue : null;
                    g?.rows.Add(Row(id, s, _localId));
                }
            }
            foreach (var g in groups) {
                // Rows are ordered by points, highest first, with ties going to the lower id. With
                // points 2, 2 and 5 for ids 7, 3 and 9, the order is 9, 3, 7.
                g.rows.Sort((a, b) => a.points != b.points ? b.points.CompareTo(a.points) : a.id.CompareTo(b.id));
                foreach (var row in g.rows) {
                    g.points += row.points;
                }
            }
            return groups;
        }
        var all = new MatchStatsGroup { team = 0 };
        groups.Add(all);
        if (_players != null) {
            foreach ((int id, PlayerMatchStats s) in _players) {
                all.rows.Add(Row(id, s, _localId));
            }
        }
        // Outcome reads rows[0] and rows[1], so this sort must come before it.
        all.rows.Sort(CompareFreeForAll);
        foreach (var row in all.rows) {
            all.kills += row.stats.kills;
            all.deaths += row.stats.deaths;
            all.assists += row.stats.assists;
        }
        return groups;
    }

    public static MatchOutcome Outcome(MatchStatsKind _kind, List<MatchStatsGroup> _groups)
    {
        // With no groups there is no winner, so the result is a draw.
        if (_groups == null || _groups.Count == 0) {
            return new MatchOutcome(true, -1, 0);
        }
        if (_kind == MatchStatsKind.Football) {
            int red = 0;
            int blue = 0;
            foreach (var g in _groups) {
                if (g.team == TEAM_RED) {
                    red = g.goals;
                } else if (g.team == TEAM_BLUE) {
                    blue = g.goals;
                }
            }
            // For example, red 3 and blue 1 give winnerTeam 1, and winnerId stays -1.
            return red == blue
                ? new MatchOutcome(true, -1, 0)
                : new MatchOutcome(false, -1, red > blue ? TEAM_RED : TEAM_BLUE);
        }
        var rows = _groups[0].rows;
        if (rows.Count == 0) {
            return new MatchOutcome(true, -1, 0);
        }
        // A tie at the top is a draw.
        if (rows.Count > 1 && SameFreeForAllRank(rows[0], rows[1])) {
            return new MatchOutcome(true, -1, 0);
        }
        return new MatchOutcome(false, rows[0].id, 0);
    }

    private static MatchStatsRow Row(int _id, PlayerMatchStats _s, int _localId) => new MatchStatsRow
        { id = _id, stats = _s, points = Points(_s), local = _id == _localId };

    /// <summary>
    /// For example, 3 kills and 2 assists give 300 + 100 = 400.
    /// </summary>
    public static int FreeForAllScore(PlayerMatchStats _s) => _s.kills * FFA_SCORE_PER_KILL + _s.assists * FFA_SCORE_PER_ASSIST;

    public static int CompareFreeForAll(MatchStatsRow _a, MatchStatsRow _b)
    {
        int rank = CompareFreeForAllRank(_a.stats, _b.stats);
        return rank != 0 ? rank : _a.id.CompareTo(_b.id);
    }

    public static bool SameFreeForAllRank(MatchStatsRow _a, MatchStatsRow _b) =>
        CompareFreeForAllRank(_a.stats, _b.stats) == 0;

    /// <summary>
    /// Returns a negative value when _a ranks first. It compares, in turn: higher score, then
    /// higher kills minus deaths, then more kills, then fewer deaths.
    /// </summary>
    private static int CompareFreeForAllRank(PlayerMatchStats _a, PlayerMatchStats _b)
    {
        int scoreCompare = FreeForAllScore(_a).CompareTo(FreeForAllScore(_b));
        if (scoreCompare != 0) {
            return -scoreCompare;
        }
        int aKD = _a.kills - _a.deaths;
        int bKD = _b.kills - _b.deaths;
        if (aKD != bKD) {
            return bKD.CompareTo(aKD);
        }
        if (_a.kills != _b.kills) {
            return _b.kills.CompareTo(_a.kills);
        }
        return _a.deaths.CompareTo(_b.deaths);
    }
}
}
