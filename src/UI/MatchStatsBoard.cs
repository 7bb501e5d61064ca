using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace chronicle.UI
{
    /// <summary>
    /// Facts about the shared scoreboard: the columns drawn for a match kind, the figure each
    /// one shows, the order rows are drawn in, group totals and MVP choice. Pure and static:
    /// safe to call from any panel at any time.
    /// </summary>
    public static class MatchStatsBoard
    {
        /// <summary>Free-for-all score per kill and per assist.</summary>
        public const int SCORE_PER_KILL = 100;
        public const int SCORE_PER_ASSIST = 50;

        /// <summary>The figures a board can show.</summary>
        public enum Column
        {
            Goals,
            Kills,
            Assists,
            Deaths,
            Damage,
            /// <summary>Football's row points.</summary>
            Points,
            /// <summary>The free-for-all figure, computed rather than read from the record.</summary>
            Score
        }

        /// <summary>The columns a kind's board draws, in order.</summary>
        private static readonly Column[] FOOTBALL =
        {
            Column.Goals, Column.Kills, Column.Assists, Column.Deaths, Column.Damage, Column.Points
        };
        private static readonly Column[] FREE_FOR_ALL =
        {
            Column.Kills, Column.Assists, Column.Deaths, Column.Damage, Column.Score
        };
        public static IReadOnlyList<Column> Columns(MatchStatsKind _kind) => _kind == MatchStatsKind.Football
            ? FOOTBALL
            : FREE_FOR_ALL;

        /// <summary>The header glyph a column carries.</summary>
        public static StatGlyph.Kind GlyphOf(Column _column) => _column switch
        {
            Column.Goals => StatGlyph.Kind.Goal,
            Column.Kills => StatGlyph.Kind.Kill,
            Column.Assists => StatGlyph.Kind.Assist,
            Column.Deaths => StatGlyph.Kind.Death,
            Column.Damage => StatGlyph.Kind.Damage,
            _ => StatGlyph.Kind.Score
        };

        /// <summary>A row's free-for-all score, through MatchStatsTable.FreeForAllScore.</summary>
        public static int Score(PlayerMatchStats _s)
        {
            // Free-for-all Score is always computed, never read from a stored field.
            return MatchStatsTable.FreeForAllScore(_s);
        }

        /// <summary>One figure, as a number — the source Text() formats.</summary>
        public static int Value(Column _column, MatchStatsRow _row)
        {
            PlayerMatchStats s = _row.stats;
            return _column switch
            {
                Column.Goals => s.goals,
                Column.Kills => s.kills,
                Column.Assists => s.assists,
                Column.Deaths => s.deaths,
                Column.Damage => s.damage,
                Column.Points => _row.points,
                _ => Score(s)
            };
        }

        /// <summary>The string a column draws for a row, with thousands separators.</summary>
        public static string Text(Column _column, MatchStatsRow _row)
        {
            // Invariant culture gives "1,234" whatever the player's locale.
            return Value(_column, _row).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Rows of a free-for-all in scoreboard order, per MatchStatsTable.CompareFreeForAll.</summary>
        public static List<MatchStatsRow> ByScore(IEnumerable<MatchStatsRow> _rows)
        {
            // Always returns a new list, so sorting never reorders the caller's collection; null
            // gives an empty list.
            List<MatchStatsRow> rows = _rows != null ? new List<MatchStatsRow>(_rows) : new List<MatchStatsRow>();
            rows.Sort(MatchStatsTable.CompareFreeForAll);
            return rows;
        }

        /// <summary>
        /// A group's rows in board order: free-for-all resorts through ByScore, while football
        /// keeps the group's own row order.
        /// </summary>
        public static List<MatchStatsRow> Ordered(MatchStatsKind _kind, MatchStatsGroup _group)
        {
            if (_group == null) return new List<MatchStatsRow>();
            // Football returns a copy in the group's order, not the MVP ranking.
            return _kind == MatchStatsKind.Football ? new List<MatchStatsRow>(_group.rows) : ByScore(_group.rows);
        }

        /// <summary>
        /// The MVP: the first row after sorting all groups' rows by the kind's comparator.
        /// -1 when there are no rows or the best row did nothing.
        /// </summary>
        public static int MvpId(MatchStatsKind _kind, IEnumerable<MatchStatsGroup> _groups)
        {
            List<MatchStatsRow> rows = new List<MatchStatsRow>();
            if (_groups != null)
                foreach (MatchStatsGroup group in _groups)
                {
                    // Null groups are skipped; rows from every group compete for one MVP.
                    if (group == null) continue;
                    rows.AddRange(group.rows);
                }

            if (rows.Count == 0) return -1;

            rows.Sort(_kind == MatchStatsKind.Football ? CompareFootballMvp : MatchStatsTable.CompareFreeForAll);

            // The top row must have acted; deaths alone don't count, so an all-idle match yields
            // -1.
            return DidSomething(rows[0].stats) ? rows[0].id : -1;
        }

        /// <summary>A group's totals — kills, assists and deaths summed, in that order.</summary>
        public static (int kills, int assists, int deaths) Totals(MatchStatsGroup _group)
        {
            int kills = 0;
            int assists = 0;
            int deaths = 0;
            if (_group != null)
                foreach (MatchStatsRow row in _group.rows)
                {
                    kills += row.stats.kills;
                    assists += row.stats.assists;
                    deaths += row.stats.deaths;
                }
            return (kills, assists, deaths);
        }

        /// <summary>Did anyone act? Zero-heavy records must NEVER be awarded an MVP.</summary>
        private static bool DidSomething(PlayerMatchStats _s)
        {
            return _s.goals > 0 || _s.kills > 0 || _s.assists > 0 || _s.damage > 0;
        }

        /// <summary>
        /// The football MVP comparator: points, then net (kills - deaths), then damage,
        /// then id ascending.
        /// </summary>
        private static int CompareFootballMvp(MatchStatsRow _a, MatchStatsRow _b)
        {
            // Higher points first, via the reversed comparison.
            if (_a.points != _b.points) return _b.points.CompareTo(_a.points);
            // Net kills: 5 kills and 2 deaths gives 3.
            int netA = _a.stats.kills - _a.stats.deaths;
            int netB = _b.stats.kills - _b.stats.deaths;
            if (netA != netB) return netB.CompareTo(netA);
            if (_a.stats.damage != _b.stats.damage) return _b.stats.damage.CompareTo(_a.stats.damage);
            // Lower id wins a full tie, so the pick is deterministic.
            return _a.id.CompareTo(_b.id);
        }
    }
}
