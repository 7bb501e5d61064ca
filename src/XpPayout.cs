using System;

namespace chronicle
{
	/// <summary>
	/// The payout plumbing: spends a ledger's result into a caster's
	/// wallet through one place.
	/// </summary>
	public static class XpPayout
	{
		/// <summary>
		/// Pays every positive perk line of the result through _grant, in
		/// the keyspace XpTags declares, and returns the amount granted.
		/// Perkless lines stay informational.
		/// </summary>
		public static float Credit( LedgerResult _result, Action<int, float> _grant )
		{
			// Only XP ledgers pay; a null _grant pays nothing and returns 0.
			if( _result == null || _result.kind != LedgerKind.Xp || _grant == null )
				return 0f;

			var granted = 0f;

			foreach( var line in _result.lines )
			{
				var perk = XpTags.PerkOf( line.tag );

				// Zero and negative finals are skipped, so a grant never lowers a perk.
				if( perk == XpTags.NO_PERK || line.final <= 0f )
					continue;

				_grant( perk, line.final );
				granted += line.final;
			}

			return granted;
		}
	}
}
