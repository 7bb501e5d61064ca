namespace chronicle{

    /* One contribution to a ledger, kept through the multiply so a breakdown can
     * be asked of the result after the fact. `raw` is what the base value
     * resolved to before the factor, `final` is what this line cost on its own. */
    public readonly struct LedgerLine {
        public readonly LedgerTag tag;
        /// <summary>
        /// raw and final are both kept per line so a tooltip can show before and after for each
        /// row.
        /// </summary>
        public readonly float raw;
        public readonly float final;

        public LedgerLine(LedgerTag _tag, float _raw, float _final){
            tag = _tag;
            raw = _raw;
            final = _final;
        }
    }
}
