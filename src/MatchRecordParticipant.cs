using System.Collections.Generic;

namespace chronicle
{
/// <summary>
/// One participant's row in the match record: identity, combat totals,
/// result and the stints spent in the match.
/// </summary>
public sealed class MatchRecordParticipant
{
    /// <summary>
    /// Account id, or null for a participant never identified; seat is the lowest player id seen.
    /// </summary>
    public string userId;
    public int seat;
    public string name;
    public int team;
    public int kills;
    public int deaths;
    public int assists;
    public int goals;
    public int ownGoals;
    public string result;
    /// <summary>
    /// Stints in start order; a null end marks a stint still open at the snapshot.
    /// </summary>
    public List<MatchRecordInterval> intervals = new List<MatchRecordInterval>();
}
}
