using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	// The match-progress write body, kept free of Unity so the bounds can be exercised
	// without a scene.
	public sealed class MatchProgressPayload
	{
		public string userId;
		public string session;

		/// <summary>
		/// Keys are perk ids as invariant-culture strings, matching the JSON object keys.
		/// </summary>
		public readonly Dictionary<string, ProgressData> perks = new Dictionary<string, ProgressData>();
		// Match-scoped counters by string id.
		public readonly Dictionary<string, double> counters = new Dictionary<string, double>();

		// Counters are clamped on the way out rather than left to make the whole write fail.
		public const double MAX_COUNTER = 1e12;
		public const int MAX_COUNTER_NAMES = 64;

		// Perks that never moved are left out. An empty set still produces a body.
		public static MatchProgressPayload Build(string _userId, string _session, IReadOnlyDictionary<int, PerkState> _perks)
		{
			MatchProgressPayload _payload = new MatchProgressPayload { userId = _userId, session = _session };

			if (_perks == null)
				return _payload;

			foreach (KeyValuePair<int, PerkState> _entry in _perks)
			{
				PerkState _perk = _entry.Value;

				if (_perk == null)
					continue;

				// Negative levels are sent as zero.
				int _level = Math.Max(0, _perk.level);
				float _xp = SafeXp(_perk.currentXP);

				// Level 0 with no XP is a perk that never moved, and sending it would claim
				// a row the player never earned.
				if (_level <= 0 && _xp <= 0f)
					continue;

				_payload.perks[_entry.Key.ToString(CultureInfo.InvariantCulture)] = new ProgressData { level = _level, xp = _xp };
			}

			return _payload;
		}

		public static MatchProgressPayload Build(string _userId, string _session, IReadOnlyDictionary<int, PerkState> _perks, LifetimeCounters _counters)
		{
			MatchProgressPayload _payload = Build(_userId, _session, _perks);

			if (_counters == null)
				return _payload;

			// Only finite, positive counters are sent, capped in number and size.
			foreach (KeyValuePair<string, double> _entry in _counters.NamedChanged())
			{
				double _value = _entry.Value;

				if (double.IsNaN(_value) || double.IsInfinity(_value) || _value <= 0d)
					continue;

				// Once 64 names are present, later counters are dropped, not merged.
				if (_payload.counters.Count >= MAX_COUNTER_NAMES)
					break;

				// A counter of 5e12 is sent as 1e12.
				_payload.counters[_entry.Key] = Math.Min(_value, MAX_COUNTER);
			}

			return _payload;
		}

		// Pre-gating perks ride along when a casting class has just stripped the account's
		// own perk rows at match start. A pre-gating entry replaces a runtime entry for
		// the same perk.
		public static MatchProgressPayload Build(string _userId, string _session, IReadOnlyDictionary<int, PerkState> _perks, LifetimeCounters _counters, IReadOnlyDictionary<int, PerkSave> _preGating)
		{
			// Built after the runtime perks so that pre-gating entries overwrite them on shared
			// keys.
			MatchProgressPayload _payload = Build(_userId, _session, _perks, _counters);

			if (_preGating == null)
				return _payload;

			foreach (KeyValuePair<int, PerkSave> _entry in _preGating)
			{
				int _level = Math.Max(0, _entry.Value.level);
				float _xp = SafeXp(_entry.Value.xp);

				// A pre-gating entry that is empty is skipped, leaving any runtime entry for that
				// perk in place.
				if (_level <= 0 && _xp <= 0f)
					continue;

				_payload.perks[_entry.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)] = new ProgressData { level = _level, xp = _xp };
			}

			return _payload;
		}

		// Without this a corrupted value would pass straight through.
		public static float SafeXp(float _xp)
		{
			if (float.IsNaN(_xp) || float.IsInfinity(_xp))
				return 0f;

			// Negative XP is sent as zero.
			return Math.Max(0f, _xp);
		}

		public JObject ToJson()
		{
			JObject _perks = new JObject();

			foreach (KeyValuePair<string, ProgressData> _entry in perks)
			{
				_perks[_entry.Key] = new JObject
				{
					["level"] = _entry.Value.level,
					["xp"] = _entry.Value.xp
				};
			}

			JObject _payload = new JObject
			{
				["userId"] = userId,
				["session"] = session,
				["perks"] = _perks
			};

			// Omitted rather than sent empty.
			if (counters.Count > 0)
			{
				JObject _counters = new JObject();

				foreach (KeyValuePair<string, double> _entry in counters)
					_counters[_entry.Key] = _entry.Value;

				_payload["counters"] = _counters;
			}

			return _payload;
		}
	}
}
