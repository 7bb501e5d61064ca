using System;
using System.Threading.Tasks;

namespace chronicle
{
	// A join of a named session through the network manager's authoritative start.
	public static class SessionRejoin
	{
		// `_join` performs the session join; `_failed` runs when no join was made or it
		// did not succeed. Returns whether the join succeeded.
		public static async Task<bool> Run(string _session, MatchRulesetType? _ruleset, IMatchTicketService _tickets,
			Func<byte[], Task<bool>> _join, Action _failed, IIdentityTicketService _identities = null)
		{
			bool done = false;
			// No join is tried without a session name, a ruleset and a join delegate, and _failed
			// still runs in that case.
			if (!string.IsNullOrEmpty(_session) && _ruleset is MatchRulesetType ruleset && _join != null)
			{
				try
				{
					done = await NetworkManager.StartMultiplayerWithAuthority(_session, ruleset, _tickets, _join, _identities);
				}
				catch (Exception e)
				{
					// An exception is logged and treated as a failed join, so the task never
					// faults.
					UnityEngine.Debug.LogException(e);
					done = false;
				}
			}
			if (!done)
			{
				_failed?.Invoke();
			}
			return done;
		}
	}
}
