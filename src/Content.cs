using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace chronicle
{
  #region This is the API we have built, we could simply hard code the stats though so it's not very important to understand, only use if you want.
  // This is basically our definition of data types and serves to store our perks and stats.
  // As any context of data it has interconnected cross-dependent references which is a pain to define in a single line.
  public class ContentBuilder
  {
    public List<StatDefinition> stats { get; } = new List<StatDefinition>();
    // The perks in the order they were declared. Perks declared through a builder are held back as
    // PerkBuilders until every stat exists, so a perk can reference a stat that hasn't been declared yet.
    readonly List<object> perkEntries = new List<object>();

    public PerkBuilder Perk(int _id, Category _category, string _label, Texture2D _icon = null)
    {
      var _builder = new PerkBuilder(_id, _category, _label, _icon);
      perkEntries.Add(_builder);
      return _builder;
    }

    // A perk that no builder fits, kept as the class it is.
    public void Add(PerkDefinition _perk) => perkEntries.Add(_perk);

    // A stat that no builder fits, kept as the class it is.
    public void Add(StatDefinition _stat) => stats.Add(_stat);
    public StatDefinition Stat(int _id)
    {
      var _stat = stats.Find(_x => _x.id == _id);
      // A missing stat throws rather than returning null, so a mistyped id in Flat, Mult,
      // MultAbove or Cross fails during BuildPerks.
      if (_stat == null) throw new ArgumentException($"ContentBuilder: stat {_id} is not declared");
      return _stat;
    }
    public List<PerkDefinition> BuildPerks()
    {
      var _result = new List<PerkDefinition>();
      // Perks come out in declaration order, whether they were declared through a builder or added
      // as finished definitions.
      foreach (var _entry in perkEntries)
        _result.Add(_entry is PerkBuilder _builder ? _builder.Build(this) : (PerkDefinition)_entry);
      return _result;
    }
  }

  public class PerkBuilder
  {
    readonly int id;
    readonly Category category;
    readonly string label;
    readonly Texture2D icon;
    bool hasGain, hasCur, hasValue, hasSummary;
    CustomizableRace? homeRace;
    float displayScale = 1f;
    readonly List<PerkLevelInfo> levels = new List<PerkLevelInfo>();
    readonly List<(Activity activity, float rate)> xp = new List<(Activity, float)>();
    // The skill modifiers this perk grants per level.
    readonly List<SkillModifier> modifiers = new List<SkillModifier>();
    /// The passive rows this perk grants.
    readonly List<Passive> passives = new List<Passive>();
    /// The contributions this perk makes to stats, applied when the perk is built, once every stat is declared.
    readonly List<Action<ContentBuilder>> effects = new List<Action<ContentBuilder>>();

    internal PerkBuilder(int _id, Category _category, string _label, Texture2D _icon)
    { id = _id; category = _category; label = _label; icon = _icon; }

    public PerkBuilder Labels(bool _gain = false, bool _cur = false, bool _value = false)
    { hasGain = _gain; hasCur = _cur; hasValue = _value; return this; }
    public PerkBuilder Summary()
    { hasSummary = true; return this; }
    /// Values are displayed multiplied by 100.
    public PerkBuilder Percent()
    { displayScale = 100f; return this; }
    /// <summary>
    /// Levels are appended in call order, so the nth Level call defines level n.
    /// </summary>
    public PerkBuilder Level(float _value, params UnlockCondition[] _needs)
    { levels.Add(new PerkLevelInfo(_value, new List<UnlockCondition>(_needs))); return this; }

    /// Add free levels 1..n with the given values (level 1 first).
    public PerkBuilder Levels(params float[] _values)
    { foreach (var _v in _values) Level(_v); return this; }
    /// <summary>
    /// Level 1 is always free, so n values take n-1 XP thresholds: values {1,2,3} with XP {100,250}
    /// make level 2 need 100 XP and level 3 need 250.
    /// </summary>
    public PerkBuilder LevelsXP(float[] _values, float[] _xp)
    {
      if (_xp.Length != _values.Length - 1) throw new ArgumentException($"PerkBuilder {id}: {_values.Length} values need {_values.Length - 1} XP thresholds, got {_xp.Length}");
      Level(_values[0]);
      for (int i = 1; i < _values.Length; i++) Level(_values[i], new Condition_XP(_xp[i - 1]));
      return this;
    }

    /// A level/XP ladder given as value/XP pairs, one pair per level.
    public PerkBuilder LevelsXP(params (float value, float xp)[] _levels)
    {
      // An empty ladder is rejected here, since the array overload reads _values[0] and would fail
      // without saying which perk was at fault.
      if (_levels.Length == 0) throw new ArgumentException($"PerkBuilder {id}: LevelsXP needs at least one value/XP pair");
      // The first threshold is what level 1 costs to reach, so it has to be 0: there is no earlier level.
      if (_levels[0].xp != 0) throw new ArgumentException($"PerkBuilder {id}: LevelsXP first XP must be 0, got {_levels[0].xp}");
      var _values = new float[_levels.Length];
      var _xp = new float[_levels.Length - 1];
      for (int i = 0; i < _levels.Length; i++)
      {
        _values[i] = _levels[i].value;
        // The pairs shift by one into the array form: pairs (1,0),(2,100),(3,250) become values
        // {1,2,3} and XP {100,250}.
        if (i > 0) _xp[i - 1] = _levels[i].xp;
      }
      return LevelsXP(_values, _xp);
    }

    /// Appends levels, each gated by its own XP threshold.
    public PerkBuilder ThenXP(float[] _values, float[] _xp)
    {
      // Unlike LevelsXP, every appended level is gated, so values and thresholds must match one
      // for one.
      if (_xp.Length != _values.Length) throw new ArgumentException($"PerkBuilder {id}: {_values.Length} values need {_values.Length} XP thresholds, got {_xp.Length}");
      for (int i = 0; i < _values.Length; i++) Level(_values[i], new Condition_XP(_xp[i]));
      return this;
    }

    // Linearly growing levels; from a gate's level count on, a level also needs that gate's act
    public PerkBuilder LevelsLinear(float _start, float _step, int _count, Func<int, float> _xp, params (int count, Act act)[] _actGates)
    {
      // Levels are numbered from 1, and level 1 is always added with no conditions, so _xp is only
      // called for levels 2.._count and _actGates never gate level 1.
      for (int _i = 1; _i <= _count; _i++)
      {
        // With _start 5, _step 2 and _count 4, the values are 5, 7, 9, 11.
        float _value = _start + _step * (_i - 1);
        if (_i == 1)
        { Level(_value); continue; }
        var _needs = new List<UnlockCondition> { new Condition_XP(_xp(_i)) };
        var _actNeeded = Act.I;
        // Of all gates whose count has been reached, the latest act wins: gates (3, Act.II) and
        // (5, Act.III) make levels 3-4 need Act.II and levels 5 and up need Act.III.
        foreach (var _gate in _actGates)
          if (_i >= _gate.count && _gate.act > _actNeeded) _actNeeded = _gate.act;
        // No act condition is added when only Act.I would be needed.
        if (_actNeeded > Act.I) _needs.Add(new Condition_Act(_actNeeded));
        levels.Add(new PerkLevelInfo(_value, _needs));
      }
      return this;
    }
    // Trains the given activity at the given rate while this perk is owned.
    public PerkBuilder XpFrom(Activity _activity, float _rate)
    { xp.Add((_activity, _rate)); return this; }
    // Adds a flat bonus per level to the stat.
    public PerkBuilder Flat(int _stat, float _k)
    { effects.Add(_c => _c.Stat(_stat).perks_flat[id] = _k); return this; }
    // Adds a multiplier per level to the stat.
    public PerkBuilder Mult(int _stat, float _k)
    { effects.Add(_c => _c.Stat(_stat).perks_multiplier[id] = _k); return this; }
    // Does the same as Mult but over a threshold (which is greater or equal) value, so over an absolute point of the base stat
    public PerkBuilder MultAbove(int _stat, float _k, float _threshold)
    { effects.Add(_c => _c.Stat(_stat).perks_multiplier_above.Add((id, _k, _threshold))); return this; }
    // Adds a contribution to the stat that this perk makes together with another perk.
    public PerkBuilder Cross(int _stat, int _otherPerk, float _k)
    { effects.Add(_c => _c.Stat(_stat).perks_cross.Add((_otherPerk, id, _k))); return this; }

    // Adds a skill modifier of the given kind per level.
    public PerkBuilder Modifier(ModifierKind _kind, float _perLevel)
    { modifiers.Add(new SkillModifier(_kind, _perLevel)); return this; }

    /// Adds a passive row to this perk.
    public PerkBuilder Passive(LedgerKind _kind, PassiveSource _source, float _per, float _offset = 0f,
      LedgerTag? _tag = null, LedgerGroup? _group = null, SkillCategory _category = SkillCategory.None, LedgerTag[] _excludeTags = null, bool _allowNegative = false)
    { passives.Add(new Passive(_kind, _source, _per, _offset, _tag, _group, _category, _excludeTags, _allowNegative)); return this; }

    public PerkBuilder HomeRace(CustomizableRace _race)
    { homeRace = _race; return this; }

    // Called in BuildPerks, fully defines the perk, conditions, lvls, etc
    internal PerkDefinition Build(ContentBuilder _content)
    {
      // Build throws if no level was declared, so each perk ends up with at least one level.
      if (levels.Count == 0)
        throw new ArgumentException($"PerkBuilder {id}: a perk needs at least one level");
      // Label keys are derived from the label: "x" gives "x.name" and "x.description", plus
      // "x.gain", "x.cur", "x.value" and "x.summary" only when switched on.
      var _perk = new PerkDefinition(id, category,
        label + ".name", label + ".description",
        hasGain ? label + ".gain" : null,
        hasCur ? label + ".cur" : null,
        hasValue ? label + ".value" : null,
        icon, levels)
      {
        xpSources = new List<(Activity, float)>(xp),
        modifiers = new List<SkillModifier>(modifiers),
        passives = new List<Passive>(passives),
        homeRace = homeRace,
        displayScale = displayScale,
        summaryDescription = hasSummary ? label + ".summary" : null
      };
      // Effects run only here, after every stat has been declared, so Stat() can find stats
      // declared after the perk. An undeclared stat id throws at this point.
      foreach (var _effect in effects)
        _effect(_content);
      return _perk;
    }
  }
  #endregion
  /// <summary>
  /// Registers the perks, stats and skills of a game and sets up its rules.
  /// </summary>
  public static class ContentRegistry
  {
    public static void Register(List<PerkDefinition> _perks, List<StatDefinition> _stats, List<SkillDefinition> _skills,
      Act _act = Act.I, int _perkLevelCap = 0, TreeVisibility _treeVisibility = TreeVisibility.Next, bool _storyActs = false, System.Collections.Generic.IReadOnlyDictionary<int, int> _perkCaps = null, System.Collections.Generic.IReadOnlyCollection<int> _alwaysShownPerks = null, bool _showsResearch = true, System.Collections.Generic.IReadOnlyCollection<int> _neverShownPerks = null, bool _showsPerks = true)
    {
      // Perks, stats and skills are set before the graph, activity and passive tables are built
      // from them, and before the rules and mode content that read them.
      PerkDefinition.SetGamePerks(_perks);
      StatDefinition.SetGameStats(_stats);
      SkillDefinition.SetGameSkills(_skills);
      PerkGraph.Build(_perks, _stats);
      ActivityTable.Build(_perks);
      PassiveCatalog.Build(_perks, _stats);
      ApplyRules(_perks, _skills, _act, _perkLevelCap, _treeVisibility, _perkCaps);
      GameRules.SetStoryActs(_storyActs);
      // Mode content is set only when an always-shown list is given; otherwise null is passed.
      GameRules.SetModeContent(_alwaysShownPerks == null ? null : ModeContent.ShownPerks(_alwaysShownPerks, _skills, StatDefinition.gameStatDefintions, _neverShownPerks), _showsResearch, _showsPerks);
    }

    /// <summary>
    /// Configures the game rules for the given act, first without and then with the computed reachability.
    /// </summary>
    public static void ApplyRules(List<PerkDefinition> _perks, List<SkillDefinition> _skills,
      Act _act, int _perkLevelCap = 0, TreeVisibility _treeVisibility = TreeVisibility.Next, System.Collections.Generic.IReadOnlyDictionary<int, int> _perkCaps = null)
    {
      GameRules.Configure(_act, _perkLevelCap, _treeVisibility, null, _perkCaps);
      // Rules are configured once with no reachability first, then again with the computed one;
      // the first pass leaves a configuration in place while Reachability.Compute runs, and the
      // second replaces it.
      GameRules.Configure(_act, _perkLevelCap, _treeVisibility, Reachability.Compute(_perks, _skills, _act, _perkLevelCap, _perkCaps), _perkCaps);
    }

    /// Stores the chapter definitions.
    public static void RegisterChapters(List<ChapterDefinition> _chapters, List<PerkDefinition> _perks)
    {
      ChapterDefinition.SetGameChapters(_chapters);
    }
  }
}
