using System;
using System.Collections.Generic;

namespace chronicle
{
	// Watches one player's perks for XP gains through a per-perk subscription.
	public sealed class ClientXpPerkWatch
	{
		/// <summary>
		/// Holds baselines per perk id, cleared on every re-attach.
		/// </summary>
		private readonly ClientXpGainTracker tracker = new ClientXpGainTracker();
		// Compared by identity, so the watch re-attaches whenever the dictionary is replaced.
		private Dictionary<int, PerkState> attached;
		private readonly List<(PerkState state, Action handler)> subscriptions = new List<(PerkState, Action)>();
		private readonly List<(int perk, float xp)> pending = new List<(int, float)>();

		public bool IsAttachedTo(Dictionary<int, PerkState> _perks)
		{
			return _perks != null && ReferenceEquals(_perks, attached);
		}

		public void Attach(Dictionary<int, PerkState> _perks)
		{
			// Unsubscribes from any previous dictionary first, so handlers never stack.
			Reset();

			if (_perks == null)
				return;

			attached = _perks;

			foreach (PerkState _state in _perks.Values)
			{
				// Each handler reads its own perk at the time it fires, after level and XP have
				// changed.
				PerkState _captured = _state;
				PerkDefinition _def = _state.definition;
				Func<int, float> _xpToLeave = l => _def.GetRequiredXP(l);

				// Records the current level and XP as the baseline, so the first gain counts.
				tracker.Observe(_state.id, _state.level, _state.currentXP, _xpToLeave);

				Action _handler = () =>
				{
					float _gain = tracker.Observe(_captured.id, _captured.level, _captured.currentXP, _xpToLeave);

					if (_gain > 0f)
						pending.Add((_captured.id, _gain));
				};

				_state.onXPGain += _handler;
				subscriptions.Add((_state, _handler));
			}
		}

		public List<(int perk, float xp)> Drain()
		{
			// A copy is returned so the caller holds it after pending is cleared.
			List<(int perk, float xp)> _drained = new List<(int, float)>(pending);
			pending.Clear();
			return _drained;
		}

		public void Reset()
		{
			// Handlers are removed with the same delegate instances that were added.
			foreach ((PerkState _state, Action _handler) in subscriptions)
				_state.onXPGain -= _handler;

			subscriptions.Clear();
			pending.Clear();
			tracker.Reset();
			attached = null;
		}
	}
}
