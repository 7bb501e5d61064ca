using System.Collections.Generic;

namespace chronicle
{
/// <summary>
/// The room's attendance book, kept pure so the host and its replays book
/// identical rosters: join stints per player id, the account identity each id
/// resolved to, and the combat totals banked when a stint closes.
/// </summary>
public sealed class MatchRecordBook
{
    private sealed class Stint
    {
        public int playerId;
        public int from;
        // Null while the stint is still open.
        public int? to;
    }

    private sealed class Entry
    {
        public string userId;      // account id; null until identified
        public int seat;           // lowest player id seen
        public string name;        // "Player {id}" until a name is known
        public int team;
        public int kills;          // banked on leave, then topped up with the live stats at snapshot
        public int deaths;
        public int assists;
        public int goals;
        public int ownGoals;
        public readonly List<Stint> stints = new List<Stint>();
    }

    private readonly List<Entry> entries = new List<Entry>();      // first-seen order
    private readonly Dictionary<int, Entry> byPlayer = new Dictionary<int, Entry>();
    private readonly Dictionary<int, Stint> live = new Dictionary<int, Stint>();
    private readonly Dictionary<int, (string userId, string name)> pendingIdentity
        = new Dictionary<int, (string, string)>();

    public bool Closed { get; private set; }

    public void Join(int _playerId, string _name, int _second)
    {
        // A second join while a stint is open is ignored, so an id has at most one open stint.
        if (Closed || live.ContainsKey(_playerId)) {
            return;
        }
        // Every join makes a new entry; a rejoin under the same account is folded back in only
        // when Identify merges it.
        var entry = new Entry {
            seat = _playerId,
            name = string.IsNullOrEmpty(_name) ? $"Player {_playerId}" : _name
        };
        var stint = new Stint { playerId = _playerId, from = _second };
        entry.stints.Add(stint);
        entries.Add(entry);
        byPlayer[_playerId] = entry;
        live[_playerId] = stint;
        // An identity that arrived before this join is applied now, so the order of join and
        // identify does not matter.
        if (pendingIdentity.Remove(_playerId, out var held)) {
            Identify(_playerId, held.userId, held.name);
        }
    }

    // Idempotent: an identity for an id that has not joined is held until a
    // join claims it.
    public void Identify(int _playerId, string _userId, string _name)
    {
        if (Closed || string.IsNullOrEmpty(_userId)) {
            return;
        }
        // Only an open stint takes an identity; otherwise it waits for the next join of that id.
        if (!live.ContainsKey(_playerId) || !byPlayer.TryGetValue(_playerId, out var entry)) {
            pendingIdentity[_playerId] = (_userId, _name);
            return;
        }
        if (entry.userId != null && entry.userId != _userId) {
            // The entry already belongs to another account.
            return;
        }
        Entry within = null;
        foreach (var e in entries) {
            // The same account already holds an earlier entry, so this entry is merged into it and
            // disappears.
            if (!ReferenceEquals(e, entry) && e.userId == _userId) {
                within = e;
                break;
            }
        }
        if (within == null) {
            entry.userId = _userId;
            if (!string.IsNullOrEmpty(_name)) {
                entry.name = _name;
            }
        } else {
            Merge(entry, within);
            if (!string.IsNullOrEmpty(_name)) {
                within.name = _name;
            }
        }
    }

    // Closes the player's open stint and banks its final combat totals.
    public void Leave(int _playerId, int _second, PlayerMatchStats _row)
    {
        if (Closed || !live.TryGetValue(_playerId, out var stint)) {
            return;
        }
        // A leave stamped before the join is clamped so a stint never has negative length.
        stint.to = _second < stint.from ? stint.from : _second;
        live.Remove(_playerId);
        var entry = byPlayer[_playerId];
        Bank(entry, _row);
        // The team comes from the final row, so a team change mid-stint records the last team.
        entry.team = _row.team;
    }

    // Pure at the match's end: _live resolves stints still open to their player's
    // final stats, and _outcome decides the results.
    public List<MatchRecordParticipant> Snapshot(
        IReadOnlyDictionary<int, PlayerMatchStats> _live,
        MatchStatsKind _kind,
        MatchOutcome _outcome)
    {
        var list = new List<MatchRecordParticipant>();
        foreach (var entry in entries) {
            var p = new MatchRecordParticipant {
                userId = entry.userId,
                seat = entry.seat,
                name = entry.name,
                team = entry.team,
                kills = entry.kills,
                deaths = entry.deaths,
                assists = entry.assists,
                goals = entry.goals,
                ownGoals = entry.ownGoals
            };
            bool endured = false;
            // Merged stints can be out of order, so they are sorted by start for the report.
            var ordered = new List<Stint>(entry.stints);
            ordered.Sort((a, b) => a.from.CompareTo(b.from));
            foreach (var stint in ordered) {
                p.intervals.Add(new MatchRecordInterval { from = stint.from, to = stint.to });
                if (stint.to == null) {
                    if (stint.playerId == _outcome.winnerId) {
                        endured = true;
                    }
                    // Open stints add live stats on top of the banked ones, so banked totals are
                    // never counted twice.
                    if (_live != null && _live.TryGetValue(stint.playerId, out var row)) {
                        p.kills += row.kills;
                        p.deaths += row.deaths;
                        p.assists += row.assists;
                        p.goals += row.goals;
                        p.ownGoals += row.ownGoals;
                        p.team = row.team;
                    }
                }
            }
            // A winner whose stint already closed still earns the win on its entry.
            if (!endured && !live.ContainsKey(_outcome.winnerId)
                && byPlayer.TryGetValue(_outcome.winnerId, out var winner)
                && ReferenceEquals(winner, entry)) {
                endured = true;
            }
            if (_outcome.draw) {
                p.result = "draw";
            } else if (_kind == MatchStatsKind.Football) {
                // Football results follow the team, not the winner id, which is -1 there.
                p.result = p.team == _outcome.winnerTeam ? "victory" : "defeat";
            } else {
                p.result = endured ? "victory" : "defeat";
            }
            list.Add(p);
        }
        return list;
    }

    // Once closed, the book ignores further joins, leaves and identities.
    public void Close() => Closed = true;

    private static void Bank(Entry entry, PlayerMatchStats row)
    {
        entry.kills += row.kills;
        entry.deaths += row.deaths;
        entry.assists += row.assists;
        entry.goals += row.goals;
        entry.ownGoals += row.ownGoals;
    }

    private void Merge(Entry _from, Entry _into)
    {
        _into.stints.AddRange(_from.stints);
        _into.kills += _from.kills;
        _into.deaths += _from.deaths;
        _into.assists += _from.assists;
        _into.goals += _from.goals;
        _into.ownGoals += _from.ownGoals;
        // The merged entry keeps the lowest seat and the latest nonzero team.
        if (_from.seat < _into.seat) {
            _into.seat = _from.seat;
        }
        if (_from.team != 0) {
            _into.team = _from.team;
        }
        // Every id that pointed at the dropped entry is redirected so later leaves and snapshots
        // find the survivor.
        var ids = new List<int>();
        foreach (var pair in byPlayer) {
            if (ReferenceEquals(pair.Value, _from)) {
                ids.Add(pair.Key);
            }
        }
        foreach (var id in ids) {
            byPlayer[id] = _into;
        }
        entries.Remove(_from);
    }
}
}
