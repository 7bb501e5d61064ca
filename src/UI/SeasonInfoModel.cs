/*
 * Turns a SeasonDetailData into the plain data that SeasonInfo renders. From derives the title, a
 * period key with formatted start and end dates, and a phase key measured against the given time.
 * It copies regions and modes only when the playlist has at least one named mode, while the change
 * log is copied whether or not there is a playlist. Texts travel as SeasonInfoText, which is
 * either a key whose values are resolved later or literal server text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace chronicle.UI {
	/// <summary>
	/// One of the window's lines of text: a translatable key with its values, or text the
	/// server wrote, carried out as it is.
	/// </summary>
	public readonly struct SeasonInfoText {
		public readonly string key;
		public readonly IReadOnlyDictionary<string, string> values;
		public readonly string plain;

		SeasonInfoText(string _key, IReadOnlyDictionary<string, string> _values, string _plain) {
			key = _key;
			values = _values;
			plain = _plain;
		}

		public static SeasonInfoText Key(string _key, IReadOnlyDictionary<string, string> _values = null) {
			return new SeasonInfoText(_key, _values, null);
		}

		public static SeasonInfoText Plain(string _text) {
			// A null text becomes empty, so Resolve on a plain value never returns null.
			return new SeasonInfoText(null, null, _text ?? "");
		}

		/// <summary>
		/// Depends only on key; values made through Plain are never keys.
		/// </summary>
		public bool IsKey => key != null;

		public string Resolve() {
			return key != null ? MatchmakingLobby.Text(key, values) : (plain ?? "");
		}
	}

	public sealed class SeasonInfoRule {
		public string labelKey;
		public SeasonInfoText value;
	}

	public sealed class SeasonInfoMode {
		public string mode;
		public SeasonInfoText name;
		public List<SeasonInfoText> maps = new List<SeasonInfoText>();
		public List<SeasonInfoRule> rules = new List<SeasonInfoRule>();
	}

	public sealed class SeasonInfoLogLine {
		public string date;
		public string text;
	}

	/// <summary>
	/// What the window shows, taken apart and put together again. A season with no playlist
	/// is a season that still shows its name, its period and its state; the playlist and the
	/// change log are optional sections.
	/// </summary>
	public sealed class SeasonInfoModel {
		public string seasonId;
		public string title;
		public SeasonInfoText period;
		/// <summary>A translatable key saying whether the season is coming, running or over.</summary>
		public string phaseKey;
		public bool hasPlaylist;
		public List<string> regions = new List<string>();
		public List<SeasonInfoMode> modes = new List<SeasonInfoMode>();
		public List<SeasonInfoLogLine> log = new List<SeasonInfoLogLine>();

		public static SeasonInfoModel From(SeasonDetailData _season, double _now) {
			if (_season == null) {
				return null;
			}

			// Title falls back to seasonId, then to empty. Phase example with startsAt 100 and
			// endsAt 200: now 50 gives upcoming, now 150 running, now 200 past.
			SeasonInfoModel _model = new SeasonInfoModel {
				seasonId = _season.seasonId,
				title = string.IsNullOrEmpty(_season.name) ? (_season.seasonId ?? "") : _season.name,
				// The season ends on its last second, not on the next day below.
				period = SeasonInfoText.Key("general.seasonInfo.period", new Dictionary<string, string> {
					{ "from", Date(_season.startsAt) },
					{ "to", Date(_season.endsAt - 1) },
				}),
				phaseKey = _season.startsAt > _now ? "general.seasonInfo.phase.upcoming"
					: (_now < _season.endsAt ? "general.seasonInfo.phase.running" : "general.seasonInfo.phase.past")
			};

			PlaylistData _playlist = _season.playlist;
			// Needs a non-null modes list holding at least one entry with a non-empty mode; a
			// playlist with only regions counts as none, and its regions are not copied.
			_model.hasPlaylist = _playlist != null && _playlist.modes != null &&
				_playlist.modes.Exists((PlaylistModeData _x) => _x != null && !string.IsNullOrEmpty(_x.mode));
			if (_model.hasPlaylist) {
				if (_playlist.regions != null) {
					foreach (string _region in _playlist.regions) {
						if (!string.IsNullOrEmpty(_region)) {
							_model.regions.Add(_region);
						}
					}
				}
				// Uses the same filter as the Exists check above, so modes is non-empty whenever
				// hasPlaylist is true.
				foreach (PlaylistModeData _mode in _playlist.modes) {
					if (_mode != null && !string.IsNullOrEmpty(_mode.mode)) {
						_model.modes.Add(ModeOf(_mode));
					}
				}
			}

			// Null entries are skipped and a null change text becomes empty.
			if (_season.playlistLog != null) {
				foreach (PlaylistChangeData _change in _season.playlistLog) {
					if (_change != null) {
						_model.log.Add(new SeasonInfoLogLine { date = LogDate(_change.at), text = _change.change ?? "" });
					}
				}
			}

			return _model;
		}

		public static string Date(double _seconds) {
			// Fractional seconds are floored first, e.g. 86399.9 becomes 86399, so the shown day
			// is the one the instant falls in.
			return MatchmakingLobby.DayText(DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(_seconds)), true);
		}

		public static string LogDate(double _seconds) {
			// Invariant year-month-day in UTC, e.g. 0 gives "1970-01-01".
			return DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(_seconds)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		public static string Duration(double _seconds) {
			// Rounds half away from zero and clamps negatives to 0, then formats as minutes and
			// two-digit seconds: 125.5 gives 126 and "2:06", 3600 gives "60:00".
			long _rounded = Math.Max(0, (long)Math.Round(_seconds, MidpointRounding.AwayFromZero));
			return (_rounded / 60).ToString(CultureInfo.InvariantCulture) + ":" + (_rounded % 60).ToString("00", CultureInfo.InvariantCulture);
		}

		static string Number(double _value) {
			// Up to three decimals with trailing zeros dropped: 4 gives "4", 2.5 gives "2.5",
			// 1.23456 gives "1.235".
			return _value.ToString("0.###", CultureInfo.InvariantCulture);
		}

		static SeasonInfoMode ModeOf(PlaylistModeData _mode) {
			// A null key means no translated name, so the raw mode id is shown as plain text.
			string _key = MatchmakingLobby.ModeNameKey(_mode.mode);
			SeasonInfoMode _out = new SeasonInfoMode {
				mode = _mode.mode,
				name = _key != null ? SeasonInfoText.Key(_key) : SeasonInfoText.Plain(_mode.mode)
			};

			if (_mode.maps != null) {
				foreach (string _map in _mode.maps) {
					if (!string.IsNullOrEmpty(_map)) {
						// Known maps become translatable keys, others keep their raw name; empty
						// entries are skipped.
						_out.maps.Add(MatchmakingLobby.MapKnown(_map)
							? SeasonInfoText.Key(MatchmakingLobby.MapNameKey(_map))
							: SeasonInfoText.Plain(_map));
					}
				}
			}

			PlaylistModeData.Rules _rules = _mode.rules;
			if (_rules != null) {
				// When rules exist, all four are added in this fixed order; only the fill time is
				// a key, filled with its number under "n".
				_out.rules.Add(new SeasonInfoRule { labelKey = "general.seasonInfo.rule.minPlayers", value = SeasonInfoText.Plain(Number(_rules.minPlayers)) });
				_out.rules.Add(new SeasonInfoRule { labelKey = "general.seasonInfo.rule.capacity", value = SeasonInfoText.Plain(Number(_rules.capacity)) });
				_out.rules.Add(new SeasonInfoRule { labelKey = "general.seasonInfo.rule.fillSeconds",
					value = SeasonInfoText.Key("general.seasonInfo.seconds", new Dictionary<string, string> { { "n", Number(_rules.fillSeconds) } }) });
				_out.rules.Add(new SeasonInfoRule { labelKey = "general.seasonInfo.rule.matchSeconds", value = SeasonInfoText.Plain(Duration(_rules.matchSeconds)) });
			}

			return _out;
		}
	}
}
