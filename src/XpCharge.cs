namespace chronicle
{
	// Carries a copy of an XP ledger from the cast until it is consumed or expires.
	public sealed class XpCharge
	{
		private XpCharge(Ledger _ledger)
		{
			ledger = _ledger;
		}

		public bool spent { get; private set; }

		public Ledger ledger { get; }
		public XpTrigger trigger => ledger.trigger;

		// Returns null when there is no rider worth carrying.
		public static XpCharge Arm(Ledger _ledger)
		{
			// No charge for a non-XP ledger, a ledger with no trigger, or one with no lines.
			if (_ledger == null || _ledger.kind != LedgerKind.Xp || _ledger.trigger == XpTrigger.None || _ledger.lineCount == 0)
				return null;

			// A copy, so two spell copies over one shared sum cannot both spend it.
			return new XpCharge(_ledger.Copy());
		}

		// Returns false if the charge is already spent or the trigger does not match.
		public bool TryConsume(XpTrigger _trigger)
		{
			// One use only: after one successful consume, or after Expire, every later call fails.
			if (spent || _trigger != trigger)
				return false;

			spent = true;
			return true;
		}

		public void Expire()
		{
			spent = true;
		}
	}
}
