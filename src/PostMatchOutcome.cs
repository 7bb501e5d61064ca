using System.Collections.Generic;

namespace chronicle
{
/// <summary>
/// What the end-match panel's next action leads to, and which players leave
/// or continue.
/// </summary>
public enum PostMatchOutcomeKind
{
    Revote,
    Return
}

public sealed class PostMatchOutcome
{
    /// <summary>
    /// Revote or Return; leavers and continuers are player ids and start empty.
    /// </summary>
    public PostMatchOutcomeKind kind;
    public List<int> leavers = new List<int>();
    public List<int> continuers = new List<int>();
}
}
