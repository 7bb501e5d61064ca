using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	public readonly struct CombatLogLine
	{
		public readonly CombatLogText text;
		public readonly Color color;

		public CombatLogLine( CombatLogText _text, Color _color )
		{
			text = _text;
			color = _color;
		}
	}

	/// <summary>
	/// The raw-domain view a later panel renders: a markup header plus optional indented lines.
	/// repeats and sequence are here because the log folds same-key repeats into one entry.
	/// </summary>
	public sealed class CombatLogEntry
	{
		/// <summary>
		/// Shared empty array so entries without lines allocate nothing.
		/// </summary>
		private static readonly CombatLogLine[] NO_LINES = new CombatLogLine[0];

		public CombatLogEntry( CombatLogTab _tab, float _time, CombatLogText _header,
			IReadOnlyList<CombatLogLine> _lines = null, Color? _accent = null, string _foldKey = null )
		{
			tab = _tab;
			time = _time;
			header = _header;
			lines = _lines ?? NO_LINES;
			accent = _accent;
			foldKey = _foldKey;
		}

		public CombatLogTab tab { get; }

		/// last repeated-attempt time while folded; creation time if never repeated
		public float time { get; internal set; }

		public CombatLogText header { get; internal set; }

		public IReadOnlyList<CombatLogLine> lines { get; }

		/// attempt count only, never damage; one means the entry has not been repeated
		public int repeats { get; internal set; } = 1;

		/// null keeps a producer's styling; a failure sets the prompt tier colour here
		public Color? accent { get; }

		/// entries with the same key fold into one while repeated within the fold window; null never folds
		public string foldKey { get; }

		/// monotonic render identity; also orders entries when tabs merge chronologically
		public long sequence { get; internal set; }
	}
}
