using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle;


public class MatchRulesetSetting
{
	public string id { get; private set; }
	public string name { get; private set; }
	public bool locked { get; private set; }
	public int defaultValue { get; private set; }
	public IReadOnlyDictionary<int, string> valueLabels { get; private set; }

	public MatchRulesetSetting(string _id, string _name, bool _locked, int _defaultValue, IReadOnlyDictionary<int, string> _valueLabels)
	{
		id = _id;
		name = _name;
		locked = _locked;
		defaultValue = _defaultValue;
		valueLabels = _valueLabels;
	}
}

// A selectable rule set: the family it belongs to, the game modes it plays and the settings it offers.
public class MatchRulesetDescription
{
	// Programmatic strings.
	public const string SETTING_START_TIER = "startTier";
	public const string SETTING_BOT_COUNT = "botCount";

	public const string lblR = "gameMode.rulesets";
	public const string lblS = "gameMode.rulesetSettings";

	public MatchRulesetType type { get; private set; }
	public Category family { get; private set; }
	public string name { get; private set; }
	public string description { get; private set; }
	/// <summary>
	/// When `available` is set, it overrides the selectable flag the constructor was given.
	/// </summary>
	public bool selectable => available?.Invoke() ?? fixedSelectable;
	public List<GameModeType> gameTypes { get; private set; } = new();
	public List<MatchRulesetSetting> settings { get; private set; } = new();

	// Seeds the browser. Null means the mode's own default.
	public TreeVisibility? treeVisibility { get; private set; }

	// `available`, when set, decides `selectable` instead of `fixedSelectable` - `Season` asks whether a season is running.
	private readonly bool fixedSelectable;
	private readonly System.Func<bool> available;

	private static Dictionary<MatchRulesetType, MatchRulesetDescription> rulesetList;
	public static Dictionary<MatchRulesetType, MatchRulesetDescription> rulesets
	{
		get
		{
			// The table is built on first read and not locked. The categories it reads from
			// GameModeDescription must already exist by then.
			if (rulesetList == null) rulesetList = LazyInitRulesets();
			return rulesetList;
		}
	}

	private static Dictionary<MatchRulesetType, MatchRulesetDescription> LazyInitRulesets()
	{
		var dict = new Dictionary<MatchRulesetType, MatchRulesetDescription>();
		dict.Add(MatchRulesetType.Fun, new MatchRulesetDescription(
			MatchRulesetType.Fun, GameModeDescription.categories["playground"],
			lblR + ".fun.name", lblR + ".fun.description", true,
			new List<GameModeType> { GameModeType.Playground_Football }));
		dict.Add(MatchRulesetType.Swift, new MatchRulesetDescription(
			MatchRulesetType.Swift, GameModeDescription.categories["arena"],
			lblR + ".swift.name", lblR + ".swift.description", true,
			new List<GameModeType> { GameModeType.Arena_Deathmatch },
			new List<MatchRulesetSetting> {
				new MatchRulesetSetting(SETTING_START_TIER, lblS + "." + SETTING_START_TIER + ".name", false, 1, new Dictionary<int, string>{
					{1, lblS + "." + SETTING_START_TIER + ".values.awakened"},
					{2, lblS + "." + SETTING_START_TIER + ".values.adept"},
					{3, lblS + "." + SETTING_START_TIER + ".values.master"},
				}),
				BotCountSetting()}, null, TreeVisibility.Hidden));
		dict.Add(MatchRulesetType.Progression, new MatchRulesetDescription(
			MatchRulesetType.Progression, GameModeDescription.categories["arena"],
			lblR + ".progression.name", lblR + ".progression.description", true,
			new List<GameModeType> { GameModeType.Arena_Deathmatch },
			new List<MatchRulesetSetting> { BotCountSetting() }, null, TreeVisibility.Next));
		// Season passes false as its fixed flag, so only SeasonAvailability.Running makes it
		// selectable.
		dict.Add(MatchRulesetType.Season, new MatchRulesetDescription(
			MatchRulesetType.Season, GameModeDescription.categories["arena"],
			lblR + ".season.name", lblR + ".season.description", false,
			new List<GameModeType> { GameModeType.Arena_Deathmatch }, null,
			() => SeasonAvailability.Running, TreeVisibility.Next));
		return dict;
	}

	// The number of bots in the match, read back from the session properties by the arena.
	private static MatchRulesetSetting BotCountSetting() => new MatchRulesetSetting(SETTING_BOT_COUNT,
		lblS + "." + SETTING_BOT_COUNT + ".name", false, 0, new Dictionary<int, string>{
			{0, lblS + "." + SETTING_BOT_COUNT + ".values.0"},
			{1, lblS + "." + SETTING_BOT_COUNT + ".values.1"},
			{2, lblS + "." + SETTING_BOT_COUNT + ".values.2"},
			{3, lblS + "." + SETTING_BOT_COUNT + ".values.3"}});

	public MatchRulesetDescription(MatchRulesetType _type, Category _family, string _name, string _description, bool _selectable,
		List<GameModeType> _gameTypes, List<MatchRulesetSetting> _settings = null, System.Func<bool> _available = null,
		TreeVisibility? _treeVisibility = null)
	{
		// Null settings become an empty list, so callers can iterate without a null check.
		type = _type; family = _family; name = _name; description = _description; fixedSelectable = _selectable;
		available = _available; gameTypes = _gameTypes; settings = _settings ?? new(); treeVisibility = _treeVisibility;
	}

	// The rulesets of a family, in type order.
	public static List<MatchRulesetDescription> ForFamily(string _familyId) =>
		rulesets.Values.Where(r => r.family.id == _familyId).OrderBy(r => (byte)r.type).ToList();

	// `Fun` and `Swift` rounds grant no XP.
	public static bool GrantsXP(MatchRulesetType? _ruleset)
	{
		// With no ruleset, the default for deathmatch is used. That default is Fun or Swift if
		// they come first and are selectable, which would grant no XP. Progression is used only if
		// nothing offers the mode.
		var type = _ruleset ?? DefaultFor(GameModeType.Arena_Deathmatch) ?? MatchRulesetType.Progression;
		return type switch { MatchRulesetType.Fun => false, MatchRulesetType.Swift => false, _ => true };
	}

	// Only `Progression` and `Season` matches are admitted through the API.
	public static bool AdmitsThroughApi(MatchRulesetType? _ruleset) => _ruleset == MatchRulesetType.Progression || _ruleset == MatchRulesetType.Season;

	// Which picker layout a mode's trees use - the ruleset's, or the mode's when it has none.
	public static TreeVisibility TreeVisibilityOf(MatchRulesetType? _ruleset, TreeVisibility _modeDefault)
	{
		if (_ruleset != null && rulesets.TryGetValue((MatchRulesetType)_ruleset, out var ruleset) && ruleset.treeVisibility != null)
			return (TreeVisibility)ruleset.treeVisibility;
		return _modeDefault;
	}

	// What a mode plays when no ruleset was picked: the first selectable one that offers it.
	public static MatchRulesetType? DefaultFor(GameModeType _type)
	{
		// Type order decides the default. Reordering the enum changes which ruleset a mode falls
		// back to.
		foreach (var ruleset in rulesets.Values.OrderBy(r => (byte)r.type))
			if (ruleset.selectable && ruleset.gameTypes.Contains(_type)) return ruleset.type;
		return null;
	}
}


// The season is open only while `GetSeasons` names a `current` one.
public static class SeasonAvailability
{
    public static bool Running { get; private set; }
    // Bumps whenever `Running` changes.
    public static int Version { get; private set; }

    // Raised whenever `Running` changes.
    public static event System.Action changed;

    private static bool refreshing;

    public static void Set(bool _running)
    {
        // Same-value calls are ignored, so Version and the changed event fire only on a real flip.
        if (Running == _running)
            return;
        Running = _running;
        Version++;
        changed?.Invoke();
    }

    // Only a `current` row opens the season; a failed read leaves it shut.
    public static void Apply(ApiResult<List<SeasonListItemData>> _result)
        => Set(_result is { Ok: true, Data: not null }
            && _result.Data.Exists(s => s != null && s.current));

    public static async void RefreshInBackground()
    {
        // Calls while a read is in flight are dropped rather than queued.
        if (refreshing)
            return;
        refreshing = true;
        try
        {
            Apply(await API.GetSeasons());
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("SeasonAvailability: reading the season list threw - " + e.GetBaseException().Message);
            // A thrown read shuts the season, the same as a failed result.
            Set(false);
        }
        finally { refreshing = false; }
    }

    // Statics survive entering play mode when the domain is not reloaded.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Running = false;
        Version = 0;
        changed = null;
        refreshing = false;
    }
}
