using System;
using System.Collections.Generic;

namespace chronicle {
	/// a compiled list of bonus reads, built once from any matching passives. reading it = looping entries, checking filters, summing bonuses. nothing else
	public sealed class ModifierSet {
		public const int NO_PERK = -1; //entry belongs to no perk -> invisible to Contributions. never a valid perk id
		private readonly List<Entry> entries = new List<Entry>();

		/// <summary>
		/// a fresh set on every read, so adding to it never touches a shared or frozen instance
		/// </summary>
		public static ModifierSet Empty { get { return new ModifierSet(); } }

		public int count { get { return entries.Count; } }
		public bool frozen { get; private set; }

		/// unfiltered bonus on a kind: every tag in the kind, optionally minus _excludeTags
		public ModifierSet Add(LedgerKind _kind, float _bonus, params LedgerTag[] _excludeTags) {
			return Add(new Passive(_kind, PassiveSource.Level, 1f, 0, null, null, SkillCategory.None, _excludeTags), _bonus, NO_PERK);
		}

		/// adds one entry; a zero bonus is dropped. a frozen set throws
		public ModifierSet Add(Passive _filter, float _bonus, int _perk) {
			if (frozen) throw new InvalidOperationException("ModifierSet: a cached set is read-only");
			// a zero bonus adds nothing to any sum, so dropping it also keeps it out of
			// Contributions
			if (_bonus != 0) entries.Add(new Entry(_perk, _filter, _bonus));
			return this;
		}

		public ModifierSet Freeze() { frozen = true; return this; }

		public float Sum(LedgerKind _kind, LedgerTag _tag) { return Sum(_kind, _tag, SkillCategory.None); }

		/// sum of every entry whose filter reaches this kind, tag and categories. the True tag is never reached
		public float Sum(LedgerKind _kind, LedgerTag _tag, SkillCategory _categories) {
			float total = 0;
			// linear scan; cost grows with the number of entries, not with how many reach the line
			foreach (Entry e in entries) {
				if (e.filter.Reaches(_kind, _tag, _categories)) total += e.bonus;
			}
			return total;
		}

		/// null -> only untagged lines, never a sum of tagged ones
		public float XpSum(LedgerTag? _tag, SkillCategory _categories) {
			// a tagged read goes through Reaches, so a passive with no tag or group still counts
			// on every tag
			if (_tag.HasValue) return Sum(LedgerKind.Xp, _tag.Value, _categories);
			float total = 0;
			foreach (Entry e in entries) {
				// only passives with neither tag nor group count here, so a tag- or group-filtered
				// bonus never leaks onto an untagged read
				if (e.filter.ReachesUntagged(LedgerKind.Xp, _categories)) total += e.bonus;
			}
			return total;
		}

		/// per-perk shares of the bonus reaching one ledger line
		public List<PerkShare> Contributions(LedgerKind _kind, LedgerTag _tag, SkillCategory _categories) {
			var shares = new List<PerkShare>();
			foreach (Entry e in entries) {
				if (e.perk == NO_PERK || !e.filter.Reaches(_kind, _tag, _categories)) continue;
				AddShare(shares, e.perk, e.bonus);
			}
			return shares;
		}

		/// perk over a whole history: a passive reaches any line whose kind it filters on and whose tag/group/categories match it
		public List<PerkShare> Contributions(IEnumerable<Ledger> _ledgers, SkillCategory _categories) {
			var shares = new List<PerkShare>();
			if (_ledgers == null) return shares;
			// copied once so each entry's scan can walk the ledgers again without re-enumerating
			// the caller's sequence
			var ledgers = new List<Ledger>(_ledgers);
			foreach (Entry e in entries) {
				if (e.perk == NO_PERK || !Reaches(e, ledgers, _categories)) continue;
				AddShare(shares, e.perk, e.bonus);
			}
			return shares;
		}

		private static bool Reaches(Entry _e, List<Ledger> _ledgers, SkillCategory _categories) {
			foreach (Ledger ledger in _ledgers) {
				if (ledger == null || ledger.kind != _e.filter.kind) continue;
				// resolved with an empty set only to list which lines the ledger has; the bonuses
				// are not what is read here
				foreach (LedgerLine line in ledger.Resolve(Empty, SkillCategory.None).lines) {
					if (_e.filter.Reaches(ledger.kind, line.tag, _categories)) return true;
				}
			}
			return false;
		}

		private static void AddShare(List<PerkShare> _shares, int _perk, float _bonus) {
			// merges by perk id: two passives of one perk giving 0.1 and 0.05 come out as one
			// share of 0.15
			int i = _shares.FindIndex(s => s.perk == _perk);
			if (i < 0) _shares.Add(new PerkShare(_perk, _bonus));
			else _shares[i] = new PerkShare(_perk, _shares[i].bonus + _bonus);
		}

		private readonly struct Entry {
			public readonly int perk;
			public readonly Passive filter;
			public readonly float bonus;

			public Entry(int _perk, Passive _filter, float _bonus) {
				perk = _perk;
				filter = _filter;
				bonus = _bonus;
			}
		}
	}

	/// one perk's slice of a combined ModifierSet
	public readonly struct PerkShare {
		public readonly int perk;
		public readonly float bonus;

		public PerkShare(int _perk, float _bonus) {
			perk = _perk;
			bonus = _bonus;
		}
	}
}
