namespace chronicle
{
/// <summary>
/// The match identifier for the N-th match of a room session: the session name
/// itself for the first match, "name-N" for later ones.
/// </summary>
public static class MatchRecordKey
{
    public static string For(string _sessionName, int _matchNo)
    {
        if (_sessionName == null) {
            return null;
        }
        // For example session "abc", match 3 gives "abc-3"; match numbers 1 and below give "abc".
        return _matchNo <= 1 ? _sessionName : $"{_sessionName}-{_matchNo}";
    }
}
}
