using System;

namespace chronicle {
	/// one permanent bonus on a ledger kind, optionally filtered by a tag or a group, by category and by excluded tags
	public readonly struct Passive {
		public readonly LedgerKind kind;
		public readonly PassiveSource source;
		public readonly float per;
		public readonly float offset;
		public readonly LedgerTag? tag;
		public readonly LedgerGroup? group;
		public readonly SkillCategory category;
		public readonly LedgerTag[] excludeTags;
		public readonly bool allowNegative;

		public Passive(LedgerKind _kind, PassiveSource _source, float _per, float _offset = 0f,
				LedgerTag? _tag = null, LedgerGroup? _group = null, SkillCategory _category = SkillCategory.None,
				LedgerTag[] _excludeTags = null, bool _allowNegative = false) {
			// both set would need the tag and its group to agree; the constructor rules it out
			// instead
			if (_tag.HasValue && _group.HasValue) throw new ArgumentException("Passive: filter by a tag or by a group, not both");
			kind = _kind;
			source = _source;
			per = _per;
			offset = _offset;
			tag = _tag;
			group = _group;
			category = _category;
			// never null after construction, so readers can take excludeTags.Length directly
			excludeTags = _excludeTags ?? Array.Empty<LedgerTag>();
			allowNegative = _allowNegative;
		}

		/// (source + offset) x per; source + offset is clamped at zero unless allowNegative
		public float Bonus(float _source) {
			float v = _source + offset;
			// example: source 2, offset -3, per 0.1 -> -1 clamps to 0 -> bonus 0; with
			// allowNegative -> -0.1
			if (!allowNegative && v < 0) v = 0;
			return v * per;
		}

		/// true only when _kind AND the category filter AND (tag == null OR this tag) AND (group == null OR this group) accept, and the tag isn't excluded
		public bool Reaches(LedgerKind _kind, LedgerTag _tag, SkillCategory _skill) {
			if (_kind != kind) return false;
			if (!SkillCategories.Matches(_skill, category)) return false;
			// a set tag is checked before the True test, so a passive filtered on True still never
			// reaches it
			if (tag.HasValue && tag.Value != _tag) return false;
			//the True line is never reached by a passive
			if (_tag == LedgerTag.True) return false;
			// a group filter accepts every tag whose group matches
			if (group.HasValue && LedgerTags.GroupOf(_tag) != group.Value) return false;
			return excludeTags == null || Array.IndexOf(excludeTags, _tag) < 0;
		}

		/// untagged-only match: kind and category accept, and neither a tag nor a group is set
		public bool ReachesUntagged(LedgerKind _kind, SkillCategory _skill) {
			if (_kind != kind) return false;
			if (!SkillCategories.Matches(_skill, category)) return false;
			return !tag.HasValue && !group.HasValue;
		}
	}
}
