using System;
using System.Collections.Generic;
using System.Globalization;
using EvraRex;

namespace chronicle;

/// <summary>
/// The race-progress road in pure terms (09-04): played time, the thresholds, and the saved perk
/// levels the display paths read. Pure functions over a root perk's definition and saved levels, so
/// a logic test reads the thresholds off the asset and says the resulting hours (09-03).
///
/// Read-only end to end.
/// </summary>
public static class RaceProgressModel
{
	/// <summary>Root XP and played minutes are the same number (09-04); the name keeps call sites honest.</summary>
	public static float Minutes(float _rootXp)
	{
		// An identity function: XP and minutes share one number, and the name only marks which
		// unit a value is in.
		return _rootXp;
	}

	/// <summary>Cumulative root XP to enter a level: the sum of the tier's per-level lines (09-03 sum rule).</summary>
	public static float CumulativeMinutes(PerkDefinition _root, int _level)
	{
		// A null definition reads as no minutes at all.
		if (_root == null)
		{
			return 0f;
		}
		float num = 0f;
		// Sums the lines of levels 1 .. level-1, and never past maxLevel-1. With lines 20, 30, 50,
		// level 1 is 0, level 3 is 50, and level 10 sums all nine, 1600.
		for (int i = 1; i < _level && i < _root.maxLevel; i++)
		{
			num += _root.GetRequiredXP(i);
		}
		return Minutes(num);
	}

	private static bool AlwaysAvailable(int _perkID)
	{
		// Always available means the first level lists no conditions; a perk with no level infos
		// is never counted.
		return PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_perkID, out var value) && value.levelInfos.Count > 0 && value.levelInfos[0].conditions.Count == 0;
	}

	/// <summary>The saved levels of race perks, keyed by perk id.</summary>
	public static Dictionary<int, PerkSave> StoredFrom(IReadOnlyDictionary<string, ProgressData> _perks)
	{
		Dictionary<int, PerkSave> dictionary = new Dictionary<int, PerkSave>();
		if (_perks == null)
		{
			return dictionary;
		}
		foreach (KeyValuePair<string, ProgressData> _perk in _perks)
		{
			// Skips null entries and keys that are not plain integers; the key is parsed in
			// invariant culture.
			if (_perk.Value != null && int.TryParse(_perk.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
			{
				CustomizableRace? race = RaceRules.RaceOfId(id);
				// Keeps race-block ids only, so other perk saves never reach the race views.
				if (race.HasValue)
				{
					dictionary[id] = new PerkSave(_perk.Value.level, _perk.Value.xp);
				}
			}
		}
		return dictionary;
	}

	/// <summary>All roster races in roster order; the page renders a disabled row for an unknown race.</summary>
	public static List<RaceEntryView> Races(Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored)
	{
		List<RaceEntryView> list = new List<RaceEntryView>();
		foreach (CustomizableRace item in RaceRules.All)
		{
			int num = RaceRules.RootOf(item);
			RaceEntryView raceEntryView = new RaceEntryView
			{
				race = item,
				rootPerkID = num
			};
			// An entry is added before the definition check, so a race without content still gets
			// a disabled row.
			list.Add(raceEntryView);
			if (!PerkDefinition.gamePerkDefinitionsDict.TryGetValue(num, out var root))
			{
				continue;
			}
			Shown(num, _perks, _stored, out var _level, out var _currentXP);
			raceEntryView.known = _level >= 1;
			if (raceEntryView.known)
			{
				raceEntryView.level = _level;
				raceEntryView.maxLevel = root.maxLevel;
				raceEntryView.icon = root.icon;
				raceEntryView.minutesInLevel = Minutes(_currentXP);
				raceEntryView.minutesForLevel = Minutes(root.GetRequiredXP(_level));
				// Whole levels' lines plus the partial level: level 3 with 10 banked reads 50 + 10
				// = 60.
				raceEntryView.totalMinutes = CumulativeMinutes(root, _level) + raceEntryView.minutesInLevel;
				// Always-available races are never new, since Shown lifts them to level one
				// without play.
				raceEntryView.isNew = _level == 1 && _currentXP <= 0f && !AlwaysAvailable(num);
			}
		}
		return list;
	}

	/// <summary>True once the root perk shows a level of one or more, read the way Races reads it.</summary>
	public static bool IsKnown(CustomizableRace _race, Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored)
	{
		int _perkID = RaceRules.RootOf(_race);
		if (!PerkDefinition.gamePerkDefinitionsDict.ContainsKey(_perkID))
		{
			return false;
		}
		return ShownLevel(_perkID, _perks, _stored) >= 1;
	}

	/// <summary>
	/// One race's progress road, derived from its perk levels (09-04). The road's XP and its marks are
	/// each perk's own numbers straight off the asset, so rebalanced numbers take hold on their own.
	/// </summary>
	public static RaceLadderView Ladder(CustomizableRace _race, Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored, LifetimeCounters _counters = null)
	{
		int num = RaceRules.RootOf(_race);
		if (!PerkDefinition.gamePerkDefinitionsDict.TryGetValue(num, out var root))
		{
			return null;
		}
		// Without counters passed in, they come from the perk states.
		ConditionContext conditionContext = new ConditionContext(_perks, GameRules.act, null, _counters ?? LifetimeCounters.Of(_perks));
		Shown(num, _perks, _stored, out var _level, out var _currentXP);
		RaceLadderView raceLadderView = new RaceLadderView
		{
			race = _race,
			level = _level,
			maxLevel = root.maxLevel,
			minutesInLevel = Minutes(_currentXP),
			minutesForLevel = Minutes(root.GetRequiredXP(_level)),
			awakeningMinutes = CumulativeMinutes(root, 10),
			awakened = _level >= 10
		};
		// A level-0 race reads 0 even with live XP, unlike TotalMinutes on the card.
		raceLadderView.totalMinutes = ((_level >= 1) ? (CumulativeMinutes(root, _level) + raceLadderView.minutesInLevel) : 0f);
		raceLadderView.root = new RaceNodeView
		{
			perkID = num,
			kind = RaceNodeKind.Root,
			nameKey = root.name,
			icon = root.icon,
			level = _level,
			maxLevel = root.maxLevel,
			xp = _currentXP,
			nextXP = root.GetRequiredXP(_level),
			reached = _level >= 1,
			gateReached = true
		};
		if (root.levelInfos.Count > 0)
		{
			// The root's first-level conditions go on the Start row.
			foreach (UnlockCondition condition in root.levelInfos[0].conditions)
			{
				raceLadderView.root.conditions.Add(Condition(condition, num, _perks, _stored, conditionContext));
			}
		}
		foreach (PerkDefinition gamePerkDefinition in PerkDefinition.gamePerkDefinitions)
		{
			if (gamePerkDefinition.id == num)
			{
				continue;
			}
			CustomizableRace? x = gamePerkDefinition.homeRace;
			CustomizableRace? y = _race;
			// Only perks whose home race is this race are placed; a perk with no home race is
			// skipped.
			if (x.GetValueOrDefault() == y.GetValueOrDefault() && x.HasValue)
			{
				RaceNodeView raceNodeView = Node(gamePerkDefinition, root, raceLadderView.totalMinutes, _level, _perks, _stored, conditionContext);
				if (raceNodeView != null)
				{
					raceLadderView.nodes.Add(raceNodeView);
				}
			}
		}
		for (int i = 1; i <= root.maxLevel; i++)
		{
			RaceRowView item = new RaceRowView
			{
				level = i,
				cumulativeMinutes = CumulativeMinutes(root, i),
				reached = _level >= i,
				mark = ((i == 1) ? RaceRowMark.Start : ((i == 5) ? RaceRowMark.RosterUnlock : ((i == 10) ? RaceRowMark.Awakening : RaceRowMark.Training))),
				spine = raceLadderView.nodes.Find((RaceNodeView n) => n.gateLevel == i && n.kind == RaceNodeKind.Spine),
				deed = raceLadderView.nodes.Find((RaceNodeView n) => n.gateLevel == i && n.kind == RaceNodeKind.Deed)
			};
			if (item.mark == RaceRowMark.RosterUnlock)
			{
				item.unlocks = UnlockedBy(num, i);
				// Named only when IsKnown holds, using the same reading as the roster list.
				item.knownUnlocks = item.unlocks.FindAll((CustomizableRace r) => IsKnown(r, _perks, _stored));
			}
			raceLadderView.rows.Add(item);
		}
		return raceLadderView;
	}

	/// <summary>
	/// The node the page opens at (09-01): the first perk still to earn whose gate is open, else the
	/// first perk still to earn, else the root.
	/// </summary>
	public static RaceNodeView DefaultSelection(RaceLadderView _ladder)
	{
		if (_ladder == null)
		{
			return null;
		}
		RaceNodeView raceNodeView = null;
		using (List<RaceRowView>.Enumerator enumerator = _ladder.rows.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				RaceRowView current = enumerator.Current;
				// Spine is checked before deed inside each row, and rows run in level order.
				RaceNodeView[] array = new RaceNodeView[2] { current.spine, current.deed };
				foreach (RaceNodeView raceNodeView2 in array)
				{
					if (raceNodeView2 == null || raceNodeView2.reached)
					{
						continue;
					}
					if (raceNodeView2.gateReached)
					{
						// A gate-open, unearned perk wins at once over any earlier gated one.
						return raceNodeView2;
					}
					if (raceNodeView == null)
					{
						raceNodeView = raceNodeView2;
					}
				}
			}
		}
		// When every perk is earned or missing, the page falls back to the root.
		return raceNodeView ?? _ladder.root;
	}

	/// <summary>Every roster race a perk is wired to open at a level (08-03 at-a-level rule).</summary>
	public static List<CustomizableRace> UnlockedBy(int _rootID, int _level)
	{
		List<CustomizableRace> list = new List<CustomizableRace>();
		foreach (CustomizableRace item in RaceRules.All)
		{
			if (!PerkDefinition.gamePerkDefinitionsDict.TryGetValue(RaceRules.RootOf(item), out var value) || value.levelInfos.Count == 0)
			{
				continue;
			}
			foreach (UnlockCondition condition in value.levelInfos[0].conditions)
			{
				// Only an exact level match counts; a condition on level 6 is not a level-5
				// unlock.
				if (condition is Condition_PerkLevel condition_PerkLevel && condition_PerkLevel.perkID == _rootID && condition_PerkLevel.requiredLevel == _level)
				{
					list.Add(item);
					break;
				}
			}
		}
		return list;
	}

	private static RaceNodeView Node(PerkDefinition _d, PerkDefinition _root, float _rootMinutes, int _rootLevel, Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored, ConditionContext _ctx)
	{
		if (_d.levelInfos.Count == 0)
		{
			return null;
		}
		Condition_PerkLevel condition_PerkLevel = null;
		bool flag = false;
		// The first condition on this root becomes the gate; every other condition, a second root
		// gate included, marks a deed.
		foreach (UnlockCondition condition in _d.levelInfos[0].conditions)
		{
			if (condition_PerkLevel == null && condition is Condition_PerkLevel condition_PerkLevel2 && condition_PerkLevel2.perkID == _root.id)
			{
				condition_PerkLevel = condition_PerkLevel2;
			}
			else
			{
				flag = true;
			}
		}
		// A perk with no condition on this root's level has no place on the road.
		if (condition_PerkLevel == null)
		{
			return null;
		}
		Shown(_d.id, _perks, _stored, out var _level, out var _currentXP);
		RaceNodeView raceNodeView = new RaceNodeView
		{
			perkID = _d.id,
			kind = ((!flag) ? RaceNodeKind.Spine : RaceNodeKind.Deed),
			nameKey = _d.name,
			icon = _d.icon,
			gateLevel = condition_PerkLevel.requiredLevel,
			gateMinutes = CumulativeMinutes(_root, condition_PerkLevel.requiredLevel),
			gateReached = _rootLevel >= condition_PerkLevel.requiredLevel,
			level = _level,
			maxLevel = _d.maxLevel,
			xp = _currentXP,
			nextXP = _d.GetRequiredXP(_level),
			reached = _level >= 1
		};
		// Clamped so rounding never yields a negative wait.
		raceNodeView.minutesToGate = (raceNodeView.gateReached ? 0f : Math.Max(0f, raceNodeView.gateMinutes - _rootMinutes));
		foreach (UnlockCondition condition2 in _d.levelInfos[0].conditions)
		{
			RaceConditionView raceConditionView = Condition(condition2, _root.id, _perks, _stored, _ctx);
			raceNodeView.conditions.Add(raceConditionView);
			// The deed is the first condition that is not this race's own root gate; another
			// race's root gate can be it.
			if (!raceConditionView.isRootGate && raceNodeView.deed == null)
			{
				raceNodeView.deed = raceConditionView;
			}
		}
		return raceNodeView;
	}

	private static RaceConditionView Condition(UnlockCondition _c, int _ownRoot, Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored, ConditionContext _ctx)
	{
		if (_c is Condition_PerkLevel condition_PerkLevel)
		{
			CustomizableRace? customizableRace = RaceRules.RaceOfId(condition_PerkLevel.perkID);
			if (customizableRace.HasValue)
			{
				CustomizableRace race = customizableRace.GetValueOrDefault();
				// Only a race's root id gets the minutes wording; other perks in the block fall
				// through to the generic path.
				if (condition_PerkLevel.perkID == RaceRules.RootOf(race))
				{
					// A missing definition leaves value null, and CumulativeMinutes then gives 0.
					PerkDefinition.gamePerkDefinitionsDict.TryGetValue(condition_PerkLevel.perkID, out var value);
					return new RaceConditionView
					{
						text = RaceProgressText.Gate(race, condition_PerkLevel.requiredLevel),
						progress = RaceProgressText.Minutes(CumulativeMinutes(value, condition_PerkLevel.requiredLevel)),
						met = ShownLevel(condition_PerkLevel.perkID, _perks, _stored) >= condition_PerkLevel.requiredLevel,
						isRootGate = condition_PerkLevel.perkID == _ownRoot
					};
				}
			}
		}
		string text = _c.Progress(in _ctx);
		// Race perk levels use Shown, so saved levels count; other conditions ask the context.
		bool met = ((!(_c is Condition_PerkLevel { perkID: var perkID } condition_PerkLevel2) || !RaceRules.RaceOfId(perkID).HasValue) ? _c.IsMet(in _ctx) : (ShownLevel(condition_PerkLevel2.perkID, _perks, _stored) >= condition_PerkLevel2.requiredLevel));
		return new RaceConditionView
		{
			text = _c.Describe(),
			progress = text,
			met = met,
			fraction = Fraction(text)
		};
	}

	/// <summary>
	/// The level and root XP a race page shows for a perk: the live state when it holds a level, else
	/// the saved levels, else the live XP alone; an always-available perk shows at least level one.
	/// </summary>
	public static void Shown(int _perkID, Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored, out int _level, out float _xp)
	{
		_level = 0;
		_xp = 0f;
		PerkState value = null;
		// Live state wins only with a level; a live level-0 entry falls through.
		if (_perks != null && _perks.TryGetValue(_perkID, out value) && value.level > 0)
		{
			_level = value.level;
			_xp = value.currentXP;
			return;
		}
		if (_stored != null && _stored.TryGetValue(_perkID, out var value2) && (value2.level > 0 || value2.xp > 0f))
		{
			_level = value2.level;
			_xp = value2.xp;
		}
		else if (value != null)
		{
			// Neither source has a level, so the live XP shows at level 0.
			_xp = value.currentXP;
		}
		// Applied last, so live or saved XP keeps its value while the level is lifted.
		if (_level == 0 && AlwaysAvailable(_perkID))
		{
			_level = 1;
		}
	}

	public static int ShownLevel(int _perkID, Dictionary<int, PerkState> _perks, IReadOnlyDictionary<int, PerkSave> _stored)
	{
		Shown(_perkID, _perks, _stored, out var _level, out var _xp);
		return _level;
	}

	/// <summary>
	/// Human's root stands in for the whole race content being loaded.
	/// </summary>
	public static bool HasRaceContent => PerkDefinition.gamePerkDefinitionsDict.ContainsKey(RaceRules.RootOf(CustomizableRace.Human));

	/// <summary>One race's select-screen card (08-04), its played time read off the saved match minutes (09-02).</summary>
	public static RaceCardView Card(CustomizableRace _race, IReadOnlyDictionary<int, PerkSave> _stored, IReadOnlyDictionary<int, PerkSave> _previous, MatchRulesetType? _ruleset)
	{
		RaceCardView raceCardView = new RaceCardView
		{
			race = _race,
			inactiveHere = EffectsInactiveHere(_ruleset)
		};
		int num = RaceRules.RootOf(_race);
		if (!PerkDefinition.gamePerkDefinitionsDict.TryGetValue(num, out var root))
		{
			// Returned with shown false and every number zero.
			return raceCardView;
		}
		raceCardView.shown = true;
		// Only the saved levels: the card reads saved matches, not live state.
		Shown(num, null, _stored, out var _level, out var _currentXP);
		raceCardView.level = _level;
		raceCardView.maxLevel = root.maxLevel;
		raceCardView.atMax = _level >= root.maxLevel;
		raceCardView.minutesInLevel = Minutes(_currentXP);
		raceCardView.minutesForLevel = Minutes(root.GetRequiredXP(_level));
		// Zero at max, and never below zero when the XP overshoots the line.
		raceCardView.minutesToNext = (raceCardView.atMax ? 0f : Math.Max(0f, raceCardView.minutesForLevel - raceCardView.minutesInLevel));
		// A line of zero or less reads an empty bar rather than dividing by zero.
		raceCardView.fraction = (raceCardView.atMax ? 1f : ((!(raceCardView.minutesForLevel > 0f)) ? 0f : UnityEngine.Mathf.Clamp01(raceCardView.minutesInLevel / raceCardView.minutesForLevel)));
		raceCardView.totalMinutes = TotalMinutes(root, _level, _currentXP);
		if (_previous != null)
		{
			Shown(num, null, _previous, out var _level2, out var _xp);
			// Clamped so a save with less time than before shows no gain.
			raceCardView.gainMinutes = Math.Max(0f, raceCardView.totalMinutes - TotalMinutes(root, _level2, _xp));
		}
		return raceCardView;
	}

	private static float TotalMinutes(PerkDefinition _root, int _level, float _xp)
	{
		// Unlike Ladder, XP at level 0 still counts, so a level-0 race can show a gain.
		return ((_level >= 1) ? CumulativeMinutes(_root, _level) : 0f) + Minutes(_xp);
	}

	public static bool EffectsInactiveHere(MatchRulesetType? _ruleset)
	{
		return RaceGating.IsExcludedRuleset(_ruleset);
	}

	/// <summary>
	/// A level's effect lines (09-02): the perk's passive lines, then one line per stat the perk adds
	/// a flat amount to, in stat id order.
	/// </summary>
	public static List<string> EffectLines(PerkDefinition _perk, int _level)
	{
		List<string> list = PassiveText.Lines(_perk, _level, (string k, Dictionary<string, string> d) => LabelManager.Translate(k, d ?? new Dictionary<string, string>(), k));
		// Passive lines come back untouched when the level is out of range or the perk is null.
		if (_perk == null || _level <= 0 || _level > _perk.maxLevel)
		{
			return list;
		}
		List<StatDefinition> list2 = new List<StatDefinition>(StatDefinition.gameStatDefintions.Values);
		// Sorted by id so the line order does not depend on the dictionary order.
		list2.Sort((StatDefinition a, StatDefinition b) => a.id.CompareTo(b.id));
		foreach (StatDefinition _stat in list2)
		{
			if (_stat.perks_flat.TryGetValue(_perk.id, out var value))
			{
				float num = _perk.GetValue(_level) * value;
				// Negative values carry their own sign; zero and up get "+".
				string text = ((num < 0f) ? "" : "+") + Format.FloatToString(num, 2);
				string text2 = LabelManager.Translate(_stat.name, _stat.name);
				list.Add(LabelManager.Translate("general.race.effect.flat", new Dictionary<string, string>
				{
					{ "value", text },
					{ "stat", text2 }
				}, text + " " + text2));
			}
		}
		return list;
	}

	/// <summary>One level's effect line, passive splices first so a deed-shaped perk still explains itself.</summary>
	public static List<string> Effect(PerkDefinition _perk, int _level)
	{
		string text = PassiveText.Summary(_perk, _level, (string k, Dictionary<string, string> d) => LabelManager.Translate(k, d ?? new Dictionary<string, string>(), k));
		// A null summary means no passive splice, so the full effect lines stand in.
		if (text == null)
		{
			return EffectLines(_perk, _level);
		}
		return new List<string> { text };
	}

	/// <summary>A "12 / 100" progress string as a 0..1 fraction, or -1 when it is not one.</summary>
	public static float Fraction(string _progress)
	{
		if (string.IsNullOrEmpty(_progress))
		{
			return -1f;
		}
		// Spaces are removed so "12 / 100" parses; any other count of slashes is not a fraction.
		string[] array = _progress.Replace(" ", "").Split('/');
		if (array.Length != 2)
		{
			return -1f;
		}
		if (!double.TryParse(array[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
		{
			return -1f;
		}
		// A zero or negative total is treated as no fraction, not a division.
		if (!double.TryParse(array[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var result2) || result2 <= 0.0)
		{
			return -1f;
		}
		// Clamped, so "150 / 100" draws a full bar.
		return UnityEngine.Mathf.Clamp01((float)(result / result2));
	}
}
