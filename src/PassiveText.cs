using System;
using System.Collections.Generic;
using EvraRex;

namespace chronicle {
	/// descriptions for the perk passives box, built from lang keys under ROOT
	public static class PassiveText {
		public const string ROOT = "general.perk.passive";

		/// <summary>
		/// example: LedgerKind.Xp -&gt; "general.perk.passive.kind.xp"
		/// </summary>
		public static string KindKey(LedgerKind _kind) { return ROOT + ".kind." + Camel(_kind.ToString()); }
		public static string CategoryKey(SkillCategory _flag) { return ROOT + ".category." + Camel(_flag.ToString()); }
		public static string TagKey(LedgerTag _tag) { return ROOT + ".tag." + Camel(_tag.ToString()); }
		public static string GroupKey(LedgerGroup _group) { return ROOT + ".group." + Camel(_group.ToString()); }
		public static string StatKey(int _stat) { return ROOT + ".stat." + Camel(((GameMode_withChronicle.StatID)_stat).ToString()); }

		/// bonus a passive gives at a perk level. no perk or no level reports zero
		public static float BonusAt(PerkDefinition _perk, Passive _passive, int _level) {
			if (_perk == null || _level <= 0) return 0;
			// mirrors SourceValue for display, but a Value passive reads the perk's value at that
			// level, never a perk stat
			return _passive.Bonus(_passive.source == PassiveSource.Level ? _level : _perk.GetValue(_level));
		}

		/// one row per passive, then each stat the perk multiplies
		public static List<string> Lines(PerkDefinition _perk, int _level, Func<string, Dictionary<string, string>, string> _translate) {
			var lines = new List<string>();
			// a level past maxLevel shows nothing rather than an extrapolated value
			if (_perk == null || _level <= 0 || _level > _perk.maxLevel) return lines;
			foreach (Passive passive in _perk.passives) {
				// bonuses are fractions: 0.15 shows as "+15"
				float percent = BonusAt(_perk, passive, _level) * 100;
				string effect = _translate(KindKey(passive.kind), new Dictionary<string, string> { { "value", (percent < 0 ? "" : "+") + Format.FloatToString(percent, 2) } });
				if (passive.category != SkillCategory.None) {
					IEnumerable<SkillCategory> singles = Flags(passive.category);
					var words = new List<string>();
					foreach (SkillCategory f in singles) words.Add(_translate(CategoryKey(f), null));
					// each wrapper translates the text built so far, so the order here decides the
					// nesting: categories innermost, exclusions outermost
					effect = _translate(ROOT + ".for", new Dictionary<string, string> { { "effect", effect }, { "categories", string.Join(" ", words) } });
				}
				if (passive.tag.HasValue) effect = _translate(ROOT + ".onTag", new Dictionary<string, string> { { "effect", effect }, { "tag", _translate(TagKey(passive.tag.Value), null) } });
				if (passive.group.HasValue) effect = _translate(ROOT + ".onGroup", new Dictionary<string, string> { { "effect", effect }, { "group", _translate(GroupKey(passive.group.Value), null) } });
				if (passive.excludeTags.Length > 0) {
					var names = new List<string>(passive.excludeTags.Length);
					foreach (LedgerTag t in passive.excludeTags) names.Add(_translate(TagKey(t), null));
					effect = _translate(ROOT + ".except", new Dictionary<string, string> { { "effect", effect }, { "tags", string.Join(", ", names) } });
				}
				lines.Add(effect);
			}
			//stats this perk multiplies, sorted by id so the order is the same every run
			var byId = new List<StatDefinition>(StatDefinition.gameStatDefintions.Values);
			// the definitions come from a dictionary, whose enumeration order isn't guaranteed
			byId.Sort((a, b) => a.id.CompareTo(b.id));
			foreach (StatDefinition stat in byId) {
				if (stat.perks_multiplier.TryGetValue(_perk.id, out float mult)) lines.Add(StatLine(stat.id, _perk.GetValue(_level) * mult, _translate));
				foreach ((int perkId, float k, float threshold) in stat.perks_multiplier_above) {
					// one perk can have several above-thresholds on the same stat, each giving its
					// own line
					if (perkId == _perk.id) lines.Add(StatLine(stat.id, StatDefinition.AboveTerm(_perk.GetValue(_level), k, threshold), _translate));
				}
			}
			return lines;
		}

		/// a perk's one-line statement of its own effect, when there is one: a passive, or a flat stat adjust
		public static string SummaryValue(PerkDefinition _perk, int _level) {
			if (_perk == null || _level <= 0 || _level > _perk.maxLevel) return null;
			// only the first passive is summarised; others on the same perk don't appear in the
			// summary
			if (_perk.passives.Count > 0) return Signed(BonusAt(_perk, _perk.passives[0], _level) * 100);
			var byId = new List<StatDefinition>(StatDefinition.gameStatDefintions.Values);
			byId.Sort((a, b) => a.id.CompareTo(b.id));
			foreach (StatDefinition stat in byId) {
				if (stat.perks_multiplier.TryGetValue(_perk.id, out float mult))
					return Signed(_perk.GetValue(_level) * mult * 100);
			}
			// checked only after every stat's multiplier, so a multiplier anywhere wins over a
			// flat adjust
			foreach (StatDefinition stat in byId) {
				if (stat.perks_flat.TryGetValue(_perk.id, out float flat))
					return Signed(_perk.GetValue(_level) * flat);
			}
			return null;
		}

		/// the perk's own summary line, with {value} for the effect at that level. null when the perk names no summary, or has no level where it draws one
		public static string Summary(PerkDefinition _perk, int _level, Func<string, Dictionary<string, string>, string> _translate) {
			if (_perk?.summaryDescription == null) return null;
			string value = SummaryValue(_perk, _level);
			if (value == null) return null;
			// the value goes in under both "value" and "0", so summary strings can use either
			// placeholder
			return _translate(_perk.summaryDescription, new Dictionary<string, string> { { "value", value }, { "0", value } });
		}

		/// what the perk passives box shows: the perk's one stated effect when it has one, else the derived lines
		public static List<string> ShownLines(PerkDefinition _perk, int _level, Func<string, Dictionary<string, string>, string> _translate) {
			string summary = Summary(_perk, _level, _translate);
			// a summary replaces the derived lines entirely; they are never shown together
			return summary != null ? new List<string> { summary } : Lines(_perk, _level, _translate);
		}

		private static string StatLine(int _stat, float _bonus, Func<string, Dictionary<string, string>, string> _translate) {
			float percent = _bonus * 100;
			return _translate(StatKey(_stat), new Dictionary<string, string> { { "value", (percent < 0 ? "" : "+") + Format.FloatToString(percent, 2) } });
		}

		//"+" for zero and up, negative values keep their own sign
		private static string Signed(float _value) { return (_value < 0 ? "" : "+") + Format.FloatToString(_value, 2); }

		//first letter lower-cased: Xp -> xp
		private static string Camel(string _name) { return char.ToLowerInvariant(_name[0]) + _name.Substring(1); }

		//each single flag other than None that is set in _categories
		private static IEnumerable<SkillCategory> Flags(SkillCategory _categories) {
			foreach (SkillCategory single in Enum.GetValues(typeof(SkillCategory))) {
				// a composite enum member whose flags are all set is listed too, next to its
				// singles
				if (single != SkillCategory.None && (_categories & single) == single) yield return single;
			}
		}
	}
}
