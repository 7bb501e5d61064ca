using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// One account's saved matchmaking loadouts, keyed by scope. Pure state:
    /// the service fills it from the server and drains the changes back; this
    /// class only keeps track of what is saved and what is not. The loadout
    /// body stays a loose JObject so it survives a round trip the client
    /// cannot interpret.
    /// </summary>
    public class AccountLoadouts
    {
        /// <summary>A change made this long ago goes out on its own.</summary>
        public const double DEBOUNCE_SECONDS = 30;

        /// <summary>
        /// Injected so tests can drive the debounce; null falls back to Unity's real-time clock,
        /// which keeps counting while the game is paused.
        /// </summary>
        private readonly Func<double> clock;
        /// <summary>
        /// Keeps the not-loaded warning to one log per instance, however many changes are dropped.
        /// </summary>
        private bool warnedNotLoaded;

        public AccountLoadouts(Func<double> _clock)
            => clock = _clock ?? (() => Time.realtimeSinceStartupAsDouble);

        /// <summary>
        /// True once this account's saved loadouts have actually been fetched.
        /// Until then a change is dropped rather than recorded.
        /// </summary>
        public bool Loaded { get; private set; }

        /// <summary>The server's data minus `updatedAt` - trimmed when taken,
        /// so it stays out of every comparison and out of every PUT.</summary>
        private readonly Dictionary<string, JObject> scopes = new();

        /// <summary>When each scope last changed - the debounce clock. Empty
        /// means "nothing to send".</summary>
        private readonly Dictionary<string, double> lastChange = new();

        /// <summary>How many times each scope has changed. A change made while
        /// a PUT was in flight must not be taken as saved by its answer.</summary>
        private readonly Dictionary<string, int> versions = new();

        /// <summary>
        /// What the server last confirmed per scope, kept apart from scopes so an edit can be
        /// compared with it.
        /// </summary>
        private readonly Dictionary<string, JObject> synced = new();

        /// <summary>
        /// Take the server's loadouts, replacing whatever was held. Each
        /// scope's `updatedAt` is dropped and the result counts as saved.
        /// </summary>
        public void Load(LoadoutsData _data)
        {
            // Versions are deliberately not cleared, so a PUT in flight across a reload cannot
            // match a reused version number.
            scopes.Clear();
            lastChange.Clear();
            synced.Clear();
            if (_data?.scopes is not null)
            {
                foreach (KeyValuePair<string, JObject> entry in _data.scopes)
                {
                    if (string.IsNullOrEmpty(entry.Key) || entry.Value is null)
                        continue;

                    // Cloned so the caller's data and the held copy never share nodes; removing
                    // updatedAt must not touch the input.
                    JObject look = (JObject)entry.Value.DeepClone();
                    look.Remove("updatedAt");
                    scopes[entry.Key] = look;
                    // A separate clone, so later edits to scopes can never change the saved
                    // baseline.
                    synced[entry.Key] = (JObject)look.DeepClone();
                }
            }

            Loaded = true;
        }

        /// <summary>This account's loadout for a scope, or null if never saved.</summary>
        public bool TryGet(string _scope, out JObject _loadout)
        {
            _loadout = null;
            if (_scope is null || !scopes.TryGetValue(_scope, out JObject loadout))
                return false;

            // Returns a copy so a caller's edits cannot alter held state without going through
            // Put.
            _loadout = (JObject)loadout.DeepClone();
            return true;
        }

        /// <summary>
        /// Record a scope's loadout and (re)start its debounce clock - a loadout identical to
        /// what the server last saved for the scope clears it instead, so an
        /// unchanged game end does not cost a request.
        /// </summary>
        public void Put(string _scope, JObject _loadout)
        {
            if (string.IsNullOrEmpty(_scope) || _loadout is null)
                return;

            // Before Load there is no baseline to compare with, and recording now would overwrite
            // server data the client never saw.
            if (!Loaded)
            {
                if (!warnedNotLoaded)
                    Debug.LogWarning("AccountLoadouts: the loadouts are not downloaded - this match's changes are not saved");

                warnedNotLoaded = true;
                return;
            }

            scopes[_scope] = (JObject)_loadout.DeepClone();
            // The version rises even when the change matches the baseline, so an answer for an
            // older PUT cannot clear this scope.
            versions[_scope] = Version(_scope) + 1;

            // Putting back what the server holds clears the pending change instead of sending an
            // identical save.
            if (synced.TryGetValue(_scope, out JObject saved) && JToken.DeepEquals(_loadout, saved))
                lastChange.Remove(_scope);
            else
                lastChange[_scope] = clock();
        }

        /// <summary>
        /// True while a scope's loadout has not reached the server.
        /// </summary>
        public bool IsDirty(string _scope)
            => _scope is not null && lastChange.ContainsKey(_scope);

        /// <summary>
        /// The caller must process every dirty scope; this count only says whether any work is
        /// waiting.
        /// </summary>
        public bool HasDirty => lastChange.Count > 0;

        /// <summary>Every scope that has not been saved.</summary>
        public List<string> DirtyScopes() => new(lastChange.Keys);

        /// <summary>Every scope whose last change is past its debounce.</summary>
        public List<string> DueScopes()
        {
            List<string> due = new();
            DueScopes(due);
            return due;
        }

        /// <summary>
        /// Same answer, but into a buffer the caller owns - the service reuses
        /// one across ticks, so a tick that has nothing to do allocates
        /// nothing.
        /// </summary>
        public void DueScopes(List<string> _into)
        {
            // Cleared first, so a reused buffer never carries scopes from the last tick.
            _into.Clear();
            double now = clock();
            foreach (KeyValuePair<string, double> pending in lastChange)
            {
                // Example: a change at 100 s is due from 130 s onward; each new Put for that scope
                // restarts the wait.
                if (now - pending.Value >= DEBOUNCE_SECONDS)
                    _into.Add(pending.Key);
            }
        }

        /// <summary>How many times a scope has changed - taken when a PUT
        /// starts, and compared again when its answer comes back.</summary>
        public int Version(string _scope)
            => _scope is not null && versions.TryGetValue(_scope, out int version) ? version : 0;

        /// <summary>
        /// An answer for the version that was sent, once the server has taken
        /// it. A change made
        /// while the request was in flight keeps the scope dirty, so it goes
        /// out on the next pass.
        /// </summary>
        public void MarkSent(string _scope, int _version)
        {
            // If the scope changed during the PUT, the version no longer matches and the scope
            // stays dirty for the next pass.
            if (Version(_scope) == _version)
                lastChange.Remove(_scope);
        }

        /// <summary>
        /// Like <see cref="MarkSent"/>, but also records
        /// <paramref name="_sent"/> as what the server now holds, which later
        /// changes are compared against. The scope is also clean when what is
        /// held equals what was sent, even if its version moved on.
        /// </summary>
        public void MarkSaved(string _scope, int _version, JObject _sent)
        {
            // Null input is ignored, leaving the baseline and dirty state unchanged.
            if (string.IsNullOrEmpty(_scope) || _sent is null)
                return;

            // The baseline is updated even when the scope stays dirty, so the next comparison is
            // against what the server really holds.
            synced[_scope] = (JObject)_sent.DeepClone();

            // The content check covers a change and its undo during the PUT: the version moved but
            // nothing is left to send.
            if (Version(_scope) == _version || (scopes.TryGetValue(_scope, out JObject held) && JToken.DeepEquals(held, _sent)))
                lastChange.Remove(_scope);
        }

        /// <summary>
        /// A save that failed is not given up on - the scope waits its debounce
        /// out and is tried again.
        ///
        /// Gated on the scope still being dirty: called from a failure handler,
        /// it must not resurrect a scope a newer answer has since cleared.
        /// </summary>
        public void Retry(string _scope)
        {
            // A clean scope is left alone; a dirty one restarts its full 30 s wait instead of
            // retrying at once.
            if (IsDirty(_scope))
                lastChange[_scope] = clock();
        }
    }
}
