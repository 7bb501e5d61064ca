/*
 * Tracks one player's level and XP in one perk and advances them against the perk's
 * PerkDefinition. GrantXP banks XP and calls CheckLevelUp. That enters levels while the next
 * level's conditions pass, then re-checks the perks in definition.referencedBy, so one gain can
 * cascade through the unit's dictionary of states that every call passes along. The static methods
 * build and rebuild that dictionary. NetworkHelper turns it into snapshots, change masks and value
 * arrays whose positions follow the id-sorted game perk lists.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Fusion;
using EvraRex;

namespace chronicle
{
  /// <summary>
  /// Runtime state for one perk on one player.
  /// </summary>
  public class PerkState
  {
    public int id { get; private set; }
    public int level { get; private set; }
    public float currentXP { get; private set; }
    public float totalXP { get; private set; }
    public PerkDefinition definition { get; private set; }
    /// <summary>
    /// Levels are 1-based and 0 means the perk is not held, so level n reads levelInfos[n - 1].
    /// </summary>
    public PerkLevelInfo currentLevelInfo { get { return level == 0 ? null : definition.levelInfos[ level - 1 ]; } }
    /// <summary>
    /// levelInfos[level] is the level one above the current; this is null only at
    /// definition.maxLevel, not at a lower effectiveMaxLevel.
    /// </summary>
    public PerkLevelInfo nextLevelInfo { get { return level == definition.maxLevel ? null : definition.levelInfos[ level ]; } }
    public float nextLevelXP { get { return (nextLevelInfo?.conditions.Find( c => c.kind == ConditionKind.XP ) as Condition_XP)?.requiredXP ?? 0; } }
    public virtual string description { get { string text = currentLevelInfo?.descriptionOverride ?? definition.description; return LabelManager.Instance?.GetLabel( text, new Dictionary<string, string>() { { "value", currentValue.ToString() } }, null ); } }
    public virtual string nextLevelDescription { get { PerkLevelInfo inf = nextLevelInfo; if ( inf == null ) return null; string text = inf?.descriptionOverride ?? definition.description; return LabelManager.Instance?.GetLabel( text, new Dictionary<string, string>() { { "value", inf.value.ToString() } }, null ); } }
    public float currentValue { get => level == 0 ? 0 : definition.levelInfos[ level - 1 ].value; }
    /// <summary>
    /// <see cref="PerkDefinition.maxLevel"/> tightened by the graph's reachability, when one is set, and by
    /// the game rules' cap for this perk, when it has one.
    /// </summary>
    public int effectiveMaxLevel
    {
      get
      {
        // For example, maxLevel 5 with no reachability and a cap of 3 gives 3, while a cap of 0
        // leaves 5.
        int reach = GameRules.reachability == null ? definition.maxLevel : GameRules.reachability.MaxLevel( id );
        int cap = GameRules.PerkCapOf( id );
        // 0 means no cap.
        return cap <= 0 ? reach : System.Math.Min( reach, cap );
      }
    }
    /// <summary>
    /// Set on each level gained to the caller's revision plus one, and returned from GrantXP.
    /// </summary>
    public uint revision { get; set; }
    public bool notifyLevelUp { get; set; }

    public event System.Action onLevelUp;
    public event System.Action onXPGain;
    public event System.Action onChange;

    /// <summary>
    /// Throws unless the id is in PerkDefinition.gamePerkDefinitionsDict. A perk whose first level
    /// has no conditions starts at level 1, because CheckLevelUp could never enter that level.
    /// </summary>
    public PerkState( int _id )
    {
      id = _id;
      definition = PerkDefinition.gamePerkDefinitionsDict[ id ];
      if ( nextLevelInfo.conditions.Count == 0 )
      {
        level = 1;
      }
    }

    public void Load() { }

    /// <summary>
    /// Writes the level directly, without checking conditions or touching XP. A value above
    /// definition.maxLevel is ignored. Any negative value means effectiveMaxLevel; for example, -1
    /// with maxLevel 5 and a cap of 3 gives 3.
    /// </summary>
    public void SetLevel( int _level, Dictionary<int, PerkState> _unitPerksDict, bool _triggerEvents = false )
    {
      if ( _level <= definition.maxLevel )
      {
        level = _level < 0 ? effectiveMaxLevel : _level;
        if ( _triggerEvents )
        {
          LevelUpNotification();
          onLevelUp?.Invoke();
          onChange?.Invoke();
        }
      }
    }

    public void SetXP( float _xp, bool _triggerEvents = false )
    {
      currentXP = _xp;
      if ( _triggerEvents )
      {
        onXPGain?.Invoke();
        onChange?.Invoke();
      }
    }

    /// <summary>
    /// The returned revision changes only if a level is gained during this call.
    /// </summary>
    public uint GrantXP( float _xp, Dictionary<int, PerkState> _unitPerksDict, uint _perkRevision )
    {
      // A perk at its cap earns no further XP.
      if ( level >= effectiveMaxLevel ) return revision;

      totalXP += _xp;
      currentXP += _xp;

      // Bank the XP, then take whatever levels it pays for; dependents are re-checked only after a
      // level was actually gained.
      bool levelled = CheckLevelUp( _unitPerksDict, _perkRevision );
      onXPGain?.Invoke();
      // Handle_LevelUp already raised onChange for each level gained, so it is raised here only
      // when none was.
      if ( !levelled )
        onChange?.Invoke();

      return revision;
    }

    /// <summary>
    /// Can enter several levels in one call. Handle_LevelUp subtracts each entered level's XP
    /// requirement, so 250 XP against 100 then 120, with both levels passing, gains two levels and
    /// leaves 30.
    /// </summary>
    public bool CheckLevelUp( Dictionary<int, PerkState> _unitPerksDict, uint _perkRevision )
    {
      bool levelled = false;
      while ( level < effectiveMaxLevel && nextLevelInfo.IsFullfilled( this, _unitPerksDict ) )
      {
        Handle_LevelUp( _perkRevision );
        levelled = true;
      }

      // Dependents are re-checked once, after the last level. Nesting ends because a nested call
      // recurses only after gaining a level, and levels are bounded by effectiveMaxLevel.
      if ( levelled )
        CheckDependents( _unitPerksDict, _perkRevision );
      return levelled;
    }

    public string GenerateTooltipText() => definition.GenerateTooltipText( level, (int)currentXP );

    private void LevelUpNotification()
    {
      // Reaching level 1 uses the unlock texts plus a click that opens research; later levels use
      // the levelUp texts.
      if ( !notifyLevelUp || !GameRules.showsPerks ) return;
      string perkName = LabelManager.Translate( definition.name );
      string key = "notification.perk." + ( level == 1 ? "unlock" : "levelUp" );
      // Opening the research panel is routed through UIManager; PerkState holds no reference to a panel.
      int perkID = id;
      // The handler captures the local perkID copy rather than this instance.
      System.Action onClick = level == 1 ? ( () => { if ( UIManager.Exists ) UIManager.Instance.OpenResearch( perkID ); } ) : null;
      chronicle.UI.NotificationList.QueueNotification( definition.icon, LabelManager.Translate( $"{key}.title" ), LabelManager.Translate( $"{key}.text", new Dictionary<string, string>() {
        { "perk", perkName },
        { "level", level.ToString() },
        { "gain", definition.FormatStringForLevel( LabelManager.Translate( currentLevelInfo.gainDescriptionOverride ?? definition.gainDescription ?? "general.perk.defaultGain" ), level, 0 ) },
      } ), 10, _onClick: onClick );
    }

    /// <summary>
    /// levelInfos[level], read before the increment, is the level being entered. Its XP requirement
    /// is subtracted only while currentXP is positive. The revision becomes the caller's revision
    /// plus one, not this perk's.
    /// </summary>
    private void Handle_LevelUp( uint _perkRevision )
    {
      if ( currentXP > 0 )
      {
        Condition_XP pickedCondition = definition.levelInfos[ level ].conditions.Find( c => c.kind == ConditionKind.XP ) as Condition_XP;
        if ( pickedCondition != null )
          currentXP -= pickedCondition.requiredXP;
      }
      level += 1;
      revision = _perkRevision + 1;

      LevelUpNotification();
      onLevelUp?.Invoke();
      onChange?.Invoke();
    }

    private void CheckDependents( Dictionary<int, PerkState> _unitPerksDict, uint _perkRevision )
    {
      // Ids in referencedBy with no state in the dictionary are skipped.
      foreach ( int id in definition.referencedBy )
      {
        if ( _unitPerksDict.TryGetValue( id, out PerkState p ) )
          p.CheckLevelUp( _unitPerksDict, _perkRevision );
      }
    }

    public static Dictionary<int, PerkState> MakePerkStateDictionary( List<PerkDefinition> _gamePerks )
    {
      // Duplicate ids throw from Dictionary.Add, and each constructor may already start its perk
      // at level 1.
      Dictionary<int, PerkState> ret = new Dictionary<int, PerkState>();
      _gamePerks.ForEach( d =>
      {
        ret.Add( d.id, new PerkState( d.id ) );
      } );
      return ret;
    }

    public static System.Collections.Generic.Dictionary<int, PerkState> RebuildFromNetworked( System.Collections.Generic.List<PerkDefinition> _definitions, System.Collections.Generic.IEnumerable<PerkState.PerkStateNetworked> _arrived )
    {
      System.Collections.Generic.Dictionary<int, PerkState> ret = MakePerkStateDictionary( _definitions );
      foreach ( PerkState state in ret.Values )
      {
        // Zeroing everything first undoes the constructor's automatic level 1, so only arrived
        // values count.
        state.SetLevel( 0, ret );
        state.SetXP( 0, false );
      }
      if ( _arrived == null )
        return ret;

      foreach ( PerkState.PerkStateNetworked networked in _arrived )
      {
        // Entries with id 0 or an unknown id are skipped, and SetLevel drops a level above
        // maxLevel. Nothing is re-checked and no events fire here.
        if ( networked.id == 0 || !ret.TryGetValue( networked.id, out PerkState state ) )
          continue;
        state.SetLevel( networked.level, ret );
        state.SetXP( networked.xp, false );
      }
      return ret;
    }

    /// <summary>
    /// Re-resolves every level and marks dependents after the complete networked snapshot has been loaded.
    /// </summary>
    public static void CheckAll( Dictionary<int, PerkState> _unitPerksDict )
    {
      // Revision 0 is passed, so each perk gaining a level here ends at revision 1.
      foreach ( PerkState perk in _unitPerksDict.Values )
        perk.CheckLevelUp( _unitPerksDict, 0 );
    }

    /// <summary>
    /// Unknown ids are skipped. Levels are set without events, then CheckAll enters whatever
    /// further levels now pass.
    /// </summary>
    public static void LoadUnitPerks( Dictionary<int, PerkState> _unitPerksDict, Dictionary<int, int> _perkLevels )
    {
      foreach ( var e in _perkLevels )
      {
        if ( _unitPerksDict.ContainsKey( e.Key ) )
          _unitPerksDict[ e.Key ].SetLevel( e.Value, _unitPerksDict );
      }
      CheckAll( _unitPerksDict );
    }

    public override string ToString() => $"[{definition.ToString()}] @ {currentLevelInfo}";

    public class NetworkHelper
    {
      public static float[] MakeXPSnapshot( Dictionary<int, PerkState> _perks )
      {
        // Iterate PerkDefinition.gamePerkDefinitionsWithXP — the host writes [i] here AND the client
        // reconstructs by this same walk, so the two stay aligned.
        float[] ret = new float[ PerkDefinition.gamePerkDefinitionsWithXP.Count ];
        // Position i holds the current XP of gamePerkDefinitionsWithXP[i]; a listed perk missing
        // from _perks throws.
        for ( int i = 0; i < ret.Length; i++ )
          ret[ i ] = _perks[ PerkDefinition.gamePerkDefinitionsWithXP[ i ].id ].currentXP;
        return ret;
      }

      public static byte[] MakeLevelSnapshot( Dictionary<int, PerkState> _perks )
      {
        // Iterate the full list (ascending id), which aligns with the client-side rebuild that also
        // walks gamePerkDefinitions.
        byte[] ret = new byte[ PerkDefinition.gamePerkDefinitionsDict.Count ];
        // The length comes from the dictionary and the index from the list, which SetGamePerks
        // fills with the same perks. The byte cast keeps only a level's low 8 bits.
        for ( int i = 0; i < ret.Length; i++ )
          ret[ i ] = (byte)_perks[ PerkDefinition.gamePerkDefinitions[ i ].id ].level;
        return ret;
      }

      public static float[] GenerateXPArray( List<PerkState> _changedPerks )
      {
        // Sorts the caller's list in place by id, so values follow an id-sorted mask order; an
        // empty list gives null.
        _changedPerks.Sort( ( a, b ) => a.definition.id - b.definition.id );
        if ( _changedPerks.Count == 0 )
          return null;

        float[] ret = new float[ _changedPerks.Count ];
        for ( int i = 0; i < _changedPerks.Count; i++ )
          ret[ i ] = _changedPerks[ i ].currentXP;
        return ret;
      }

      public static byte[] GenerateLevelArray( List<PerkState> _changedPerks )
      {
        // Same ordering and empty rule as GenerateXPArray.
        _changedPerks.Sort( ( a, b ) => a.definition.id - b.definition.id );
        if ( _changedPerks.Count == 0 )
          return null;

        byte[] ret = new byte[ _changedPerks.Count ];
        for ( int i = 0; i < _changedPerks.Count; i++ )
          ret[ i ] = (byte)_changedPerks[ i ].level;
        return ret;
      }

      /// <summary>
      /// The perks whose entry differs between two snapshots taken over <c>_definitions</c>, in
      /// definition order.
      /// </summary>
      public static List<PerkState> GetSnapshotDifferences<T>( List<PerkDefinition> _definitions, Dictionary<int, PerkState> _perks, T[] _previous, T[] _current )
      {
        List<PerkState> ret = new List<PerkState>();
        // Both arrays need at least _definitions.Count entries, entry i belonging to
        // _definitions[i].
        for ( int i = 0; i < _definitions.Count; i++ )
          if ( !EqualityComparer<T>.Default.Equals( _previous[ i ], _current[ i ] ) )
            ret.Add( _perks[ _definitions[ i ].id ] );
        return ret;
      }

      /// <summary>
      /// Creates a bitmask of perk <c>_maskDefinitions</c>, where the perk at index <c>i</c> is changed when bit
      /// <c>i % 8</c> (least significant first) of byte <c>i / 8</c> is 1.
      /// </summary>
      public static byte[] CreatePerkChangeMask( List<PerkDefinition> _maskDefinitions, List<PerkState> _changedPerks )
      {
        // For example, 10 definitions need 2 bytes, and a changed perk at index 9 sets bit 1 of
        // byte 1. Perks absent from the list set nothing, and an empty list gives null.
        int paddedBitMaskBytes = MaskBytes( _maskDefinitions.Count );
        if ( paddedBitMaskBytes == 0 )
          return null;
        byte[] mask = new byte[ paddedBitMaskBytes ];
        _changedPerks.ForEach( p =>
        {
          int idx = _maskDefinitions.IndexOf( p.definition );
          if ( idx != -1 )
            SetBit( mask, idx );
        } );
        return mask;
      }

      public static List<PerkState> GetChangedPerksFromMask( byte[] _mask, List<PerkDefinition> _maskDefinitions, Dictionary<int, PerkState> _perksDict )
      {
        int paddedBitMaskBytes = MaskBytes( _maskDefinitions.Count );
        List<PerkState> ret = new List<PerkState>();
        if ( paddedBitMaskBytes == 0 )
          return ret;
        // Over an id-sorted list, this order matches the arrays GenerateXPArray and
        // GenerateLevelArray build from the same changed perks, so the i-th perk pairs with the
        // i-th value.
        for ( int i = 0; i < _maskDefinitions.Count; i++ )
          if ( GetBit( _mask, i ) )
            ret.Add( _perksDict[ _maskDefinitions[ i ].id ] );
        return ret;
      }

      // Ceil( perkCount / 8 )
      private static int MaskBytes( int perkCount ) => ( perkCount + 7 ) / 8;

      private static void SetBit( byte[] _mask, int _idx )
      {
        // For index 13: byte 13 >> 3 = 1, bit 13 & 7 = 5.
        int byteIdx = _idx >> 3;
        int bitIdx = _idx & 0b111;
        _mask[ byteIdx ] |= (byte)( 1 << bitIdx );
      }

      private static bool GetBit( byte[] _mask, int _idx )
      {
        int byteIdx = _idx >> 3;
        int bitIdx = _idx & 0b111;
        return ( _mask[ byteIdx ] & ( 1 << bitIdx ) ) != 0;
      }
    }

    /// <summary>Network struct that represents the <c>id</c>, <c>level</c> and <c>xp</c> of a perk.</summary>
    [StructLayout( LayoutKind.Explicit, Size = 8 )]
    [NetworkStructWeaved( 2 )]
    public struct PerkStateNetworked : INetworkStruct
    {
      // 2 words = 8 bytes: id at byte 0, level at byte 2, xp at byte 4.
      public const int WORDS = 2;
      [FieldOffset( 0 )] public short id;
      [FieldOffset( 2 )] public byte level;
      [FieldOffset( 4 )] public float xp;

      /// <summary>
      /// Carries currentXP but not totalXP. The casts keep only the id's low 16 bits and the
      /// level's low 8 bits.
      /// </summary>
      public static PerkStateNetworked FromPerkState( PerkState _state )
      {
        return new PerkStateNetworked()
        {
          id = (short)_state.id,
          level = (byte)_state.level,
          xp = _state.currentXP,
        };
      }
    }
  }
}
