using System;
using System.Collections.Generic;

namespace chronicle
{
    // Reaching a soul also unlocks its weapon skill for picking. Each weapon names the perk that
    // unlocks it, the soul level it belongs to and the activity its mastery is measured by.
    public readonly struct SoulWeaponEntry
    {
        public readonly int axisStep, perkID, soulLevel;
        public readonly Activity mastery;
        public readonly string label;
        public SoulWeaponEntry(int _axisStep, GameMode_withChronicle.PerkID _perk, int _soulLevel, Activity _mastery, string _label)
        { axisStep = _axisStep; perkID = (int)_perk; soulLevel = _soulLevel; mastery = _mastery; label = _label; }
    }

    public static class SoulWeapons
    {
        /// <summary>
        /// Axis steps must be unique, because TryGet returns the first match.
        /// </summary>
        public static readonly IReadOnlyList<SoulWeaponEntry> All = new List<SoulWeaponEntry>
        {
            new SoulWeaponEntry(0, GameMode_withChronicle.PerkID.SoulWeapon_Sword, 1, Activity.MeleeDamageSword, "soulWeapon_sword"),
            new SoulWeaponEntry(-1, GameMode_withChronicle.PerkID.SoulWeapon_Dagger, 3, Activity.MeleeDamageDagger, "soulWeapon_dagger"),
            new SoulWeaponEntry(1, GameMode_withChronicle.PerkID.SoulWeapon_Hammer, 2, Activity.MeleeDamageHammer, "soulWeapon_hammer"),
        };

        public static bool TryGet(int _axisStep, out SoulWeaponEntry _entry)
        {
            foreach (SoulWeaponEntry entry in All)
                if (entry.axisStep == _axisStep) { _entry = entry; return true; }
            _entry = default;
            return false;
        }

        // The activity a weapon's mastery is measured by. Null for anything but a known soul weapon.
        public static Activity? MasteryOf(int _axisStep)
        {
            // A step that is not in All gives null.
            return TryGet(_axisStep, out SoulWeaponEntry entry) ? entry.mastery : (Activity?)null;
        }

        // Unlocked once the weapon's perk has at least level 1.
        public static bool IsUnlocked(int _axisStep, Dictionary<int, PerkState> _perks)
        {
            // An unknown step, a null map or a perk missing from the map all count as locked.
            return TryGet(_axisStep, out SoulWeaponEntry entry)
                && _perks != null && _perks.TryGetValue(entry.perkID, out PerkState state) && state.level >= 1;
        }

        public static List<int> UnlockedSteps(IReadOnlyList<WeaponInfo> _catalog, Dictionary<int, PerkState> _perks)
        {
            List<int> steps = new List<int>();
            foreach (WeaponInfo info in _catalog)
                if (IsUnlocked(info.axisStep, _perks))
                    steps.Add(info.axisStep);
            // Steps are returned in ascending order whatever order the catalog is in.
            steps.Sort();
            return steps;
        }

        // Picks an unlocked weapon to stand in for a locked one, preferring the lowest soul level.
        public static bool TryFallback(IReadOnlyList<WeaponInfo> _catalog, Dictionary<int, PerkState> _perks, out int _axisStep)
        {
            // On failure the out value is 0, and the return value is false.
            _axisStep = 0;
            int best = int.MaxValue;
            foreach (WeaponInfo info in _catalog)
                if (IsUnlocked(info.axisStep, _perks) && TryGet(info.axisStep, out SoulWeaponEntry entry) && entry.soulLevel < best)
                { best = entry.soulLevel; _axisStep = info.axisStep; }
            return best != int.MaxValue;
        }

        // Cumulative XP per mastery level.
        public static readonly float[] MASTERY_XP = { 25f, 100f, 225f, 400f, 625f };
        /// <summary>
        /// Matches the five entries in MASTERY_XP, so the top level is the one that opens the next
        /// soul.
        /// </summary>
        public const int MASTERY_FOR_NEXT_SOUL = 5;
    }
}
