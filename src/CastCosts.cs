namespace chronicle{

    /// <summary>
    /// The ledgers a cast bills - mana, stamina and the two cooldowns - each
    /// resolved through its own ledger.
    /// </summary>
    public readonly struct CastCosts {
        /// <summary>
        /// Each field is a resolved ledger, so the billed figure and its breakdown travel together.
        /// </summary>
        public readonly LedgerResult mana;
        public readonly LedgerResult stamina;
        public readonly LedgerResult globalCooldown;
        public readonly LedgerResult categoryCooldown;

        public CastCosts(LedgerResult _mana, LedgerResult _stamina, LedgerResult _globalCooldown, LedgerResult _categoryCooldown){
            mana = _mana;
            stamina = _stamina;
            globalCooldown = _globalCooldown;
            categoryCooldown = _categoryCooldown;
        }
    }
}
