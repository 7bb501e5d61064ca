namespace chronicle
{
/// <summary>
/// The match's identifying properties, captured once at room start. The tier
/// applies to the swift ruleset only and stays null for the others.
/// </summary>
public sealed class MatchRecordIdentity
{
    public string MatchId;
    public string Ruleset;
    public string Tier;
    public int GameType;
    public string Map;

    public static MatchRecordIdentity From(
        string _matchId, MatchRulesetType? _ruleset, SwiftStartingTier? _tier, int _gameType, string _map)
    {
        // Without a match id, ruleset, map or game type there is nothing to record.
        if (string.IsNullOrEmpty(_matchId) || _ruleset == null || string.IsNullOrEmpty(_map) || _gameType <= 0) {
            return null;
        }
        return new MatchRecordIdentity {
            MatchId = _matchId,
            Ruleset = _ruleset.Value.ToString(),
            Tier = _ruleset.Value == MatchRulesetType.Swift ? (_tier ?? SwiftStartingTier.Beginner).ToString() : null,
            GameType = _gameType,
            Map = _map
        };
    }
}
}
