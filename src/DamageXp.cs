using System;
using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// Damage Taken XP, reported from a settled hit: actual health loss always grants once when the hit
    /// deals. Each resisted tag
    /// reports its resistance's own activity, amount shared by health reached: that tag's resisted damage over
    /// all resisted damage in the hit (reaction never grants).
    /// </summary>
    public static class DamageXp
    {
        /// <summary>
        /// Damage that reached health in an absorbed hit, pure display read of what Report grants (tag true
        /// healing after damage; resistance and predictions unchanged).
        /// </summary>
        public static float ReachedHealth(DamageResult _settled)
        {
            if (_settled == null) return 0f;
            Split(_settled, out float _resisted, out float _true);
            // Only healing after the settled absorb (unabsorbed Damage is never resisted here).
            float _resistedReached = Math.Max(0f, _resisted - _settled.absorbed);
            float _reached = _resistedReached + _true;
            return _reached > 0f ? _settled.healthLost * _resistedReached / _reached : 0f;
        }

        /// <summary>
        /// Report the settled damage XP, called in the settles (HostFinishHit, SelfHit, prediction), which
        /// supply the grant: (activity, amount), the sink resolves recipients and honours the trained flag.
        /// </summary>
        public static void Report(DamageResult _settled, Action<Activity, float> _report)
        {
            if (_settled == null || _report == null) return;
            Split(_settled, out float _resisted, out float _true);
            // Resistance share against resisted damage only, heal excluded (tag true); absorbed still
            // denominator and still earns (absorbing is being hit).
            float _reached = ReachedHealth(_settled);
            // Each resisted tag gets a share in proportion to its after-resistance value. Tags
            // with no resistance type are skipped, so the shares can add up to less than reached.
            if (_resisted > 0f && _reached > 0f)
            {
                foreach (DamageLine line in _settled.lines)
                {
                    if (line.afterResistance <= 0f) continue;
                    if (!ResistanceTypes.TryGet(line.tag, out ResistanceType _type)) continue;
                    _report(_type.activity, _reached * line.afterResistance / _resisted);
                }
            }

            // Health lost: the Damage Taken activity itself, independent of which tags resisted resisted.
            if (_settled.healthLost > 0f)
                _report(Activity.DamageTaken, _settled.healthLost);
        }

        /// <summary>Report's decisions as data, for the Defenses sub-line (color key plus perk catalogue id,
        /// for the take from bloodCost damage is taken from <c>PerkState.name</c>): one grant per activity,
        /// resist grants share one amount summed (sinks are idempotent single buckets, verified), sink
        /// resolved upgrade paths fold same-named rows.</summary>
        public static List<(int perk, float amount)> Grants(DamageResult _settled)
        {
            var ret = new List<(int perk, float amount)>();
            Report(_settled, (activity, amount) => ActivityTable.Route(activity, amount, (perk, xp) =>
            {
                // Grants that route to the same perk are summed into one entry, so the list has
                // one row per perk.
                var _at = ret.FindIndex(g => g.perk == perk);
                if (_at < 0) ret.Add((perk, xp));
                else ret[_at] = (perk, ret[_at].amount + xp);
            }));
            return ret;
        }

        private static void Split(DamageResult _settled, out float _resisted, out float _true)
        {
            _resisted = 0f;
            _true = 0f;
            foreach (DamageLine l in _settled.lines)
            {
                if (l.afterResistance <= 0f) continue; // zero before the split, not filtered: Split only collapses Resist(0)=-0
                if (l.tag == LedgerTag.True) _true += l.afterResistance;
                else _resisted += l.afterResistance;
            }
        }
    }
}
