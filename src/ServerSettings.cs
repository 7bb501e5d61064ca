using System;
using System.Collections.Generic;
using System.Globalization;

namespace chronicle
{
	// The configuration of the headless server worker: read from the environment and
	// from `-key value` program args, where a value given as an arg wins over the
	// environment.
	// Pool mode: no ASSIGN_* field is set, and the worker needs API_URL, SERVER_ID,
	// POOL_ID and a public address.
	// Assignment mode: the ASSIGN_* fields name one fixed advert, which must parse whole.
	// A half-filled or invalid configuration refuses to parse rather than guess.
	public sealed class ServerSettings
	{
		public const string DEFAULT_REGION = "eu";
		public const ushort DEFAULT_PORT = 27015;
		public const string DEFAULT_ALLOWED_RULESETS = "season,progression";
		public const string DEFAULT_ALIVE_FILE = "/tmp/chronicle-alive";

		// ASSIGN_* bounds: min_players 2..8, capacity min_players..8, fill_seconds 5..120,
		// match_seconds 60..3600. An advert outside them is refused at startup.
		public const int DEFAULT_MIN_PLAYERS = 2;
		public const int DEFAULT_CAPACITY = 8;
		public const int DEFAULT_FILL_SECONDS = 20;
		public const int DEFAULT_MATCH_SECONDS = 600;
		public const int MAX_CAPACITY = 8;
		public const int MIN_PLAYERS_FLOOR = 2;
		public const int FILL_SECONDS_MIN = 5;
		public const int FILL_SECONDS_MAX = 120;
		public const int MATCH_SECONDS_MIN = 60;
		public const int MATCH_SECONDS_MAX = 3600;

		// The longest session name.
		public const int SESSION_MAX_LENGTH = 64;

		public string apiUrl;
		public string poolId;
		public string serverId;
		public string region;
		public string publicHost;
		public string publicIp;         // the address fixed by PUBLIC_IP; null if using the host name
		public string publicIpOverride; // raw PUBLIC_IP
		public string logLevel;
		public ushort port;
		public ushort publicPort;
		public IReadOnlyList<MatchRulesetType> allowedRulesets;
		public string aliveFile;
		public ServerAssignment assignment;   // the fixed advert; null in pool mode

		// True when this worker has no fixed assignment and takes its work from the pool.
		public bool UsesPool
		{
			get { return assignment == null; }
		}

		// Parse the environment variable map plus raw program args into `_settings`;
		// `_error` names the problem when the configuration is unusable.
		public static bool TryParse(IReadOnlyDictionary<string, string> _env, string[] _args,
			out ServerSettings _settings, out string _error)
		{
			_settings = null;
			var source = new Source(_env, _args);
			var settings = new ServerSettings
			{
				apiUrl = source.Optional("API_URL"),
				poolId = source.Optional("POOL_ID"),
				serverId = source.Optional("SERVER_ID"),
				region = source.Optional("REGION") ?? DEFAULT_REGION,
				publicHost = source.Optional("PUBLIC_HOST"),
				publicIpOverride = source.Optional("PUBLIC_IP"),
				logLevel = source.Optional("LOG_LEVEL"),
				aliveFile = source.Optional("ALIVE_FILE") ?? DEFAULT_ALIVE_FILE,
			};
			if (settings.publicIpOverride != null && !PublicAddress.IsIPv4Literal(settings.publicIpOverride))
			{
				_error = ErrorFor("PUBLIC_IP", settings.publicIpOverride, "must be an IPv4 address; use PUBLIC_HOST for a name");
				return false;
			}
			// PUBLIC_IP has passed the IPv4 check above, so publicIp is either null or a literal
			// address; PoolProblem then accepts it in place of PUBLIC_HOST.
			settings.publicIp = settings.publicIpOverride;
			if (!TryPort(source, "PORT", DEFAULT_PORT, out settings.port, out _error)) return false;
			// PUBLIC_PORT defaults to the already parsed PORT, so PORT must be read first: with
			// only PORT=7777 set, both ports are 7777.
			if (!TryPort(source, "PUBLIC_PORT", settings.port, out settings.publicPort, out _error)) return false;
			// The allowed list is parsed before the assignment because ASSIGN_RULESET is checked
			// against it.
			if (!TryAllowedRulesets(source, out var allowed, out _error)) return false;
			settings.allowedRulesets = allowed;

			// The assignment fields, only when the source actually named one: a pool worker has none,
			// and assignment mode refuses ones it can't fully parse rather than run a half one.
			var fields = new Dictionary<string, string>();
			bool named = false;
			// Get rather than Optional, so any non-blank ASSIGN_* key switches on assignment mode
			// and the whole advert must then parse; a lone ASSIGN_CAPACITY=4 fails on
			// ASSIGN_SESSION.
			foreach (string key in ASSIGNMENT_KEYS)
			{
				fields[key] = source.Get(key);
				if (!string.IsNullOrWhiteSpace(fields[key])) named = true;
			}
			if (named && !TryAssignmentFrom(fields, allowed, out settings.assignment, out _error))
			{
				return false;
			}

			// Runs last, after the assignment is known, because the pool requirements apply only
			// when no assignment was named.
			_error = PoolProblem(settings);
			if (_error != null) return false;
			_settings = settings;
			return true;
		}

		// Parse the process environment and command line; `_error` names the problem when invalid
		public static ServerSettings FromProcess(out string _error)
		{
			var env = new Dictionary<string, string>();
			foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
			{
				env[(string)entry.Key] = (string)entry.Value;
			}
			// On failure TryParse leaves settings null, so the returned value alone tells success.
			TryParse(env, Environment.GetCommandLineArgs(), out var settings, out _error);
			return settings; // null ⇒ invalid, `_error` says which field and why
		}

		/// <summary>
		/// Discards the error text; callers get only null on an invalid configuration.
		/// </summary>
		public static ServerSettings FromProcess()
		{
			return FromProcess(out _);
		}

		// One line naming a parse failure's field and value; a value under a key
		// containing SECRET is redacted
		public static string ErrorFor(string _key, string _value, string _why = "invalid value")
		{
			string error = _key + ": " + _why;
			if (_value == null) return error;
			// The redaction check needs a key, and a null value skips the value part entirely, so
			// required-field errors never print a value.
			if (_key != null && _key.IndexOf("SECRET", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return error + " (value redacted)";
			}
			// CR and LF are escaped so a value can never split the error across log lines.
			return error + " (got '" + _value.Replace("\r", "\\r").Replace("\n", "\\n") + "')";
		}

		// The pool-mode checks `TryParse` makes after every source is consumed; `null` when
		// the settings are usable.
		public static string PoolProblem(ServerSettings _s)
		{
			if (_s == null || !_s.UsesPool) return null;
			if (_s.apiUrl == null)
				return ErrorFor("API_URL", null, "required in pool mode");
			if (_s.serverId == null)
				return ErrorFor("SERVER_ID", null, "required in pool mode");
			if (_s.poolId == null)
				return ErrorFor("POOL_ID", null, "required in pool mode");
			if (_s.publicIp == null && _s.publicHost == null)
				return ErrorFor(
					"PUBLIC_HOST",
					null,
					"required in pool mode (or PUBLIC_IP as the override)");
			return null;
		}

		// `_fields` is an advert's keys, required or not; missing behaves the same as empty
		public static bool TryAssignmentFrom(IReadOnlyDictionary<string, string> _fields,
			IReadOnlyList<MatchRulesetType> _allowed, out ServerAssignment _a, out string _error)
		{
			var src = new Source(_fields, null);
			return TryAssignment(src, _allowed ?? Array.Empty<MatchRulesetType>(), out _a, out _error);
		}

		// A port 1..65535, or `_default` when unset
		private static bool TryPort(Source _src, string _key, ushort _default, out ushort _port, out string _error)
		{
			_port = _default;
			_error = null;
			string raw = _src.Optional(_key);
			if (raw == null) return true;
			// NumberStyles.None in TryInt refuses signs, spaces and separators, so "-1", "+80" and
			// "1,000" all fail here rather than wrap into a ushort.
			if (!TryInt(raw, out int value) || value < 1 || value > 65535)
			{
				_error = ErrorFor(_key, raw, "must be a port 1..65535");
				return false;
			}
			_port = (ushort)value;
			return true;
		}

		// The comma-separated rulesets this worker may run; only season and progression are accepted
		private static bool TryAllowedRulesets(Source _src, out List<MatchRulesetType> _allowed, out string _error)
		{
			_allowed = new List<MatchRulesetType>();
			_error = null;
			string raw = _src.Optional("ALLOWED_RULESETS") ?? DEFAULT_ALLOWED_RULESETS;
			// Empty entries are skipped, so "season,,progression" or a trailing comma is accepted;
			// duplicates are kept once.
			foreach (string part in raw.Split(','))
			{
				string name = part.Trim();
				if (name.Length == 0) continue;
				if (!TryRuleset(name, out var ruleset))
				{
					_error = ErrorFor("ALLOWED_RULESETS", raw, "may only list season and progression");
					return false;
				}
				if (!_allowed.Contains(ruleset)) _allowed.Add(ruleset);
			}
			// A value of only commas or spaces would otherwise leave the worker able to run
			// nothing.
			if (_allowed.Count == 0)
			{
				_error = ErrorFor("ALLOWED_RULESETS", raw, "lists no ruleset");
				return false;
			}
			return true;
		}

		private static bool TryAssignment(Source _src, IReadOnlyList<MatchRulesetType> _allowed,
			out ServerAssignment _a, out string _error)
		{
			_a = null;
			var assignment = new ServerAssignment();
			// Get, not Optional: the session name is not trimmed, so padding makes IsSessionName
			// refuse it instead of silently naming another session.
			assignment.sessionName = _src.Get("ASSIGN_SESSION");
			if (string.IsNullOrEmpty(assignment.sessionName))
			{
				_error = ErrorFor("ASSIGN_SESSION", null, "required");
				return false;
			}
			if (!IsSessionName(assignment.sessionName))
			{
				_error = ErrorFor("ASSIGN_SESSION", assignment.sessionName,
					string.Format("must be 1..{0} of A-Z a-z 0-9 _ -", SESSION_MAX_LENGTH));
				return false;
			}
			string ruleset = _src.Optional("ASSIGN_RULESET");
			if (ruleset == null)
			{
				_error = ErrorFor("ASSIGN_RULESET", null, "required");
				return false;
			}
			if (!TryRuleset(ruleset, out assignment.ruleset) || !Contains(_allowed, assignment.ruleset))
			{
				_error = ErrorFor("ASSIGN_RULESET", ruleset, "is not an allowed ruleset");
				return false;
			}
			string mode = _src.Optional("ASSIGN_MODE");
			if (mode == null)
			{
				_error = ErrorFor("ASSIGN_MODE", null, "required");
				return false;
			}
			// The map is read before the mode is resolved because TryModeAndMap checks both
			// together.
			assignment.map = _src.Optional("ASSIGN_MAP");
			if (assignment.map == null)
			{
				_error = ErrorFor("ASSIGN_MAP", null, "required");
				return false;
			}
			if (!TryModeAndMap(mode, assignment.map, out assignment.mode, out _error)) return false;
			if (!TryRange(_src, "ASSIGN_MIN_PLAYERS", DEFAULT_MIN_PLAYERS, MIN_PLAYERS_FLOOR, MAX_CAPACITY,
				out assignment.minPlayers, out _error)) return false;
			// Capacity's lower bound is the just parsed minPlayers, so minimum players must be
			// parsed first; min 4 with capacity 3 is refused.
			if (!TryRange(_src, "ASSIGN_CAPACITY", DEFAULT_CAPACITY, assignment.minPlayers, MAX_CAPACITY,
				out assignment.capacity, out _error)) return false;
			if (!TryRange(_src, "ASSIGN_FILL_SECONDS", DEFAULT_FILL_SECONDS, FILL_SECONDS_MIN, FILL_SECONDS_MAX,
				out assignment.fillSeconds, out _error)) return false;
			if (!TryRange(_src, "ASSIGN_MATCH_SECONDS", DEFAULT_MATCH_SECONDS, MATCH_SECONDS_MIN, MATCH_SECONDS_MAX,
				out assignment.matchSeconds, out _error)) return false;
			_a = assignment;
			return true;
		}

		// The named game mode, and the map must be one of that mode's maps
		private static bool TryModeAndMap(string _mode, string _map, out GameModeType _type, out string _error)
		{
			// Singleplayer is only the placeholder out value; the loop never matches it, so an
			// advert can't name it.
			_type = GameModeType.Singleplayer;
			_error = null;
			bool found = false;
			foreach (GameModeType type in Enum.GetValues(typeof(GameModeType)))
			{
				if (type != GameModeType.Singleplayer && string.Equals(type.ToString(), _mode, StringComparison.OrdinalIgnoreCase))
				{
					_type = type;
					found = true;
				}
			}
			Dictionary<GameModeType, GameModeDescription> modes;
			try
			{
				// The registry access is guarded; any exception it throws becomes a parse error
				// instead of escaping TryParse.
				modes = GameModeDescription.modes;
			}
			catch (Exception)
			{
				_error = ErrorFor("ASSIGN_MAP", _map, "cannot be checked: the game mode registry is not loaded");
				return false;
			}
			// A mode that parses but has no registry entry is reported as unknown, the same as a
			// misspelt one.
			if (!found || !modes.TryGetValue(_type, out var description))
			{
				_error = ErrorFor("ASSIGN_MODE", _mode, "is not a known game mode");
				return false;
			}
			foreach (GameModeMap map in description.maps)
			{
				// Scene names compare exactly, case included, unlike the mode name.
				if (map != null && map.sceneName == _map) return true;
			}
			_error = ErrorFor("ASSIGN_MAP", _map, "is not a map of " + _mode);
			return false;
		}

		// An integer within `_min`..`_max`, or `_default` when unset
		private static bool TryRange(Source _src, string _key, int _default, int _min, int _max,
			out int _value, out string _error)
		{
			_value = _default;
			_error = null;
			string raw = _src.Optional(_key);
			if (raw != null && !TryInt(raw, out _value))
			{
				// int.MinValue is below every bound, so an unparsable value falls into the range
				// error below with the raw text shown.
				_value = int.MinValue;
			}
			if (_value < _min || _value > _max)
			{
				// When unset, the error shows the default, which can be out of range when _min is
				// raised above it, as minPlayers can do for capacity.
				_error = ErrorFor(_key, raw ?? _default.ToString(CultureInfo.InvariantCulture),
					string.Format("must be {0}..{1}", _min, _max));
				return false;
			}
			return true;
		}

		// Season or Progression by their API name
		private static bool TryRuleset(string _name, out MatchRulesetType _ruleset)
		{
			foreach (MatchRulesetType ruleset in Enum.GetValues(typeof(MatchRulesetType)))
			{
				if (ruleset != MatchRulesetType.Season && ruleset != MatchRulesetType.Progression) continue;
				if (string.Equals(ApiRuleset.Of(ruleset), _name.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					_ruleset = ruleset;
					return true;
				}
			}
			_ruleset = default(MatchRulesetType);
			return false;
		}

		// 1..SESSION_MAX_LENGTH of A-Z a-z 0-9 _ -
		public static bool IsSessionName(string _name)
		{
			if (_name == null || _name.Length == 0 || _name.Length > SESSION_MAX_LENGTH) return false;
			foreach (char c in _name)
			{
				bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
				if (!ok) return false;
			}
			return true;
		}

		private static bool Contains(IReadOnlyList<MatchRulesetType> _list, MatchRulesetType _r)
		{
			for (int i = 0; i < _list.Count; i++)
			{
				if (_list[i] == _r) return true;
			}
			return false;
		}

		private static bool TryInt(string _raw, out int _value)
		{
			return int.TryParse(_raw, NumberStyles.None, CultureInfo.InvariantCulture, out _value);
		}

		// The advert fields the worker reads from a source; a source with none of them set is pool mode
		private static readonly string[] ASSIGNMENT_KEYS = new string[]
		{
			"ASSIGN_SESSION", "ASSIGN_RULESET", "ASSIGN_MODE", "ASSIGN_MAP",
			"ASSIGN_MIN_PLAYERS", "ASSIGN_CAPACITY", "ASSIGN_FILL_SECONDS", "ASSIGN_MATCH_SECONDS",
		};

		// A key reader over the environment variable map and program args
		private sealed class Source
		{
			private readonly IReadOnlyDictionary<string, string> env;
			private readonly string[] args;

			public Source(IReadOnlyDictionary<string, string> _env, string[] _args)
			{
				env = _env ?? new Dictionary<string, string>();
				args = _args ?? Array.Empty<string>();
			}

			// A `-key value` pair; the last occurrence wins, and beats the environment.
			public string Get(string _key)
			{
				// A key maps to a lower-case dashed flag, e.g. ASSIGN_MIN_PLAYERS becomes
				// -assign-min-players, matched case-insensitively.
				string flag = "-" + _key.ToLowerInvariant().Replace('_', '-');
				string val = null;
				// Stops one short of the end, so a flag given as the last arg, with no value after
				// it, is ignored.
				for (int i = 0; i + 1 < args.Length; i++)
				{
					if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
					{
						val = args[i + 1];
					}
				}
				// A flag's value beats the environment even when blank; Optional then reads it as
				// unset, without falling back to the environment.
				return val ?? EnvOnly(_key);
			}

			// `null` when unset or whitespace: trimmed, so launcher padding can't read as a value
			public string Optional(string _key)
			{
				string raw = Get(_key);
				return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
			}

			// The environment alone
			public string EnvOnly(string _key)
			{
				return env.TryGetValue(_key, out var raw) ? raw : null;
			}
		}
	}
}
