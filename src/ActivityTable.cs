/*
 * Routes XP earned from an activity to every perk whose xpSources lists that activity, scaled by
 * the perk's rate for it. Build turns the perk list into a lookup from activity to (perk id, rate)
 * pairs. Route and GrantXp both look up through Feeds and pass each scaled amount to a grant
 * callback supplied by the caller. GrantXp also runs each amount through XpGain.Boost with the
 * modifiers built from the given perk states. Until Build has run, calls route nothing and log a
 * warning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public static class ActivityTable
    {
        private static bool built;
        private static bool warnedNotBuilt;

        public static void Build(List<PerkDefinition> _perks)
        {
            // The table is built in a new dictionary and swapped in at the end, so a rebuild
            // replaces every previous entry. A perk that lists the same activity twice gets two
            // entries and is granted twice.
            Dictionary<Activity, List<(int PerkId, float Rate)>> fresh = new Dictionary<Activity, List<(int, float)>>();

            foreach (PerkDefinition p in _perks)
                foreach ((Activity activity, float rate) in p.xpSources)
                {
                    if (!fresh.TryGetValue(activity, out List<(int, float)> list))
                        fresh[activity] = list = new List<(int, float)>();
                    list.Add((p.id, rate));
                }

            table = fresh;
            built = true;
            warnedNotBuilt = false;
        }

        public static void Route(Activity _activity, float _amount, Action<int, float> _grant)
        {
            if (!Feeds(_activity, _amount, out List<(int, float)> list))
                return;

            foreach ((int perkId, float rate) in list)
                _grant(perkId, _amount * rate);
        }

        public static void GrantXp(Activity _activity, float _amount, Dictionary<int, PerkState> _perks, Action<int, float> _grant)
        {
            if (!Feeds(_activity, _amount, out List<(int, float)> list))
                return;

            ModifierSet set = ModifierSets.For(_perks);
            foreach ((int perkId, float rate) in list)
                _grant(perkId, XpGain.Boost(set, perkId, _amount * rate));
        }

        private static bool Feeds(Activity _activity, float _amount, out List<(int, float)> _list)
        {
            _list = null;
            // Zero and negative amounts return before the built check, so they never trigger the
            // not-built warning.
            if (_amount <= 0f)
                return false;

            if (!built)
            {
                // A caller fired before Build ran. Warn once per Build cycle rather than every call.
                if (!warnedNotBuilt)
                {
                    Debug.LogWarning($"ActivityTable.Route({_activity}) called before Build(); nothing routed.");
                    warnedNotBuilt = true;
                }
                return false;
            }
            return table.TryGetValue(_activity, out _list);
        }

        private static Dictionary<Activity, List<(int PerkId, float Rate)>> table =
            new Dictionary<Activity, List<(int, float)>>();
    }
}
