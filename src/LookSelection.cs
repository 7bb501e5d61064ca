/*
 * Snapshots a profile's selected race and each race's active look slot, and builds the update body
 * that moves a committed selection to this one.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    public sealed class LookSelection
    {
        public readonly Dictionary<string, int?> activeSlots = new Dictionary<string, int?>();
        public string selectedRace;

        public static LookSelection Of(ProfileData _profile)
        {
            LookSelection result = new LookSelection { selectedRace = _profile?.selectedRace };
            if (_profile?.looks != null)
            {
                foreach (KeyValuePair<string, RaceLooksData> pair in _profile.looks)
                    result.activeSlots[pair.Key] = pair.Value?.activeSlot;
            }
            return result;
        }

        public JObject ChangesFrom(LookSelection _committed)
        {
            if (string.IsNullOrEmpty(selectedRace))
                return null;
            JObject slots = new JObject();
            foreach (KeyValuePair<string, int?> pair in activeSlots)
            {
                // Races without an active slot are never sent; only slots that differ from the
                // committed ones are included.
                if (!pair.Value.HasValue)
                    continue;
                int? committed = null;
                if (_committed != null)
                    _committed.activeSlots.TryGetValue(pair.Key, out committed);
                if (committed != pair.Value)
                    slots[pair.Key] = pair.Value.Value;
            }
            // Returns null when the race and every slot already match. Otherwise the body always
            // carries selectedRace and adds activeSlots only when some slot changed; with no
            // committed selection, a body is always returned.
            if (_committed != null && _committed.selectedRace == selectedRace && slots.Count == 0)
                return null;
            JObject body = new JObject { ["selectedRace"] = selectedRace };
            if (slots.Count > 0)
                body["activeSlots"] = slots;
            return body;
        }
    }
}
