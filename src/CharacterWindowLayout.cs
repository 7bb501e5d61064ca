using System.Collections.Generic;

namespace chronicle
{
  /// Which column of the character sheet a stat group is laid out in.
  public static class CharacterWindowLayout
  {
    /// The groups laid out in the right column. Every other group sits in the left column.
    static readonly HashSet<string> Right = new HashSet<string>
    {
      "attributes",
      "affinity",
      "basisActions"
    };

    public static IReadOnlyCollection<string> RightColumn => Right;

    /// <summary>
    /// A null group id falls to the left column without reaching the set lookup, which would throw
    /// on null.
    /// </summary>
    public static StatColumn ColumnOf(string _subId) => _subId != null && Right.Contains(_subId) ? StatColumn.Right : StatColumn.Left;
  }
}
