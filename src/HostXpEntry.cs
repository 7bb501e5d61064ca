/*
 * Immutable per-player record of identity, session, XP token and perk snapshots, set once in the
 * constructor; Label and ToString give the same display text.
 */
using System.Collections.Generic;

namespace chronicle
{
	public sealed class HostXpEntry
	{
		public int PlayerId { get; }
		public string UserId { get; }
		public string Name { get; }
		public string Session { get; }
		public string XpToken { get; }
		public IReadOnlyDictionary<int, PerkState> Perks { get; }
		public IReadOnlyDictionary<int, PerkSave> PreGating { get; }

		/// <summary>
		/// Ids over 8 characters show only their first 8, so session S, name N and id abcdefghij
		/// give "S N (abcdefgh)".
		/// </summary>
		public string Label => Session + " " + Name + " (" + (UserId.Length > 8 ? UserId.Substring(0, 8) : UserId) + ")";

		public HostXpEntry(int _playerId, string _userId, string _name, string _session, string _xpToken, IReadOnlyDictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _preGating = null)
		{
			PlayerId = _playerId;
			UserId = _userId;
			Name = _name;
			Session = _session;
			XpToken = _xpToken;
			Perks = _perks;
			PreGating = _preGating;
		}

		public override string ToString()
		{
			return Label;
		}
	}
}
