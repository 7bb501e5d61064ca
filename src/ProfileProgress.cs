/*
 * Copies fresh counters and progression from a server profile into the held profile. It reports
 * whether progression changed and returns the previous progression block through the out
 * parameter.
 */
using System.Collections.Generic;

namespace chronicle
{
    public static class ProfileProgress
    {
        public static bool Merge(ProfileData _into, ProfileData _fresh, out ProgressBlockData _before)
        {
            _before = null;
            if (_into == null || _fresh == null)
                return false;
            // Counters are replaced only when the fresh profile has them; progression is always
            // taken, and a null block is treated as empty.
            if (_fresh.counters != null)
                _into.counters = _fresh.counters;
            ProgressBlockData update = _fresh.progression ?? new ProgressBlockData();
            if (Same(_into.progression, update))
                return false;
            _before = _into.progression;
            _into.progression = update;
            return true;
        }

        private static bool Same(ProgressBlockData _a, ProgressBlockData _b)
        {
            if (!Same(_a?.perks, _b?.perks))
                return false;
            return Same(_a?.races, _b?.races);
        }

        private static bool Same(Dictionary<string, ProgressData> _a, Dictionary<string, ProgressData> _b)
        {
            // A null map and an empty map count as equal. Entries compare by level and xp only,
            // and a null entry equals only another null entry.
            int count = _a?.Count ?? 0;
            int count2 = _b?.Count ?? 0;
            if (count != count2)
                return false;
            if (count == 0)
                return true;
            foreach (KeyValuePair<string, ProgressData> item in _a)
            {
                if (!_b.TryGetValue(item.Key, out ProgressData data))
                    return false;
                if ((item.Value == null) != (data == null))
                    return false;
                if (item.Value != null && (item.Value.level != data.level || item.Value.xp != data.xp))
                    return false;
            }
            return true;
        }
    }
}
