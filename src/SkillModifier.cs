namespace chronicle
{
    /// <summary>
    /// A modifier a perk lends a slot: the kind it bends and the proportion per perk level it lends.
    /// </summary>
    public readonly struct SkillModifier
    {
        /// <summary>
        /// The kind of value this modifier bends.
        /// </summary>
        public readonly ModifierKind kind;
        /// <summary>
        /// The proportion lent for each perk level.
        /// </summary>
        public readonly float perLevel;

        public SkillModifier(ModifierKind _kind, float _perLevel)
        {
            this.kind = _kind;
            this.perLevel = _perLevel;
        }
    }
}
