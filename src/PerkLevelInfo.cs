/*
 * Describes one level of a perk: its stored value, an optional description override, and the
 * unlock conditions that gate entering it.
 */
using System.Collections.Generic;

namespace chronicle
{
  public class PerkLevelInfo
  {
    public int level { get; set; }
    public float value { get; private set; }
    public string descriptionOverride { get; private set; }
    public string gainDescriptionOverride { get; private set; }
    public List<UnlockCondition> conditions { get; private set; }
    public bool hasXP { get; private set; }
    /// <summary>
    /// The first Condition_XP's requiredXP wins; with none, this is 0.
    /// </summary>
    public float requiredXP { get {
      foreach ( UnlockCondition condition in conditions )
        if ( condition is Condition_XP xpCond )
          return xpCond.requiredXP;
      return 0;
    } }

    public PerkLevelInfo( float _value, List<UnlockCondition> _conditions )
    {
      value = _value;
      conditions = _conditions ?? new List<UnlockCondition>();
      // Set once from each condition's kind; PerkDefinition ORs these into its own hasXP, which
      // decides whether the perk joins the XP snapshot list.
      foreach ( UnlockCondition condition in conditions )
        if ( condition.kind == ConditionKind.XP )
          hasXP = true;
    }

    public PerkLevelInfo( float _value, string _description, List<UnlockCondition> _conditions ) : this( _value, _conditions ) => descriptionOverride = _description;

    public PerkLevelInfo( float _value, UnlockCondition _condition ) : this( _value, new List<UnlockCondition>() { _condition } ) { }
    public PerkLevelInfo( float _value, string _description, UnlockCondition _condition ) : this( _value, _description, new List<UnlockCondition>() { _condition } ) { }

    public PerkLevelInfo( float _value ) : this( _value, new List<UnlockCondition>() ) { }
    public PerkLevelInfo( float _value, string _description ) : this( _value, _description, new List<UnlockCondition>() ) { }

    /// <summary>
    /// An empty condition list never counts as fulfilled, so CheckLevelUp cannot enter such a
    /// level. Otherwise every condition must pass against the unit's perk states, with this perk as
    /// caller.
    /// </summary>
    public bool IsFullfilled( PerkState _caller, Dictionary<int, PerkState> _unitPerkState ) => conditions.Count != 0 && UnlockCondition.AllMet( conditions, ConditionContext.ForPerks( _unitPerkState, _caller ) );
    public override string ToString() => $"{level} => {value}";
  }
}
