using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
/// <summary>
/// A match report: team scores, participants with their stints, and the
/// match identity, written out as JSON.
/// </summary>
public sealed class MatchRecordPayload
{
    public List<(int team, int score)> teams = new List<(int, int)>();
    public List<MatchRecordParticipant> participants = new List<MatchRecordParticipant>();
    public int seq;
    public bool final;
    public bool aborted;
    public MatchRecordIdentity identity;  // captured once at room start
    public int elapsed;

    public JObject ToJson()
    {
        var teamsJson = new JArray();
        foreach (var team in teams) {
            teamsJson.Add(new JObject { ["team"] = team.team, ["score"] = team.score });
        }
        var rows = new JArray();
        foreach (var p in participants) {
            if (p == null) {
                continue;
            }
            var intervals = new JArray();
            if (p.intervals != null) {
                foreach (var interval in p.intervals) {
                    intervals.Add(new JObject {
                        ["from"] = interval.from,
                        ["to"] = interval.to.HasValue ? new JValue(interval.to.Value) : JValue.CreateNull()
                    });
                }
            }
            rows.Add(new JObject {
                // null for a participant without an account.
                ["userId"] = p.userId != null ? new JValue(p.userId) : JValue.CreateNull(),
                ["seat"] = p.seat,
                ["name"] = p.name ?? string.Empty,
                ["team"] = p.team,
                ["kills"] = p.kills,
                ["deaths"] = p.deaths,
                ["assists"] = p.assists,
                ["goals"] = p.goals,
                ["ownGoals"] = p.ownGoals,
                // goals minus own goals, as the in-game score table counts it.
                ["points"] = p.goals - p.ownGoals,
                ["result"] = p.result ?? "draw",
                ["intervals"] = intervals
            });
        }
        // Without an identity, the ruleset, tier and map are null and gameType is 0.
        var json = new JObject {
            ["seq"] = seq,
            ["final"] = final,
            // The match identity rides on every payload.
            ["ruleset"] = identity?.Ruleset != null ? new JValue(identity.Ruleset) : JValue.CreateNull(),
            ["tier"] = identity?.Tier != null ? new JValue(identity.Tier) : JValue.CreateNull(),
            ["gameType"] = identity?.GameType ?? 0,
            ["map"] = identity?.Map != null ? new JValue(identity.Map) : JValue.CreateNull(),
            ["elapsed"] = elapsed,
            ["teams"] = teamsJson,
            ["participants"] = rows
        };
        // A final report of an aborted match says so.
        if (final && aborted) {
            // Only a final report carries an outcome field; interim ones never do.
            json["outcome"] = "aborted";
        }
        return json;
    }
}
}
