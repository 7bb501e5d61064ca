using System;
using System.Collections.Generic;

namespace chronicle
{
  /// <summary>
  /// Derived dependency graph over perks and stats, computed from definitions that already exist
  /// in code. Nothing here is authored per perk or per stat.
  /// <para>
  /// A perk's parent is simply a perk its own unlock rules reference — perk levels by
  /// <see cref="Condition_PerkLevel"/> and stat values by <see cref="Condition_StatValue"/> (through
  /// <see cref="StatDefinition_Perk"/>).
  /// </para>
  /// </summary>
  public static class PerkGraph
  {
    /// <summary>
    /// Walks the perk rules once, registers each perk as a dependent of the perks it references
    /// (<see cref="PerkDefinition.referencedBy"/>) and records the parents its first level is gated by
    /// (<see cref="PerkDefinition.parents"/>), along with the matching children on each parent.
    /// </summary>
    public static void Build( List<PerkDefinition> _perks, List<StatDefinition> _stats )
    {
      // Later definitions with a repeated id overwrite earlier ones, so the last perk or stat
      // listed under an id is the one edges resolve against.
      Dictionary<int, PerkDefinition> byId = new Dictionary<int, PerkDefinition>();
      _perks.ForEach( p => byId[ p.id ] = p );
      Dictionary<int, StatDefinition> statById = new Dictionary<int, StatDefinition>();
      _stats.ForEach( s => statById[ s.id ] = s );

      // Keyed only by perks in the list, so a reference to an unknown perk id is dropped rather
      // than creating an entry.
      Dictionary<int, HashSet<int>> dependents = new Dictionary<int, HashSet<int>>();
      foreach ( PerkDefinition perk in _perks )
      {
        dependents[ perk.id ] = new HashSet<int>();
        // Reset before the walk so rebuilding the graph never doubles up parents or children from
        // an earlier call.
        perk.parents = new List<int>();
        perk.children = new List<(int, int)>();
      }

      foreach ( PerkDefinition perk in _perks )
      {
        // Reverse index — every perk referenced by any of this perk's levels.
        foreach ( PerkLevelInfo level in perk.levelInfos )
          foreach ( UnlockCondition condition in level.conditions )
            foreach ( int source in Sources( condition, statById ) )
              if ( source != perk.id && dependents.TryGetValue( source, out HashSet<int> set ) )
                set.Add( perk.id );

        // A perk with no levels still registers as a dependent above, but has no level 1 to take
        // parents from.
        if ( perk.levelInfos.Count == 0 )
          continue;

        // The parents are whatever level 1 counts.
        foreach ( UnlockCondition condition in perk.levelInfos[ 0 ].conditions )
          if ( TryEdge( condition, statById, byId, out int parent, out int edgeLevel ) && parent != perk.id
               && !perk.parents.Contains( parent ) )
          {
            perk.parents.Add( parent );
            // Safe to index here because TryEdge only reports parents found in byId. edgeLevel is
            // -1 when a stat requirement is never reached.
            byId[ parent ].children.Add( ( perk.id, edgeLevel ) );
          }
      }

      foreach ( PerkDefinition perk in _perks )
      {
        // A HashSet has no defined order, so it is copied out and sorted to give the same re-check
        // order on host and clients.
        int[] refs = new int[ dependents[ perk.id ].Count ];
        dependents[ perk.id ].CopyTo( refs );
        Array.Sort( refs ); // stable order for deterministic re-check traversal
        perk.referencedBy = refs;
      }
    }

    /// <summary>Every perk id a condition (possibly hybrid) is counted against.</summary>
    public static IEnumerable<int> Sources( UnlockCondition _c, Dictionary<int, StatDefinition> _stats )
    {
      // A stat condition counts against every perk the stat depends on, not only its base perk; an
      // unknown stat yields nothing.
      if ( _c is Condition_PerkLevel pl )
        yield return pl.perkID;
      else if ( _c is Condition_StatValue sv && _stats.TryGetValue( sv.statID, out StatDefinition stat ) )
        foreach ( int source in stat.perkDependencies )
          yield return source;
    }

    /// <summary>
    /// The structural edge a condition defines, when it has one.
    /// <para>
    /// A <see cref="Condition_StatValue"/> counted against a perk stat descends a graph edge once the
    /// referenced perk reaches the level that first produces that many. A stat that is not tied to a
    /// base perk yields no edge.
    /// </para>
    /// </summary>
    public static bool TryEdge( UnlockCondition _c, Dictionary<int, StatDefinition> _stats, Dictionary<int, PerkDefinition> _perks, out int _parent, out int _atLevel )
    {
      // Defaults returned when no edge applies; -1 also marks an edge whose level could not be
      // found.
      _parent = 0;
      _atLevel = -1;

      if ( _c is Condition_PerkLevel pl && _perks.ContainsKey( pl.perkID ) )
      {
        _parent = pl.perkID;
        _atLevel = pl.requiredLevel;
        return true;
      }

      // Only perk stats with a known base perk form an edge; other stats still appear in Sources
      // but never as parents.
      if ( _c is Condition_StatValue sv && _stats.TryGetValue( sv.statID, out StatDefinition stat )
           && stat is StatDefinition_Perk perkStat && _perks.TryGetValue( perkStat.basePerkID, out PerkDefinition basePerk ) )
      {
        _parent = perkStat.basePerkID;
        // Found by walking the base perk's own curve, so the level is the one that genuinely
        // produces the requirement. A requirement no level reaches leaves the level at -1.
        for ( int lvl = 1; lvl <= basePerk.maxLevel; lvl++ )
          if ( basePerk.GetValue( lvl ) * perkStat.basePerkMultiplier >= sv.requiredValue )
          {
            // Example: values 2, 4, 6 with multiplier 1.5 and a requirement of 5 give level 2,
            // since 4 × 1.5 = 6 is the first value reaching 5.
            _atLevel = lvl;
            break;
          }
        return true;
      }

      return false;
    }

    /// <summary>
    /// The parent set a set of unlock conditions defines — one entry per perk a condition references,
    /// first occurrence wins. This is the same edge derivation <see cref="Build"/> applies, exposed for
    /// callers asking what a set of conditions hangs off.
    /// </summary>
    public static List<int> ParentsOf( List<UnlockCondition> _conditions )
    {
      // Resolved against the global game definitions, so this only matches Build once SetGamePerks
      // has run on the same perks.
      List<int> parents = new List<int>();
      foreach ( UnlockCondition condition in _conditions )
        if ( TryEdge( condition, StatDefinition.gameStatDefintions, PerkDefinition.gamePerkDefinitionsDict,
                      out int parent, out _ ) && !parents.Contains( parent ) )
          parents.Add( parent );
      return parents;
    }
  }
}
