namespace chronicle;

// Which rulesets end with a vote; Swift and Fun are short rounds.
public static class PostMatchGate
{
    /// <summary>
    /// Solo play never gets a vote. A null ruleset also gets none.
    /// </summary>
    public static bool Applies(MatchRulesetType? _ruleset, bool _single)
        => !_single && (_ruleset == MatchRulesetType.Swift || _ruleset == MatchRulesetType.Fun);
}

// What to show a player, from their seat and the phase.
public static class PostMatchScreens
{
    public static PostMatchScreen Decide(PostMatchPhase _phase, sbyte _seat, bool _localWantsVote)
    {
        switch (_phase)
        {
            case PostMatchPhase.Voting:
                // A player on the score screen sees it only until they ask to vote locally. Every
                // other seat sees the vote.
                return _seat == PostMatchBook.ON_SCORE && !_localWantsVote ? PostMatchScreen.Score : PostMatchScreen.Vote;
            case PostMatchPhase.Reveal:
            case PostMatchPhase.Loading:
                // Players who went home see nothing during reveal and loading.
                return _seat == PostMatchBook.ON_SCORE ? PostMatchScreen.None : PostMatchScreen.Reveal;
            case PostMatchPhase.EndSession:
                return PostMatchScreen.Score;
            default:
                return PostMatchScreen.None;
        }
    }
}
