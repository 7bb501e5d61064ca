using System.Collections.Generic;

namespace chronicle {
  // Maps an old player id to the newer one a reconnect handed out, so kills
  // and assists are credited under the id the player holds now.
  public sealed class CreditAliases {
    private const int MAX_HOPS = 16;

    private readonly Dictionary<int, int> aliases = new Dictionary<int, int>();

    // The number of ids redirected.
    public int Count => aliases.Count;

    // The player has a new id: the old one now points to it.
    public void Set(int _old, int _now) {
      // An id pointing to itself would only add a useless hop.
      if (_old == _now) {
        return;
      }
      // An id that was itself redirected stops being one.
      aliases.Remove(_now);
      aliases[_old] = _now;
    }

    // The id a kill or an assist is credited under - the latest one, followed
    // for at most MAX_HOPS steps.
    public int CreditOf(int _playerId) {
      int _at = _playerId;
      // MAX_HOPS bounds the walk, so a cycle built through ForgetOld or odd orders still ends; a
      // stopped walk returns the id reached.
      for (int _hop = 0; _hop < MAX_HOPS && aliases.TryGetValue(_at, out int _next); _hop++) {
        _at = _next;
      }
      return _at;
    }

    // The same, for an event that may not have named a killer.
    public int? CreditOf(int? _playerId) => _playerId.HasValue ? CreditOf(_playerId.Value) : (int?)null;

    public void ForgetOld(int _playerId) { aliases.Remove(_playerId); }

    public void Clear() { aliases.Clear(); }

    // The assisters a kill is recorded with, under the id each one holds now.
    // A player listed twice is one assist, and neither the killer nor the
    // victim is one.
    public static List<int> MapAssists(IEnumerable<int>? _assists, int? _killer, int _victim, CreditAliases? _aliases) {
      List<int> _list = new List<int>();
      if (_assists == null) {
        return _list;
      }
      // Killer and victim are mapped too, so a player credited under an old id is still matched
      // against them.
      int? _killerNow = _killer.HasValue ? (_aliases?.CreditOf(_killer.Value) ?? _killer.Value) : (int?)null;
      int _victimNow = _aliases?.CreditOf(_victim) ?? _victim;
      foreach (int _id in _assists) {
        int _now = _aliases?.CreditOf(_id) ?? _id;
        if (_now == _victimNow || (_killerNow.HasValue && _now == _killerNow.Value)) {
          continue;
        }
        if (!_list.Contains(_now)) {
          _list.Add(_now);
        }
      }
      // Sorted so the same assists always give the same list, whatever order they came in.
      _list.Sort();
      return _list;
    }
  }
}
