using System.Collections.Generic;

namespace chronicle
{
	// The per-match record of which accounts played, kept so their progress can be
	// written back once the match resolves.
	public sealed class HostXpLedger
	{
		/// <summary>
		/// Keyed by player id, so registering the same player again replaces the earlier entry.
		/// </summary>
		private readonly Dictionary<int, HostXpEntry> entries = new Dictionary<int, HostXpEntry>();

		public int Pending => entries.Count;

		// A ruleset that does not admit play through the API and a ruleset that blocks
		// XP both mean the progress is not written.
		public static bool Saves(MatchRulesetType? _ruleset)
		{
			return MatchRulesetDescription.AdmitsThroughApi(_ruleset)
			    && MatchRulesetDescription.GrantsXP(_ruleset);
		}

		public bool Register(int _playerId, string _userId, string _name, string _xpToken, IReadOnlyDictionary<int, PerkState> _perks, string _session, MatchRulesetType? _ruleset, IReadOnlyDictionary<int, PerkSave> _preGating = null)
		{
			// Entries missing the token, user id or session are never stored, since they could not
			// be written.
			if (string.IsNullOrEmpty(_xpToken) || string.IsNullOrEmpty(_userId) || string.IsNullOrEmpty(_session))
				return false;

			if (!Saves(_ruleset))
				return false;

			entries[_playerId] = new HostXpEntry(_playerId, _userId, _name, _session, _xpToken, _perks, _preGating);
			return true;
		}

		public bool Has(int _playerId)
		{
			return entries.ContainsKey(_playerId);
		}

		public HostXpEntry Take(int _playerId)
		{
			if (!entries.TryGetValue(_playerId, out HostXpEntry _entry))
				return null;

			// Take removes the entry, so each player's progress is handed out once.
			entries.Remove(_playerId);
			return _entry;
		}

		public List<HostXpEntry> TakeAll()
		{
			// Returns a snapshot and empties the ledger, so a second call returns an empty list.
			List<HostXpEntry> _entries = new List<HostXpEntry>(entries.Values);
			entries.Clear();
			return _entries;
		}
	}
}
