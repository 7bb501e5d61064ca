namespace chronicle {
	//a skill matches a filter when it carries every flag the filter sets; a None filter matches all
	public static class SkillCategories {
		public static bool Matches(SkillCategory _skill, SkillCategory _filter) {
			// example: skill A|B matches filter A, but skill A doesn't match filter A|B
			return (_skill & _filter) == _filter;
		}
	}
}
