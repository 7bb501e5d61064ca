/*
 * Sums XP per perk into batches that open at the perk's first gain. Flush returns and drops each
 * batch once WINDOW seconds have passed since that gain, and Clear discards them unsent.
 */
using System.Collections.Generic;

namespace chronicle
{
	public sealed class ClientXpGainBatch
	{
		public const float WINDOW = 1f;

		private sealed class Open
		{
			public float start;
			public float total;
		}

		private readonly Dictionary<int, Open> open = new Dictionary<int, Open>();

		public void Add(int _perk, float _xp, float _now)
		{
			if (!open.TryGetValue(_perk, out Open _batch))
			{
				_batch = new Open { start = _now };
				open[_perk] = _batch;
			}

			_batch.total += _xp;
		}

		public List<(int perk, float xp)> Flush(float _now)
		{
			List<(int perk, float xp)> _ready = new List<(int, float)>();
			List<int> _done = null;

			foreach (KeyValuePair<int, Open> _entry in open)
			{
				// With WINDOW 1, a batch opened at 2.0 stays open at 2.9 and is released at 3.0.
				if (_now - _entry.Value.start < WINDOW)
					continue;

				_ready.Add((_entry.Key, _entry.Value.total));

				_done ??= new List<int>();
				_done.Add(_entry.Key);
			}

			if (_done != null)
			{
				foreach (int _key in _done)
					open.Remove(_key);
			}

			return _ready;
		}

		public void Clear()
		{
			open.Clear();
		}
	}
}
