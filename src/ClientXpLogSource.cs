using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	// XP earned is logged on the client rather than the host. Gains for one perk that
	// land within a short window are summed into a single line.
	public sealed class ClientXpLogSource : ICombatLogSource
	{
		private readonly ClientXpPerkWatch watch = new ClientXpPerkWatch();
		private readonly ClientXpGainBatch batch = new ClientXpGainBatch();

		public void Poll(CombatLogContext _context)
		{
			UnitPlayer _player = _context.player;

			// Nothing is watched without a player, or where this side holds state authority.
			bool _skip = _player == null || _player.Object == null || _player.Object.HasStateAuthority;

			Step(_skip ? null : _player.perksDict, _context.log, _context.now);
		}

		// Split from Poll so the attach / detach logic is reachable without a loaded scene.
		public void Step(Dictionary<int, PerkState> _perks, CombatLog _log, float _now)
		{
			if (_perks == null)
			{
				Reset();
				return;
			}

			// A replaced perk dictionary drops the old subscriptions and baselines before the new
			// ones attach.
			if (!watch.IsAttachedTo(_perks))
				watch.Attach(_perks);

			foreach ((int _perk, float _xp) in watch.Drain())
				batch.Add(_perk, _xp, _now);

			// Without a log gains still batch, and are written once a log is present.
			if (_log == null)
				return;

			foreach ((int _perk, float _xp) in batch.Flush(_now))
			{
				CombatLogLine _line = CombatLogFormat.XpLine(_perk, _xp);

				_log.Add(new CombatLogEntry(CombatLogTab.Xp, _now, _line.text, null, _line.color, null));
			}
		}

		public void Reset()
		{
			watch.Reset();
			batch.Clear();
		}
	}
}
