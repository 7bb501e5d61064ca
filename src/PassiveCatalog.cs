using System.Collections.Generic;

namespace chronicle {
	/// flattened list of the perks that have passives, plus the perk ids whose levels their bonuses read.
	///  Value-source passives also watch the perk dependencies of their perk's stat
	public static class PassiveCatalog {
		private static List<PerkDefinition> withPassives = new List<PerkDefinition>();
		private static Dictionary<int, StatDefinition> statOfPerk = new Dictionary<int, StatDefinition>();
		private static List<int> watched = new List<int>();

		/// 0 = never built; each Build raises it
		public static int version { get; private set; }
		public static IReadOnlyList<PerkDefinition> perks { get { return withPassives; } }
		/// perks whose current level an entry reads
		public static IReadOnlyList<int> watchedPerks { get { return watched; } }

		public static void Build(List<PerkDefinition> _perks, List<StatDefinition> _stats) {
			// perks with no passives never produce entries, so they are left out of both the build
			// loop and the watch list
			withPassives = _perks.FindAll(p => p.passives.Count > 0);

			statOfPerk = new Dictionary<int, StatDefinition>();
			if (_stats != null) foreach (StatDefinition s in _stats) {
				// the first perk stat per base perk wins; later ones for the same perk are ignored
				if (s is StatDefinition_Perk perkStat && !statOfPerk.ContainsKey(perkStat.basePerkID)) statOfPerk[perkStat.basePerkID] = s;
			}

			watched = new List<int>();
			foreach (PerkDefinition perk in withPassives) {
				Watch(perk.id);
				//only a passive that reads this perk's CalculateValue needs the stat's dependencies too
				if (perk.passives.Exists(x => x.source == PassiveSource.Value)
						&& statOfPerk.TryGetValue(perk.id, out StatDefinition stat)) {
					// the stat's value moves when these perks' levels move, so a cached set
					// reading it must be rebuilt then
					foreach (int dep in stat.perkDependencies) Watch(dep);
				}
			}
			// raising the version invalidates every cached set at once
			version++;
		}

		/// the source a passive's bonus is computed from: the perk's level, or its value. 0 when the perk isn't owned
		public static float SourceValue(PerkDefinition _perk, Passive _passive, Dictionary<int, PerkState> _perks) {
			if (_perk == null || _perks == null) return 0;
			if (!_perks.TryGetValue(_perk.id, out PerkState state) || state.level <= 0) return 0;
			if (_passive.source == PassiveSource.Level) return state.level;
			//Value: the perk's stat computed from this player's perks, else the perk's current value
			return statOfPerk.TryGetValue(_perk.id, out StatDefinition stat) ? stat.CalculateValue(_perks) : state.currentValue;
		}

		private static void Watch(int _id) {
			if (!watched.Contains(_id)) watched.Add(_id);
		}
	}
}
