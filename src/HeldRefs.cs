using System;
using System.Collections.Generic;

namespace chronicle {
  // The refs picked up across a reconnect, keyed by the picker's userId.
  public sealed class HeldRefBook {
    private readonly Dictionary<string, int> refs = new Dictionary<string, int>();

    // What the latest grab said, one per player.
    public void Note(string _userId, int _playerId) {
      if (string.IsNullOrEmpty(_userId)) {
        return;
      }
      refs[_userId] = _playerId;
    }

    // What this login owed, consuming it.
    public bool TakeFor(string _userId, out int _playerId) {
      _playerId = 0;
      // Remove both reads and consumes, so each owed ref is handed out once.
      return !string.IsNullOrEmpty(_userId) && refs.Remove(_userId, out _playerId);
    }

    public void ForgetUser(string _userId) {
      if (!string.IsNullOrEmpty(_userId)) {
        refs.Remove(_userId);
      }
    }

    // Whoever the ref landed on stops being owed.
    public void RefAdmitted(int _playerId) {
      // Keys are gathered first because a Dictionary cannot be changed while it is enumerated.
      List<string> _taken = new List<string>();
      foreach (var _pair in refs) {
        if (_pair.Value == _playerId) {
          _taken.Add(_pair.Key);
        }
      }
      foreach (string _user in _taken) {
        refs.Remove(_user);
      }
    }

    public void Clear() { refs.Clear(); }
  }

  // The held-time bookkeeping for a held hero's return.
  public static class HeldClock {
    // The match's live ticks right now - the tick less everything the freezes
    // have cost it. Frozen, the live time stands at the freeze's start.
    public static int LiveTick(int _tick, bool _frozen, int _freezeStartTick, int _frozenTicks) =>
      (_frozen ? _freezeStartTick : _tick) - _frozenTicks;

    // How many live ticks passed between hold and adoption, never negative.
    public static int LiveTicks(int _liveAtHold, int _liveAtAdopt) { return _liveAtAdopt <= _liveAtHold ? 0 : _liveAtAdopt - _liveAtHold; }
  }

  // Keeps the heroes of players who left until they come back, and hands a
  // hero back to its returning player.
  public sealed class HeldHeroDesk<T> where T : class, IHeldHeroObject {
    private readonly HeldHeroRegistry<T> registry = new HeldHeroRegistry<T>();
    // Adopted heroes waiting for ApplyAdoptions, with the live tick they were
    // held at.
    private readonly List<(T Hero, int LiveAtAdopt)> adoptions = new List<(T Hero, int LiveAtAdopt)>();

    public int HeldCount => registry.Count;
    public bool IsHeld(T _hero) => registry.IsHeld(_hero);

    // A pending adoption of the same body gives its hold time to this hold. A
    // different body already held for the user is despawned.
    public void Hold(string _userId, T _hero, int _liveTick) {
      // A body dropped again before ApplyAdoptions keeps the live tick of its first hold, so its
      // held time is not cut short.
      int _owed = adoptions.FindIndex(_entry => ReferenceEquals(_entry.Hero, _hero));
      if (_owed >= 0) {
        _liveTick = adoptions[_owed].LiveAtAdopt;
        adoptions.RemoveAt(_owed);
      }
      // Only the displaced body is despawned; re-holding the same body for the user despawns
      // nothing.
      if (registry.Hold(_userId, _hero, _liveTick, out T? _displaced) && _displaced != null) {
        _displaced.DespawnHeld();
      }
    }

    // Lost for good: the body comes down at once. False when the user is not held.
    public bool Release(string _userId) {
      if (!registry.Release(_userId, out T? _hero) || _hero == null) {
        return false;
      }
      _hero.DespawnHeld();
      return true;
    }

    // Everything down at once, for the match ending.
    public int ReleaseAll() {
      int _count = 0;
      foreach (T? _hero in registry.ReleaseAll()) {
        if (_hero != null) {
          _hero.DespawnHeld();
          _count++;
        }
      }
      return _count;
    }

    public bool TryPeek(string _userId, out T _hero) => registry.TryPeek(_userId, out _hero);

    // Takes the held body back for the user. _commit writes the identity onto
    // the body: if it throws, _onFailed is told the body and why, the body is
    // despawned and the adoption fails.
    public bool TryAdopt(string _userId, Action<T>? _commit, Action<T, Exception>? _onFailed, out T _hero) {
      if (!registry.TryAdopt(_userId, out _hero, out int _liveAtHold)) {
        return false;
      }
      // The registry entry is already removed here, so an invalid body is simply dropped, not
      // re-held.
      if (_hero == null || !_hero.HeldObjectValid) {   // the scene changed under the hold
        _hero = null!;
        return false;
      }
      try {
        _commit?.Invoke(_hero);
      } catch (Exception _exception) {
        // The out value is nulled before the callback, so a caller never gets a failed body back.
        T _dead = _hero;
        _hero = null!;
        try {
          _onFailed?.Invoke(_dead, _exception);
        } finally {
          // In finally so the body comes down even when _onFailed throws.
          _dead.DespawnHeld();
        }
        return false;
      }
      // Stored is the hold's live tick, despite the tuple's name; ApplyAdoptions measures from it.
      adoptions.Add((_hero, _liveAtHold));
      return true;
    }

    public bool TryAdopt(string _userId, out T _hero) => TryAdopt(_userId, (Action<T>?)null, null, out _hero);

    // Returns each adopted body with the live ticks it was held. Bodies that
    // are no longer valid are skipped.
    public List<T> ApplyAdoptions(int _liveNow) {
      List<T> _arrived = new List<T>();
      if (adoptions.Count == 0) {
        return _arrived;
      }
      foreach ((T _hero, int _liveAtAdopt) in adoptions) {
        if (_hero != null && _hero.HeldObjectValid) {
          // The held time is measured up to _liveNow, the live tick of this call, not the tick of
          // adoption.
          _hero.ReturnFromHold(HeldClock.LiveTicks(_liveAtAdopt, _liveNow));
          _arrived.Add(_hero);
        }
      }
      // Adoptions are applied once; invalid ones are dropped too, not kept for a later call.
      adoptions.Clear();
      return _arrived;
    }
  }

  // The held heroes by userId, with the live tick each was held at.
  public sealed class HeldHeroRegistry<THero> where THero : class {
    private readonly Dictionary<string, Entry> held = new Dictionary<string, Entry>();

    public int Count => held.Count;

    public bool IsHeld(THero _hero) {
      if (_hero == null) {
        return false;
      }
      foreach (Entry _entry in held.Values) {
        if (ReferenceEquals(_entry.hero, _hero)) {
          return true;
        }
      }
      return false;
    }

    // True when a different body was held for the user; it is handed back in
    // _displaced.
    public bool Hold(string _userId, THero _hero, int _liveTick, out THero? _displaced) {
      if (string.IsNullOrEmpty(_userId)) {
        throw new ArgumentException("a held hero needs its userId", nameof(_userId));
      }
      if (_hero == null) {
        throw new ArgumentNullException(nameof(_hero));
      }
      _displaced = null;
      // Re-holding the same body replaces only its live tick.
      if (held.TryGetValue(_userId, out Entry _old) && !ReferenceEquals(_old.hero, _hero)) {
        _displaced = _old.hero;
      }
      held[_userId] = new Entry(_hero, _liveTick);
      return _displaced != null;
    }

    public bool TryAdopt(string _userId, out THero _hero, out int _liveAtHold) {
      _hero = null!;
      _liveAtHold = 0;
      if (string.IsNullOrEmpty(_userId) || !held.Remove(_userId, out Entry _entry)) {
        return false;
      }
      _hero = _entry.hero;
      _liveAtHold = _entry.liveAtHold;
      return true;
    }

    public bool TryPeek(string _userId, out THero _hero) {
      _hero = null!;
      if (string.IsNullOrEmpty(_userId) || !held.TryGetValue(_userId, out Entry _entry)) {
        return false;
      }
      _hero = _entry.hero;
      return true;
    }

    public bool Release(string _userId, out THero? _hero) {
      _hero = null;
      if (string.IsNullOrEmpty(_userId) || !held.Remove(_userId, out Entry _entry)) {
        return false;
      }
      _hero = _entry.hero;
      return true;
    }

    public IEnumerable<THero> ReleaseAll() {
      // Copied before Clear so the caller can despawn the heroes after the registry is empty.
      List<THero> _list = new List<THero>(held.Count);
      foreach (Entry _entry in held.Values) {
        _list.Add(_entry.hero);
      }
      held.Clear();
      return _list;
    }

    private readonly struct Entry {
      public readonly THero hero;
      public readonly int liveAtHold;

      public Entry(THero _hero, int _liveAtHold) {
        hero = _hero;
        liveAtHold = _liveAtHold;
      }
    }
  }

  // A held player's respawn timing, in live ticks.
  public static class HeldRespawn {
    // The fewest ticks left over all due ticks; -1 when there are none.
    public static int TicksLeft(IEnumerable<int>? _dueTicks, int _now) {
      if (_dueTicks == null) {
        return -1;
      }
      int _left = -1;
      foreach (int _due in _dueTicks) {
        // A due tick already passed counts as zero left.
        int _ticks = _due > _now ? _due - _now : 0;
        if (_left < 0 || _ticks < _left) {
          _left = _ticks;
        }
      }
      return _left;
    }

    // The dead timer a held respawn is handed on return: what was left, the
    // full time when nothing was known, and no less than one.
    public static int OnReturn(int _ticksLeft, int _fullTicks) {
      int _left = _ticksLeft < 0 ? _fullTicks : _ticksLeft;
      // Example: no known tick (-1) with 300 full gives 300; a 0 left becomes 1 so the timer still
      // runs a tick.
      return _left < 1 ? 1 : _left;
    }
  }
}
