using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle {
	/// built once per perk set, revalidated per read. catalog version invalidates everything; each entry also stores the levels it saw
	public static class ModifierSets {
		/// the only key is the player's perk dictionary: weakly held, so a dropped dictionary frees its slot on its own
		private sealed class Cached {
			public int version = -1;
			public int[] levels;
			public ModifierSet set;
		}

		private static readonly ConditionalWeakTable<Dictionary<int, PerkState>, Cached> cache =
			new ConditionalWeakTable<Dictionary<int, PerkState>, Cached>();

		/// shared by every null read: one frozen instance, so nothing reallocates on that path
		private static readonly ModifierSet EMPTY = ModifierSet.Empty.Freeze();

		private static bool warnedCatalogUnbuilt;

		/// full rebuilds - the thing the cache exists to avoid
		public static int builds { get; private set; }

		public static ModifierSet For(Dictionary<int, PerkState> _perks) {
			if (_perks == null) return EMPTY;
			// a cached entry stores the catalog version, and 0 is what every build before the
			// first catalog would match
			if (PassiveCatalog.version == 0) return Build(_perks); //catalog never built: can't cache against version 0
			// creates an empty entry on first sight; its null set forces the build below
			Cached entry = cache.GetOrCreateValue(_perks);
			IReadOnlyList<int> watched = PassiveCatalog.watchedPerks;
			// a perk's level can change in place on the same dictionary, so a version match alone
			// isn't enough
			if (entry.set != null && entry.version == PassiveCatalog.version && SameLevels(entry.levels, watched, _perks))
				return entry.set;
			entry.version = PassiveCatalog.version;
			// snapshot taken before the build, so the stored levels are the ones the set was built
			// from
			entry.levels = Levels(watched, _perks);
			entry.set = Build(_perks);
			return entry.set;
		}

		/// uncached build - reads go through For
		public static ModifierSet Build(Dictionary<int, PerkState> _perks) {
			builds++;
			if (PassiveCatalog.version == 0 && !warnedCatalogUnbuilt) {
				//one log per process: an unbuilt catalog yields an empty set, which looks exactly like "no passives"
				Debug.LogWarning("ModifierSets.Build called before PassiveCatalog was built " +
					"(ContentRegistry.Register never ran); returning an empty, uncached set.");
				warnedCatalogUnbuilt = true;
			}
			// a new set each call; For hands the frozen result to every later reader
			ModifierSet set = ModifierSet.Empty;
			if (_perks != null) {
				foreach (PerkDefinition perk in PassiveCatalog.perks) {
					//unowned -> no entry at all
					if (!_perks.TryGetValue(perk.id, out PerkState state) || state.level <= 0) continue;
					foreach (Passive passive in perk.passives) {
						// Add drops a zero bonus, so a passive clamped to zero leaves no entry
						set.Add(passive, passive.Bonus(PassiveCatalog.SourceValue(perk, passive, _perks)), perk.id);
					}
				}
			}
			// frozen so a cached set shared by readers can't be appended to
			return set.Freeze();
		}

		/// a missing id reads -1
		private static int[] Levels(IReadOnlyList<int> _ids, Dictionary<int, PerkState> _perks) {
			var snapshot = new int[_ids.Count];
			// -1 keeps "not owned" apart from level 0, so gaining a perk at level 0 still marks
			// the entry changed
			for (int i = 0; i < _ids.Count; i++) snapshot[i] = _perks.TryGetValue(_ids[i], out PerkState state) ? state.level : -1;
			return snapshot;
		}

		private static bool SameLevels(int[] _levels, IReadOnlyList<int> _ids, Dictionary<int, PerkState> _perks) {
			// a catalog rebuild that changes the watched count also bumps the version; this guards
			// a null or stale snapshot
			if (_levels == null || _levels.Length != _ids.Count) return false;
			for (int i = 0; i < _ids.Count; i++) {
				int now = _perks.TryGetValue(_ids[i], out PerkState state) ? state.level : -1;
				if (now != _levels[i]) return false;
			}
			return true;
		}
	}
}
