using System;
using System.Collections.Generic;
using static chronicle.GameMode_Multiplayer;
using Newtonsoft.Json.Linq;

namespace chronicle {
  // The account's perk progress carried onto a body a game already knows.
  public static class HeroAdoption {
    // Hands the adopted perks, stats, skills and bars to the player's data.
    // The lifetime counters of the old perk record carry over when the new
    // one has none.
    public static void AdoptPerks(PlayerUnitData _pd, Dictionary<int, PerkState> _perks, Dictionary<int, Stat> _stats,
                                  List<Skill>? _skills, List<ActionBarSettings>? _bars) {
      // Taken before the perks are replaced, because the old record is unreachable afterwards.
      LifetimeCounters? _life = LifetimeCounters.Of(_pd.playerPerks);
      _pd.playerPerks = _perks;
      if (_stats != null) {
        _pd.playerStats = _stats;
      }
      if (_skills != null) {
        _pd.playerSkills = _skills;
      }
      if (_bars != null) {
        _pd.playerActionBars = _bars;
      }
      // Bound before the lifetime check, with the new perks already on _pd.
      LeaverXp.Bind(_perks, _pd);
      if (LifetimeCounters.Of(_perks) == null && _life != null) {
        LifetimeCounters.Bind(_perks, _life);
      }
      // Old snapshots describe the replaced perks, so they are dropped.
      _pd.xpSnapshots = null;
    }

    // The number of differing level entries; a length difference counts each
    // extra entry.
    public static int LevelDifferences(byte[]? _a, byte[]? _b) {
      int _la = _a?.Length ?? 0;
      int _lb = _b?.Length ?? 0;
      // Example: lengths 5 and 3 with one differing byte among the first 3 give 2 + 1 = 3.
      int _differences = Math.Abs(_la - _lb);        // an extra entry counts at its own level
      for (int _i = 0; _i < Math.Min(_la, _lb); _i++) {
        if (_a![_i] != _b![_i]) {
          _differences++;
        }
      }
      return _differences;
    }

    // One level byte per definition id, filled from the initial pairs and
    // capped at 255.
    public static byte[]? LevelBaseline(IReadOnlyList<int> _definitionIds, IEnumerable<(int DefinitionId, int Level)> _initial) {
      byte[] _levels = new byte[_definitionIds?.Count ?? 0];
      if (_initial == null || _levels.Length == 0) {
        return _levels;
      }
      Dictionary<int, int> _index = new Dictionary<int, int>();
      for (int _i = 0; _i < _levels.Length; _i++) {
        // A definition id listed twice keeps its last row.
        _index[_definitionIds![_i]] = _i;
      }
      foreach ((int _definition, int _level) in _initial) {
        // Levels of 0 or below and unknown ids leave the byte at zero.
        if (_level > 0 && _index.TryGetValue(_definition, out int _row)) {
          _levels[_row] = (byte)Math.Min(_level, 255);
        }
      }

      return _levels;
    }

    // False when the old id is now seated under another user.
    public static bool AliasAllowed(int _old, string _userId, IEnumerable<(int PlayerId, string? UserId)>? _seats) {
      if (_seats == null) {
        return true;                              // no snapshot to overrule
      }
      foreach ((int _seatId, string? _seatUser) in _seats) {
        // A null seat user counts as another user unless _userId is null too.
        if (_seatId == _old && _seatUser != _userId) {
          return false;                           // the id now serves another user
        }
      }
      return true;
    }

    // The held look where there is one, the joined one otherwise.
    public static T LookOf<T>(T? _held, T _joined) where T : class
      => _held ?? _joined;

    public static bool WholeBarSyncApplies(bool _barsFromHost) => !_barsFromHost;     // the records are the host's own

    // Builds the action bars from the host's slots, eight per bar. A slot
    // lookup that throws leaves the slot empty and is reported to _onError.
    public static List<ActionBarSettings>? BarsFromHost(int _bars, Func<int, Skill?>? _slotAt, Func<int, sbyte>? _weaponAt, Action<Exception>? _onError) {
      List<ActionBarSettings> _list = new List<ActionBarSettings>(_bars);
      for (int _i = 0; _i < _bars; _i++) {
        ActionBarSettings _bar = new ActionBarSettings(null, null, null, null, null, null, null, null);
        for (int _s = 0; _s < 8; _s++) {
          Skill? _skill = null;
          // Slot n of bar i is host slot i * 8 + n, e.g. bar 2 slot 3 is 19.
          try { _skill = _slotAt?.Invoke(_i * 8 + _s); } catch (Exception _exception) { _onError?.Invoke(_exception); }
          _bar.SetSlot(_s, _skill);
        }
        if (_weaponAt != null) {
          _bar.SetWeapon(_weaponAt(_i));
        }
        _list.Add(_bar);
      }
      return _list;
    }

    // Runs _apply with the perk's level-up notification silenced, restoring
    // it afterwards.
    public static void Quietly(PerkState? _perk, Action? _apply) {
      if (_perk == null) {
        _apply?.Invoke();
        return;
      }
      // The previous value is restored, not true, so nested calls keep an outer silence.
      bool _wasQuiet = _perk.notifyLevelUp;
      _perk.notifyLevelUp = false;
      try { _apply?.Invoke(); } finally { _perk.notifyLevelUp = _wasQuiet; }
    }

    // An active toggle stops when the slot's networked skill changed.
    public static bool SlotEditStopsToggle(bool _toggleActive, Skill.SkillNetworked? _before, Skill.SkillNetworked? _after)
      => _toggleActive && !Skill.SkillNetworked.IsEqual(_before, _after);
  }
}
