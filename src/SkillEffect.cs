using System.Collections.Generic;
using Fusion;

namespace chronicle
{
    /// <summary>
    /// One outcome a skill produced: the unit it came from, the ledger result of the hit and the statuses it applied.
    /// </summary>
    public class SkillEffect
    {
        public UnitBase from;

        /// <summary>The ledger outcome of the hit.</summary>
        public LedgerResult hit { get; protected set; }

        /// <summary>Status conditions the skill applied.</summary>
        public List<StatusApplication> statuses { get; protected set; } = new List<StatusApplication>();

        /// <summary>
        /// Private so every effect comes through OfHit.
        /// </summary>
        private SkillEffect(UnitBase _from, LedgerResult _hit, List<StatusApplication> _statuses)
        {
            this.from = _from;
            this.hit = _hit;
            // A null status list becomes empty so readers can iterate without a null check.
            this.statuses = _statuses ?? new List<StatusApplication>();
        }

        /// <summary>A struck effect: the source unit, the ledger outcome, and whatever statuses the strike applied.</summary>
        public static SkillEffect OfHit(UnitBase _from, LedgerResult _hit, List<StatusApplication> _statuses = null)
        {
            return new SkillEffect(_from, _hit, _statuses);
        }
    }
}
