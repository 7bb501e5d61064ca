using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	/// <summary>
	/// A per-use XP row: the use's positive perk rows - tag, perk, final
	/// amount - kept as a list so no reader parses text.
	/// </summary>
	public sealed class XpLogEntry
	{
		/// <summary>
		/// The list is held as given; XpLogBatch passes its own working list.
		/// </summary>
		public XpLogEntry( string _skillNameKey, float _total, IReadOnlyList<XpLogLine> _lines ) { skillNameKey = _skillNameKey; total = _total; lines = _lines; }

		public string skillNameKey { get; }

		public float total { get; }

		public IReadOnlyList<XpLogLine> lines { get; }
	}

	/// <summary>
	/// One ledger line of the use (XpTags): the perk and how much XP it
	/// collected.
	/// </summary>
	public readonly struct XpLogLine
	{
		/// <summary>
		/// perk is a key from XpTags.PerkOf, never NO_PERK once it is logged.
		/// </summary>
		public XpLogLine( LedgerTag _tag, int _perk, float _xp ) { tag = _tag; perk = _perk; xp = _xp; }

		public readonly LedgerTag tag;

		public readonly int perk;

		public readonly float xp;
	}
}
