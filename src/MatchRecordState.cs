using System.Collections.Generic;
using Newtonsoft.Json;

namespace chronicle {
  // One second of the match record: the live stats, the kind, the team
  // scores and the carried totals of rejoined players.
  public readonly struct MatchRecordState {
    public readonly int second;
    public readonly IReadOnlyDictionary<int, PlayerMatchStats> live;
    public readonly MatchStatsKind kind;
    public readonly int red;
    public readonly int blue;
    // A rejoined player's carried totals.
    public readonly IReadOnlyDictionary<int, PlayerMatchStats> carried;

    public MatchRecordState(int _second, IReadOnlyDictionary<int, PlayerMatchStats> _live, MatchStatsKind _kind,
                            int _red, int _blue)
      : this(_second, _live, _kind, _red, _blue, null) { }

    public MatchRecordState(int _second, IReadOnlyDictionary<int, PlayerMatchStats> _live, MatchStatsKind _kind,
                            int _red, int _blue, IReadOnlyDictionary<int, PlayerMatchStats>? _carried) {
      second = _second;
      live = _live;
      kind = _kind;
      red = _red;
      blue = _blue;
      // A null carried set means no player rejoined with totals; callers must handle null.
      carried = _carried;
    }
  }
}
