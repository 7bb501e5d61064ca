namespace chronicle
{
/// <summary>
/// Carries the finished match's result and the local player id to the
/// end-of-match pane, which takes it once it exists. Static so it outlives the
/// match session that stores it.
/// </summary>
public static class MatchResultHandoff
{
    private static MatchResult pending;
    private static int pendingLocalId = -1;

    public static bool HasPending => pending != null;

    public static void Store(MatchResult _result, int _localId)
    {
        pending = _result;
        // With no result the id resets too, so a stale id never outlives its result.
        pendingLocalId = _result != null ? _localId : -1;
    }

    public static bool TryTake(out MatchResult _result, out int _localId)
    {
        // Taking empties the slot, so one result is shown at most once.
        _result = pending;
        _localId = pendingLocalId;
        pending = null;
        pendingLocalId = -1;
        return _result != null;
    }

    // For return paths that arrive without a pane to take it.
    public static void Clear()
    {
        pending = null;
        pendingLocalId = -1;
    }
}
}
