using System.Collections.Generic;

namespace chronicle
{

public sealed class PostMatchOutcome
{
    /// <summary>
    /// Pending, EndSession or Continue; leavers and continuers are player ids and start empty.
    /// </summary>
    public PostMatchOutcomeKind kind;
    public List<int> leavers = new List<int>();
    public List<int> continuers = new List<int>();
}
}
