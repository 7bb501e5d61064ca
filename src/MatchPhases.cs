namespace chronicle
{
/// <summary>
/// Phase predicates; a phase may be none of the three, and Filling and Paused both freeze the
/// clock.
/// </summary>
public static class MatchPhases
{
    // Waiting for players to fill the room, or paused.
    public static bool IsFrozen(MatchPhase _phase)
    {
        return _phase == MatchPhase.Filling || _phase == MatchPhase.Paused;
    }

    public static bool IsOver(MatchPhase _phase)
    {
        return _phase == MatchPhase.Ended || _phase == MatchPhase.Aborted;
    }

    public static bool IsLive(MatchPhase _phase)
    {
        return _phase == MatchPhase.Playing;
    }
}
}
