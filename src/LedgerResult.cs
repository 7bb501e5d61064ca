using System.Collections.Generic;

namespace chronicle{
    /* A ledger after the sigma is applied, line by line. */
    public sealed class LedgerResult {
        public LedgerKind kind { get; }
        public IReadOnlyList<LedgerLine> lines { get; }
        /* The value the lines summed to before any modifier was applied. For a breakdown. */
        public float rawTotal { get; }
        public float total { get; }

        public LedgerResult(LedgerKind _kind, IReadOnlyList<LedgerLine> _lines, float _rawTotal, float _total){
            kind = _kind;
            lines = _lines;
            rawTotal = _rawTotal;
            total = _total;
        }

        /* Floors this ledger's total, scaling every line by the shortfall rather
         * than the total alone: a breakdown's rows have to add up to the number
         * under them. Used to enforce a cost's minimum. */
        public LedgerResult AtLeast(float _minimum){
            // A zero or negative total cannot be scaled up proportionally, so it is returned
            // unchanged even below the minimum.
            if(total <= 0f || _minimum <= total)
                return this;

            // E.g. total 4 with minimum 6 gives factor 1.5, so lines of 1 and 3 become 1.5 and
            // 4.5, summing to 6.
            float factor = _minimum / total;
            var grown = new List<LedgerLine>(lines.Count);
            foreach(var line in lines)
                grown.Add(new LedgerLine(line.tag, line.raw, line.final * factor));

            // rawTotal is left as it was; only the final values are floored.
            return new LedgerResult(kind, grown, rawTotal, _minimum);
        }
    }
}
