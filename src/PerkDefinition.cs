using System.Collections.Generic;
using UnityEngine;
using EvraRex;

namespace chronicle
{
  /// <summary>
  /// Static perk definition. One reusable container instance is created per perk file.
  /// </summary>
  public class PerkDefinition
  {
    public int id { get; private set; }
    /// <summary>
    /// Level numbers run from 1 to maxLevel; level 0 means not unlocked.
    /// </summary>
    public int maxLevel { get => levelInfos.Count; }
    public Texture2D icon { get; private set; }
    public string name { get; private set; }
    public string description { get; private set; }
    public string valueString { get; private set; }
    public string gainDescription { get; private set; }
    public string curDescription { get; private set; }
    public bool hasXP { get; protected set; }
    /// <summary>
    /// The race this perk's lineage belongs to; null for anything that does not descend from a race.
    /// </summary>
    public CustomizableRace? homeRace { get; internal set; }
    /// <summary>
    /// One-line player-facing summary of what this perk does in its current context. Null where the
    /// perk has none.
    /// </summary>
    public string summaryDescription { get; internal set; }

    //============================================================//
    // The following are static properties in the game instance   //

    public static Dictionary<int, PerkDefinition> gamePerkDefinitionsDict { get; private set; } = new Dictionary<int, PerkDefinition>();
    public static List<PerkDefinition> gamePerkDefinitions { get; private set; } = new List<PerkDefinition>();
    public static List<PerkDefinition> gamePerkDefinitionsWithXP { get; private set; } = new List<PerkDefinition>();
    public static void SetGamePerks( List<PerkDefinition> _perkDefinitions )
    {
      // Sorted by id because the network snapshots index perks by their position in this list.
      gamePerkDefinitions = new List<PerkDefinition>( _perkDefinitions );
      gamePerkDefinitions.Sort( ( a, b ) => a.id - b.id );
      gamePerkDefinitionsDict.Clear();
      // Add throws on a duplicate id, so two definitions sharing an id fail here.
      gamePerkDefinitions.ForEach( d => gamePerkDefinitionsDict.Add( d.id, d ) );
      gamePerkDefinitionsWithXP = GetPerksWithXP( gamePerkDefinitions );
    }
    //============================================================//
    public List<PerkLevelInfo> levelInfos { get; private set; }
    public List<(Activity activity, float weight)> xpSources { get; internal set; } = new List<(Activity, float)>();
    public List<SkillModifier> modifiers { get; internal set; } = new List<SkillModifier>();
    public List<Passive> passives { get; internal set; } = new List<Passive>();

    /// <summary>
    /// The graph parents this perk hangs off: the perks its level-1 conditions reference, as computed by
    /// <see cref="PerkGraph.Build"/>. Empty for a root.
    /// </summary>
    public List<int> parents { get; internal set; } = new List<int>();

    /// <summary>
    /// Child perks that hang off this perk, and the level of this perk that gates them.
    /// </summary>
    public List<(int perkID, int atLevel)> children { get; internal set; } = new List<(int, int)>();

    /// <summary>
    /// Perks whose unlock rules count this one, as computed by <see cref="PerkGraph.Build"/>.
    /// Re-checked when this perk's level changes.
    /// </summary>
    public int[] referencedBy { get; internal set; } = System.Array.Empty<int>();
    /// <summary>
    /// Factor that turns the stored value into the one the player is shown, where the two differ.
    /// 1 wherever they do not.
    /// </summary>
    public float displayScale { get; internal set; } = 1f;
    public Category category { get; protected set; }

    /// <summary>
    /// Static definition for a perk - the container. Multiple instances of
    /// this class are created at runtime, one for each perk file.
    /// 
    /// A perk can contain one or more levels. Level acquisition is
    /// managed on a <see cref="PerkState"/> instance.
    /// <code>
    /// General:
    /// id = 10
    /// name = Example Perk
    /// description = This is an example perk that can level up five times.
    /// 
    /// icon = replace with Texture2D from an exported icon
    /// 
    /// Levels:
    /// 1: +1 skill key
    ///     requirements:
    ///     - required level of a perk
    /// 2: +1 skill key
    /// 3: +1 skill key
    /// 4: +1 skill key
    /// 5: +1 skill key
    /// </code>
    /// </summary>
    public PerkDefinition( int _id, Category _category, string _name, string _description, string _gainDescription, string _curDescription, string _valueString, Texture2D _icon, List<PerkLevelInfo> _levelInfos )
    {
      id = _id;
      name = _name;
      description = _description;
      gainDescription = _gainDescription;
      curDescription = _curDescription;
      valueString = _valueString;
      icon = _icon;
      levelInfos = _levelInfos ?? new List<PerkLevelInfo>();
      category = _category;

      for ( int i = 0; i < levelInfos.Count; i++ )
      {
        // Levels are numbered by position, overwriting whatever level each info was built with.
        levelInfos[ i ].level = i + 1;
        // The perk tracks XP if any one level is gated by an XP condition.
        hasXP |= levelInfos[ i ].hasXP;
      }
    }

    /// <summary>
    /// Leaves the value string unset.
    /// </summary>
    public PerkDefinition( int _id, Category _category, string _name, string _description, string _gainDescription, string _curDescription, Texture2D _icon, List<PerkLevelInfo> _levelInfos ) : this( _id, _category, _name, _description, _gainDescription, _curDescription, null, _icon, _levelInfos ) { }

    /// <summary>The raw stored gain of a perk over the levels gained up to a level.</summary>
    public float GetGain( int _level, int _levelsGained = 1 ) => (float)System.Math.Round( GetValue( _level ) - GetValue( _level - _levelsGained ), 3 );
    /// <summary>The raw stored value of a perk at a level. Not scale-adjusted — that is <see cref="DisplayValue"/>'s job.</summary>
    public float GetValue( int _level ) => _level >= 1 && _level <= maxLevel ? levelInfos[ _level - 1 ].value : 0.0f;
    /// <summary>A stored value expressed as the one the player is shown, via <see cref="displayScale"/>.</summary>
    public float DisplayValue( float _value ) => _value * displayScale;
    /// <summary>
    /// The XP shown for a level is the XP condition of the level after it; the top level and beyond
    /// give 0.
    /// </summary>
    public float GetRequiredXP( int _level ) => _level + 1 <= maxLevel ? levelInfos[ _level ].requiredXP : 0;
    public string GenerateTooltipText( int _level, int _xp )
    {
      // Locked perks have no tooltip; callers get null.
      if ( _level < 1 )
        return null;

      // Header / max level message

      string header = LabelManager.Translate( _level == maxLevel ? "general.perk.tooltip.headerMaxLevel" : "general.perk.tooltip.headerWithXP" );

      // Current level.

      string text = "\n" + LabelManager.Translate( levelInfos[ _level - 1 ].descriptionOverride ?? description );
      text += "\n" + LabelManager.Translate( curDescription ?? "general.perk.defaultCur" );
      foreach ( string line in PassiveText.ShownLines( this, _level, TranslateLabel ) )
        text += "\n" + line;

      // Next level (may be overriden).

      string nextText = "";
      // At max level nothing is added about a next level.
      if ( _level < maxLevel )
      {
        nextText += "\n\n" + LabelManager.Translate( "general.perk.tooltip.next" );
        nextText += "\n" + LabelManager.Translate( levelInfos[ _level ].descriptionOverride ?? gainDescription ?? "general.perk.defaultGain" );
        // The passives the next level brings, listed the same way as the current ones.
        foreach ( string line in PassiveText.ShownLines( this, _level + 1, TranslateLabel ) )
          nextText += "\n" + line;
      }

      // Generation

      return FormatStringForLevel( header + text + nextText, _level, _xp );
    }
    public virtual string TranslateValue( float _value ) => FormatValue( _value, ( key, args ) => LabelManager.Translate( key, args ) );

    /// <summary>
    /// Falls back to the plain number when the translation returns null, for example with no value
    /// string set.
    /// </summary>
    public string FormatValue( float _value, System.Func<string, Dictionary<string, string>, string> _translate ) => _translate( valueString, new Dictionary<string, string>() { { "value", Format.FloatToString( DisplayValue( _value ), 2 ) } } ) ?? Format.FloatToString( DisplayValue( _value ), 2 );
    public Dictionary<string, string> ValueNumbers( int _level )
    {
      // At max level the next value is 0, so the gain comes out negative. Example: values 3 then 5
      // at level 1 give a gain of 2.
      float value0 = DisplayValue( GetValue( _level ) );
      float value1 = DisplayValue( GetValue( _level + 1 ) );
      float gain = DisplayValue( GetGain( _level + 1, 1 ) );
      return new Dictionary<string, string>()
      {
        { "iCur", Mathf.RoundToInt( value0 ).ToString() },
        { "fCur", Format.FloatToString( value0, 2 ) },
        { "iNext", Mathf.RoundToInt( value1 ).ToString() },
        { "fNext", Format.FloatToString( value1, 2 ) },
        { "iGain", Mathf.RoundToInt( gain ).ToString() },
        { "fGain", Format.FloatToString( gain, 2 ) },
      };
    }

    /// <summary>
    /// Icon shown for a value; none by default.
    /// </summary>
    public virtual Texture2D TranslateValueIcon( float _value ) => null;
    public virtual Color TranslateValueColor( float _value ) => Color.white;
    public virtual string TranslateLevelList( int _level ) => "";

    public string FormatStringForLevel( string _string, int _level, int _xp = 0 )
    {
      // Raw values: TranslateValue applies displayScale itself, so scaling here would apply it
      // twice.
      float valueCurrentLevel = GetValue( _level ); // scaled through TranslateValue by each translation below
      float valueNextLevel = GetValue( _level + 1 );
      Dictionary<string, string> numbers = ValueNumbers( _level );

      return LabelManager.Translate( _string, new Dictionary<string, string>()
      {
        { "name", LabelManager.Translate( name ) }, // localized name of this perk
        { "color", ColorManager.GetColorString( ColorManager.Instance.tooltipInfo2 ) }, // active color
        { "end", "</color>" }, // end color
        { "iCur", ColorManager.ColorizeString( numbers[ "iCur" ], ColorManager.Instance.tooltipInfo2 ) },
        { "fCur", ColorManager.ColorizeString( numbers[ "fCur" ], ColorManager.Instance.tooltipInfo2 ) },
        { "sCur", ColorManager.ColorizeString( TranslateValue( valueCurrentLevel ), ColorManager.Instance.tooltipInfo2 ) },
        { "iNext", ColorManager.ColorizeString( numbers[ "iNext" ], ColorManager.Instance.tooltipInfo2 ) },
        { "fNext", ColorManager.ColorizeString( numbers[ "fNext" ], ColorManager.Instance.tooltipInfo2 ) },
        { "sNext", ColorManager.ColorizeString( TranslateValue( valueNextLevel ), ColorManager.Instance.tooltipInfo2 ) },
        { "iGain", ColorManager.ColorizeString( numbers[ "iGain" ], ColorManager.Instance.tooltipInfo2 ) },
        { "fGain", ColorManager.ColorizeString( numbers[ "fGain" ], ColorManager.Instance.tooltipInfo2 ) },
        { "lvlCur", ColorManager.ColorizeString( _level.ToString(), ColorManager.Instance.tooltipInfo2 ) }, // level of this perk we're showing info on
        { "lvlNext", ColorManager.ColorizeString( ( _level + 1 ).ToString(), ColorManager.Instance.tooltipInfo2 ) },
        { "lCur", TranslateLevelList( _level ) },
        { "xp", ColorManager.ColorizeString( _xp.ToString(), ColorManager.Instance.xp ) },
        { "xpCur", ColorManager.ColorizeString( ( (int)GetRequiredXP( _level ) ).ToString(), ColorManager.Instance.xp ) },
        { "xpNext", ColorManager.ColorizeString( ( (int)GetRequiredXP( _level + 1 ) ).ToString(), ColorManager.Instance.xp ) },
      } );
    }
    public override string ToString() => LabelManager.Translate( name ) ?? "";
    protected static List<PerkDefinition> GetPerksWithXP( List<PerkDefinition> _perks )
    {
      List<PerkDefinition> ret = _perks.FindAll( p => p.hasXP );
      // Id order is what aligns the XP snapshot between host and client.
      ret.Sort( ( a, b ) => a.id - b.id );
      return ret;
    }

    // One place every generated passive line translates through.
    private static string TranslateLabel( string _key, Dictionary<string, string> _args ) => _args == null ? LabelManager.Translate( _key ) : LabelManager.Translate( _key, _args );
  }
}
