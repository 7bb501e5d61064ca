using System;
using System.Collections.Generic;
using System.Globalization;
using EvraRex;
using UnityEngine;

namespace chronicle;

/// <summary>
/// The ladder's words. Pure strings, so the tests pin them. Every sentence is a committed key with a
/// one line English fallback: a reader sees a sentence quicker than a key.
/// </summary>
public static class RaceProgressText
{
	/// <summary>
	/// Pairs become the named placeholders the translated string fills; a repeated name keeps its
	/// last value.
	/// </summary>
	private static string T(string _key, string _fallback, params (string, string)[] _values)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>();
		foreach (var (key, value) in _values)
		{
			dictionary[key] = value;
		}
		return LabelManager.Translate(_key, dictionary, _fallback);
	}

	/// <summary>
	/// Floors for display. The 0.0001 nudge lets a sum such as 59.99999 read 60 instead of 59.
	/// </summary>
	public static string Number(float _minutes)
	{
		return Mathf.FloorToInt(_minutes + 0.0001f).ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A remaining amount rounds UP. Rounded down, "0 min left" shows while the race still waits:
	/// each hour just past the road's mark reads one minute short of it.
	/// </summary>
	public static string Remaining(float _minutes)
	{
		// Negative input reads 0. The small subtraction keeps an exact 120.00001 from reading 121,
		// so only a real fraction rounds up: 119.2 reads 120.
		return Mathf.CeilToInt(Mathf.Max(0f, _minutes) - 0.0001f).ToString(CultureInfo.InvariantCulture);
	}

	public static string Minutes(float _minutes)
	{
		string number = Number(_minutes);
		// Minutes are floored through Number, so the key and its fallback show the same whole
		// number.
		return T("general.race.minutes", number + " min", ("minutes", number));
	}

	/// <summary>The race's display name.</summary>
	public static string RaceName(CustomizableRace _race)
	{
		// Falls back to the enum name when the race has no label key.
		return LabelManager.Translate($"customize.race.{_race}", _race.ToString());
	}

	/// <summary>
	/// The root-level condition, "Elf level 5"; its progress line comes from the model.
	/// </summary>
	public static string Gate(CustomizableRace _race, int _level)
	{
		string text = RaceName(_race);
		return T("general.race.gate", text + " level " + _level, ("race", text), ("level", _level.ToString()));
	}

	/// <summary>A race's level out of its top level.</summary>
	public static string Level(int _level, int _max)
	{
		return T("general.research.rootLevel", $"Level {_level} / {_max}", ("level", _level.ToString()), ("max", _max.ToString()));
	}

	/// <summary>A race row: "Level 3 / 10 · 340 min".</summary>
	public static string ListLine(RaceEntryView _e)
	{
		string text = Number(_e.totalMinutes);
		return T("general.race.listLine", $"Level {_e.level} / {_e.maxLevel} · {text} min", ("level", _e.level.ToString()), ("max", _e.maxLevel.ToString()), ("minutes", text));
	}

	/// <summary>The root road's next step; an awakened race says so once.</summary>
	public static string RootToNext(RaceLadderView _l)
	{
		// At or past the top level there is no next line to show.
		if (_l.level >= _l.maxLevel)
		{
			return T("general.race.awakened", "Awakened");
		}
		string text = Number(_l.minutesInLevel);
		string text2 = Number(_l.minutesForLevel);
		string text3 = (_l.level + 1).ToString();
		return T("general.race.toNext", text + " / " + text2 + " min to level " + text3, ("have", text), ("need", text2), ("level", text3));
	}

	/// <summary>Root XP since level one, against the awakening line. 09-04.</summary>
	public static string Played(RaceLadderView _l)
	{
		string text = Number(_l.totalMinutes);
		string text2 = Number(_l.awakeningMinutes);
		return T("general.race.playedValue", text + " / " + text2 + " min", ("have", text), ("total", text2));
	}

	/// <summary>The awakening row's side note while minutes remain.</summary>
	public static string AwakensIn(RaceLadderView _l)
	{
		// Clamped so a total past the awakening line reads 0 min.
		return Minutes(Mathf.Max(0f, _l.awakeningMinutes - _l.totalMinutes));
	}

	/// <summary>"from 160 min · 120 min to go".</summary>
	public static string OpensAt(RaceNodeView _n)
	{
		string text = Number(_n.gateMinutes);
		string text2 = Remaining(_n.minutesToGate);
		return T("general.race.opensAt", "from " + text + " min · " + text2 + " min to go", ("minutes", text), ("left", text2));
	}

	/// <summary>A deed's condition with its own progress when it has one.</summary>
	public static string ConditionLine(RaceConditionView _c)
	{
		// A row with no condition yields an empty line.
		if (_c == null)
		{
			return "";
		}
		// No progress text means the condition has nothing to count, so the bare sentence stands.
		if (string.IsNullOrEmpty(_c.progress))
		{
			return _c.text;
		}
		return T("general.race.condLine", _c.text + " · " + _c.progress, ("condition", _c.text), ("progress", _c.progress));
	}

	/// <summary>"from 60 min + deed".</summary>
	public static string DeedOpensAt(RaceNodeView _n)
	{
		string text = Number(_n.gateMinutes);
		return T("general.race.deedOpensAt", "from " + text + " min + deed", ("minutes", text));
	}

	/// <summary>Joins names as "a, b and c".</summary>
	public static string List(IReadOnlyList<string> _items)
	{
		// Null or empty gives an empty string, and one item comes back as it is.
		if (_items == null || _items.Count == 0)
		{
			return "";
		}
		string text = _items[0];
		for (int i = 1; i < _items.Count; i++)
		{
			// Each step wraps the text built so far as "a": ["x","y","z"] goes "x, y", then "x, y
			// and z". Only the last join uses the "and" key.
			string key = ((i == _items.Count - 1) ? "general.race.listAnd" : "general.race.listComma");
			string text2 = ((i == _items.Count - 1) ? (text + " and " + _items[i]) : (text + ", " + _items[i]));
			text = T(key, text2, ("a", text), ("b", _items[i]));
		}
		return text;
	}

	/// <summary>A roster-unlock mile's own words: the names, or ??? before the race is met.</summary>
	public static string RosterUnlock(RaceRowView _row)
	{
		// A roster mile that opens nothing gets its own sentence, not an empty name list.
		if (_row.unlocks.Count == 0)
		{
			return T("general.race.mileUnlockNone", "Opens no race yet");
		}
		// Races the player has not met stay "???", so the mile does not give their names away.
		List<string> items = _row.unlocks.ConvertAll((CustomizableRace r) => _row.knownUnlocks.Contains(r) ? RaceName(r) : T("general.race.unknownName", "???"));
		string text = List(items);
		if (!_row.reached)
		{
			return T("general.race.mileUnlockPending", "Unlocks " + text, ("races", text));
		}
		return T("general.race.mileUnlockDone", text + " unlocked", ("races", text));
	}

	/// <summary>The awakening mile's own words.</summary>
	public static string Awakening(RaceLadderView _l)
	{
		if (_l.awakened)
		{
			return T("general.race.mileAwakeningDone", "Perks work for every race");
		}
		// Rounded up, so an unawakened race never reads "0 min to go".
		string text = Remaining(_l.awakeningMinutes - _l.totalMinutes);
		return T("general.race.mileAwakeningPending", "Perks work for every race · " + text + " min to go", ("minutes", text));
	}

	/// <summary>The first row's one line: the root's own first condition, or always available.</summary>
	public static string Start(RaceLadderView _l)
	{
		// Only the root's first condition is worded; any later ones stay off this line.
		RaceConditionView raceConditionView = ((_l.root.conditions.Count > 0) ? _l.root.conditions[0] : null);
		if (raceConditionView == null)
		{
			return T("general.race.rowStart", "Start · always available");
		}
		return T("general.race.rowStartAfter", "Start · " + raceConditionView.text, ("condition", raceConditionView.text));
	}

	/// <summary>A mile's effect as one line: its first effect, with how many more under it.</summary>
	public static string EffectSummary(List<string> _lines)
	{
		if (_lines == null || _lines.Count == 0)
		{
			return T("general.race.effectNone", "No effect at this level");
		}
		// A single effect is shown without a "+0 more" suffix.
		if (_lines.Count == 1)
		{
			return _lines[0];
		}
		string text = (_lines.Count - 1).ToString();
		return T("general.race.effectMore", _lines[0] + " (+" + text + " more)", ("effect", _lines[0]), ("count", text));
	}

	/// <summary>"+60 min"; the match that just saved, so a reader sees where the time came from.</summary>
	public static string CardGain(RaceCardView _c)
	{
		string text = Number(_c.gainMinutes);
		return T("general.race.card.gain", "+" + text + " min", ("minutes", text));
	}

	/// <summary>The card's "nn min to level x", or the awakened line.</summary>
	public static string CardToNext(RaceCardView _c)
	{
		if (_c.atMax)
		{
			return T("general.race.awakened", "Awakened");
		}
		// Level 0 with no line to fill means no match has been saved for the race.
		if (_c.level <= 0 && _c.minutesForLevel <= 0f)
		{
			return T("general.race.card.firstMatch", "Level 1 with your first match");
		}
		// Rounded up, so a race short of the line never reads "0 min to level x".
		return T("general.race.card.toNext", Remaining(_c.minutesToNext) + " min to level " + (_c.level + 1), ("minutes", Remaining(_c.minutesToNext)), ("level", (_c.level + 1).ToString()));
	}

	/// <summary>The word over the card's level number ("Level 3").</summary>
	public static string CardLevelCaption()
	{
		return T("general.race.card.level", "Level");
	}

	/// <summary>A race's progress along its level, "35 %", as the card's bar reads it.</summary>
	public static string Percent(float _fraction)
	{
		// Clamped to 0..1 before scaling; 0.35 reads "35 %", and overfull values read "100 %".
		string text = Mathf.FloorToInt(Mathf.Clamp01(_fraction) * 100f + 0.0001f).ToString(CultureInfo.InvariantCulture);
		return T("general.race.percent", text + " %", ("value", text));
	}
}
