using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle {
  // Where a match reads its skill list from, and where the client writes it
  // back to AccountManager.Loadouts. Server mode runs nothing here.
  public static class MatchLoadouts {
    // Scopes that were played with their defaults because the loadouts had not
    // been downloaded yet. Their saves are kept aside. Reset on leaving the match.
    private static readonly HashSet<string> defaultsScopes = new();
    // The set the above belongs to. A fresh set clears them - see RememberDefaults.
    private static AccountLoadouts? defaultsStore;

    // What to play for the match's scope. Returns false - so the caller keeps
    // its defaults - when the loadouts are not loaded yet or the account keeps
    // nothing for that scope.
    public static bool TryLoad(string? _scope, List<SkillDefinition> _definitions, Dictionary<int, PerkState> _perks,
      out List<Skill>? _skills, out List<ActionBarSettings>? _bars) {
      // Both outs are cleared first so a false return never leaves a caller with a stale list.
      _skills = null;
      _bars = null;
      var _loadouts = AccountManager.Instance?.Loadouts;
      if (_scope == null || _loadouts == null) {
        return false;
      }
      // A set not yet downloaded marks the scope, so a later Save cannot overwrite the account's
      // real list with these defaults.
      if (!_loadouts.Loaded) {
        RememberDefaults(_loadouts, _scope);
        return false;
      }

      // The legacy flat copy stays the fallback, under its own scope.
      if (!_loadouts.TryGet(_scope, out var _read) &&
          !(LoadoutScope.LegacyOf(_scope) is { } _old && _loadouts.TryGet(_old, out _read))) {
        return false;
      }
      // Only reached with a stored entry, either the scope's own or its legacy copy.
      LoadoutCodec.Decode(_read, _definitions, _perks, out _skills, out _bars);
      return true;
    }

    // Writes the match's list back under its scope.
    public static bool Save(string? _scope, List<Skill>? _skills, List<ActionBarSettings>? _bars) {
      var _loadouts = AccountManager.Instance?.Loadouts;
      if (_scope == null || _loadouts == null || _skills == null || _bars == null) {
        return false;
      }
      if (LoadoutScope.IsLegacy(_scope)) {
        return false;                       // the migration scope is read only
      }
      // Not once this match is known to run the set's defaults.
      if (ReferenceEquals(_loadouts, defaultsStore) && defaultsScopes.Contains(_scope)) {
        return false;
      }
      _loadouts.Put(_scope, LoadoutCodec.Encode(_skills, _bars));
      return true;
    }

    /// <summary>
    /// Saves the edits of the round in the background, but keeps the defaults markers, which last
    /// the whole match.
    /// </summary>
    public static void RoundEnded() {
      if (ServerMode.IsActive) {
        return;
      }
      AccountManager.Instance?.SaveLoadoutsInBackground();
    }

    // Logging out, or a match lost for good.
    public static void LeaveMatch() {
      if (ServerMode.IsActive) {
        return;
      }
      // Clearing before the save lets the next match write its scopes again.
      defaultsStore = null;
      defaultsScopes.Clear();
      AccountManager.Instance?.SaveLoadoutsInBackground();
    }

    // Records a scope that ran the defaults, a marker Save stops on. A
    // different set clears the rest first.
    private static void RememberDefaults(AccountLoadouts _store, string _scope) {
      // A new set makes the markers of the old one meaningless.
      if (!ReferenceEquals(defaultsStore, _store)) {
        defaultsStore = _store;
        defaultsScopes.Clear();
      }
      // Add is false for a scope already marked, so the warning is logged once per scope.
      if (defaultsScopes.Add(_scope)) {
        Debug.LogWarning($"MatchLoadouts: the loadouts are not downloaded - this match plays the {_scope} defaults and does not save them");
      }
    }

    public static void NextMatch() {
      if (ServerMode.IsActive) {
        return;
      }
      // Same reset as LeaveMatch: markers belong to one match only.
      defaultsStore = null;
      defaultsScopes.Clear();
      AccountManager.Instance?.SaveLoadoutsInBackground();
    }
  }
}
