using System.Collections.Generic;
using Fusion;

namespace chronicle
{
	// Reading the match session properties a worker boots with: mode, ruleset,
	// start tier, map and match number.
	public static class SessionFilter
	{
		public const string MODE_KEY = "mode";
		public const string RULESET_KEY = "ruleset";
		// The map's registry key.
		public const string MAP_KEY = "map";
		public const string MATCH_NO_KEY = "matchNo";

		// True when `_properties` carries the given mode and ruleset (the start tier
		// too when given one for a Swift match). A session without the ruleset property
		// is read as the mode's default ruleset.
		public static bool Matches(IReadOnlyDictionary<string, SessionProperty> _properties,
			GameModeType _mode, MatchRulesetType _ruleset, SwiftStartingTier? _tier = null)
		{
			if (_properties == null) return false;
			if (!TryGetInt(_properties, MODE_KEY, out int mode) || mode != (int)_mode) return false;
			// The double cast lets a null default from DefaultFor stay null, which then matches no
			// ruleset.
			int? ruleset = TryGetInt(_properties, RULESET_KEY, out int rule)
				? rule
				: (int?)(byte?)MatchRulesetDescription.DefaultFor(_mode);
			if (ruleset != (byte)_ruleset)
				return false;

			// The tier is compared only for Swift; for other rulesets a given tier is ignored.
			if (_tier == null || _ruleset != MatchRulesetType.Swift) return true;
			return TierOf(_properties) == _tier;
		}

		// The loadout store scope a session is played under, from its mode, ruleset and
		// start tier; `null` when the mode is absent.
		public static string LoadoutScopeOf(IReadOnlyDictionary<string, SessionProperty> _properties)
		{
			if (_properties == null || !TryGetInt(_properties, MODE_KEY, out int mode)) return null;
			// Unlike RulesetOf, an absent ruleset is passed as null, not as the mode's default.
			MatchRulesetType? ruleset = TryGetInt(_properties, RULESET_KEY, out int rule) ? (MatchRulesetType)rule : (MatchRulesetType?)null;
			return LoadoutScope.For((GameModeType)mode, ruleset, TierOf(_properties));
		}

		// A Swift match's tier from its properties: the ruleset must be Swift, and a
		// missing or unrecognised tier value reads as Beginner.
		public static SwiftStartingTier? TierOf(IReadOnlyDictionary<string, SessionProperty> _properties)
		{
			if (RulesetOf(_properties) != MatchRulesetType.Swift) return null;
			if (!TryGetInt(_properties, "startTier", out int tier)) return SwiftStartingTier.Beginner;
			switch (tier)
			{
				case 2: return SwiftStartingTier.Veteran;
				case 3: return SwiftStartingTier.Expert;
				default: return SwiftStartingTier.Beginner;
			}
		}

		// A match's ruleset from its properties: the mode must be present; the
		// ruleset defaults to the mode's default one when the property is absent.
		public static MatchRulesetType? RulesetOf(IReadOnlyDictionary<string, SessionProperty> _properties)
		{
			if (_properties == null || !TryGetInt(_properties, MODE_KEY, out int mode)) return null;
			if (TryGetInt(_properties, RULESET_KEY, out int ruleset)) return (MatchRulesetType)ruleset;
			return MatchRulesetDescription.DefaultFor((GameModeType)mode);
		}

		// The mode, or `0` when absent.
		public static int GameTypeOf(IReadOnlyDictionary<string, SessionProperty> _properties)
		{
			return _properties != null && TryGetInt(_properties, MODE_KEY, out int mode) ? mode : 0;
		}

		// The map's registry key, or `null` when absent.
		public static string MapOf(IReadOnlyDictionary<string, SessionProperty> _properties)
		{
			return _properties != null && TryGetString(_properties, MAP_KEY, out string map) ? map : null;
		}

		// Which match of the region this session hosts, `1` when the key is absent
		public static int MatchNoOf(IReadOnlyDictionary<string, SessionProperty> _properties)
		{
			// Values below 2, including 0 and negatives, read as match 1.
			return _properties != null && TryGetInt(_properties, MATCH_NO_KEY, out int matchNo) && matchNo > 1 ? matchNo : 1;
		}

		private static bool TryGetInt(IReadOnlyDictionary<string, SessionProperty> _properties, string _key, out int _value)
		{
			_value = 0;
			// Only int-typed values count; a number stored under another type reads as absent.
			if (_properties.TryGetValue(_key, out var property) && property != null && property.PropertyValue is int v)
			{
				_value = v;
				return true;
			}
			return false;
		}

		private static bool TryGetString(IReadOnlyDictionary<string, SessionProperty> _properties, string _key, out string _value)
		{
			_value = null;
			return _properties.TryGetValue(_key, out var property) && property != null && (_value = property.PropertyValue as string) != null;
		}
	}
}
