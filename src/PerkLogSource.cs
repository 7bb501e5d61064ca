using System;
using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// Level-ups add to the Status tab. Hooked through <see cref="PerkState.onLevelUp"/> rather
    /// than polling <c>PerkState.level</c>.
    ///
    /// Only levels gained from here on: attaching does not log the levels a character already
    /// has; the handler below only ever fires in response to a level actually changing.
    /// </summary>
    public sealed class PerkLogSource : ICombatLogSource
    {
        readonly List<(PerkState perk, Action handler)> subscriptions = new List<(PerkState, Action)>();
        Dictionary<int, PerkState> attached;
        float now;

        public void Poll(CombatLogContext _context)
        {
            // Stored so handlers fired between polls stamp entries with the latest poll time, not
            // the level-up's own moment.
            now = _context.now;

            Dictionary<int, PerkState> _perks = _context.player != null ? _context.player.perksDict : null;
            // Re-attaches only when the dictionary object itself changes; perks added to the same
            // dictionary later are not hooked.
            if (_perks == null || ReferenceEquals(_perks, attached)) return;
            Attach(_perks, _context.log);
        }

        public void Attach(Dictionary<int, PerkState> _perks, CombatLog _log)
        {
            // Unhooks the previous set first, so swapping players never leaves handlers logging
            // for the old one.
            Reset();
            if (_perks == null || _log == null) return;

            attached = _perks;
            foreach (PerkState _perk in _perks.Values)
            {
                // A per-iteration copy, so each handler reports its own perk.
                PerkState _captured = _perk;
                Action _handler = () => _log.Add(CombatLogFormat.LevelUp(
                    _captured.definition.name, _captured.level,
                    LedgerColors.OfPerk(_captured.definition.id), now));
                _captured.onLevelUp += _handler;
                subscriptions.Add((_captured, _handler));
            }
        }

        public void Reset()
        {
            foreach ((PerkState perk, Action handler) in subscriptions)
                perk.onLevelUp -= handler;
            subscriptions.Clear();
            attached = null;
        }
    }
}
