/*
 * Runs the arena deathmatch mode on top of the multiplayer base. It takes the tree layout, act and
 * XP rules from the match ruleset and the session properties. Heroes spawn at the spawn point
 * farthest from living players, and each hero gets a default set of skills and an action bar. On
 * the state authority, a bot count read from the session properties creates an enemy director in
 * Init. Ticks, tick shifts and bot deaths are then forwarded to that director, and all other unit
 * deaths go to the base handling.
 */
using Fusion;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace chronicle;


public class GameMode_Arena_Deathmatch : GameMode_Multiplayer
{
    /// <summary>
    /// Assigned in Init, so it is null until Init has run.
    /// </summary>
    public List<SpawnPoint> Spawns { get; private set; }
    protected override TreeVisibility treeVisibility => TreeVisibilityFor(RulesetOfMatch());

    /// <summary>
    /// With no ruleset picked, this falls back to the arena's default ruleset. If that is also
    /// null, or the ruleset sets no layout, the mode default Next is used.
    /// </summary>
    public static TreeVisibility TreeVisibilityFor(MatchRulesetType? _ruleset) =>
        MatchRulesetDescription.TreeVisibilityOf(_ruleset ?? MatchRulesetDescription.DefaultFor(GameModeType.Arena_Deathmatch), TreeVisibility.Next);
    protected override Act act => StartingPerks.SwiftAct(SessionFilter.TierOf(Runner?.SessionInfo?.Properties));

    public const float MATCH_SECONDS = 600f;
    protected override float matchSeconds => MATCH_SECONDS;

    private EnemyDirector enemyDirector;


    protected override void Init()
    {
        base.Init();
        Spawns = SpawnPoint.AllSpawns;
        if (HasStateAuthority)
        {
            // Zero, and so no director, when there are no session properties, the key is missing
            // or its value is not an int.
            int botCount = Runner?.SessionInfo?.Properties != null && Runner.SessionInfo.Properties.TryGetValue(MatchRulesetDescription.SETTING_BOT_COUNT, out var bots) && bots.PropertyValue is int requested ? requested : 0;
            if (botCount > 0)
                enemyDirector = new EnemyDirector(this, botCount);
        }
    }

    public override void Tick(float _delta)
    {
        base.Tick(_delta);
        // The second argument tells the director to hold while the match is over or frozen.
        if (HasStateAuthority && enemyDirector != null)
            enemyDirector.Tick((int)Runner.Tick, MatchPhases.IsOver(Phase) || MatchFreeze.ShouldSkipTick(Phase));
    }

    protected override void OnShiftTicks(int _ticks)
    {
        enemyDirector?.Shift(_ticks);
    }

    protected override void OnUnitDeath(UnitBase _unit, PlayerRef? _killer)
    {
        // Bot deaths go only to the director and never reach the base handler. Clients simply drop
        // them.
        if (_unit is UnitEnemy bot)
        {
            if (HasStateAuthority)
                enemyDirector?.OnBotDied(bot, (int)Runner.Tick);
            return;
        }
        base.OnUnitDeath(_unit, _killer);
    }

    protected override Transform GetHeroSpawnPoint(PlayerRef _player)
    {
        return FarthestSpawnFromPlayers();
    }

    /// <summary>
    /// For each candidate spawn, takes the distance to its nearest player, then returns the spawn
    /// whose nearest player is farthest away. Example: spawn A with players 5 and 20 units off
    /// scores 5, and spawn B with players 12 and 30 off scores 12, so B wins. Ties keep candidate
    /// order because OrderByDescending is stable.
    /// </summary>
    public Transform FarthestSpawnFromPlayers(ICollection<Transform> _exclude = null)
    {
        List<UnitPlayer> players = Players.ToList().FindAll(p => p.Value != null).ConvertAll(p => p.Value);
        List<SpawnPoint> ourSpawns = _exclude == null || _exclude.Count == 0 ? Spawns : Spawns.FindAll(sp => !_exclude.Contains(sp.transform));
        // If the exclusion removes every spawn, all spawns are used again rather than none.
        if (ourSpawns.Count == 0) ourSpawns = Spawns;

        // Randomise on startup (doesn't matter if no players to seed via this method).
        if (players.Count == 0)
            return ourSpawns[UnityEngine.Random.Range(0, ourSpawns.Count)].transform;

        List<KeyValuePair<SpawnPoint, float>> minDist = new();
        ourSpawns.ForEach(
            s =>
            {
                float closestDist = float.MaxValue;
                players
                .ForEach(
                    p =>
                    {
                        float dist = Vector3.Distance(s.transform.position, p.transform.position);
                        if (dist < closestDist)
                            closestDist = dist;
                    });
                minDist.Add(new KeyValuePair<SpawnPoint, float>(s, closestDist));
            });
        minDist = minDist.OrderByDescending(kv => kv.Value).ToList();
        return minDist[0].Key.transform;
    }

    /// <summary>
    /// Each skill is offered only if its definition exists, the perks unlock it and it can be
    /// created with the given slot levels. Otherwise it is null.
    /// </summary>
    public static void BuildDefaults(Func<int, SkillDefinition> _definition, Dictionary<int, PerkState> _perksDict, out List<Skill> _skills, out ActionBarSettings _bar)
    {
        Skill Offer(GameMode_withChronicle.SkillID _id, Dictionary<int, int> _slots)
        {
            SkillDefinition definition = _definition((int)_id);
            return definition == null || !SkillUnlocks.IsUnlocked(definition, _perksDict) || !definition.CanCreate(_perksDict, _slots)
                ? null : definition.CreateSkill(_perksDict, _slots);
        }

        {
            // Heal and Dash share this one computed slot level.
            int telekinesisLevel = TelekinesisMath.DefaultSlotLevel(2, 1, _perksDict);
            Skill fireball = Offer(GameMode_withChronicle.SkillID.Fireball, new Dictionary<int, int> { { 3, 1 } });
            Skill iceShard = Offer(GameMode_withChronicle.SkillID.IceShard, new Dictionary<int, int> { { 3, 1 } });
            Skill heal = Offer(GameMode_withChronicle.SkillID.Heal, new Dictionary<int, int> { { 2, telekinesisLevel } });
            Skill dash = Offer(GameMode_withChronicle.SkillID.Dash, new Dictionary<int, int> { { 2, telekinesisLevel } });
            Skill tourniquet = Offer(GameMode_withChronicle.SkillID.Tourniquet, new Dictionary<int, int> { { 1, 1 } });
            _skills = new List<Skill>();
            // _skills keeps only the skills that could be created, in this order.
            foreach (var s in new Skill[] { fireball, iceShard, heal, dash, tourniquet })
                if (s != null) _skills.Add(s);
            // Unused slots stay null, so the bar keeps the whole slot order.
            _bar = new ActionBarSettings(fireball, iceShard, heal, dash, null, null, tourniquet, null);
        }
    }

    protected override void GetHeroDefaults(Dictionary<int, PerkState> _perksDict, out List<Skill> _skills, out ActionBarSettings _bar)
    {
        BuildDefaults(id => skillDefinitions.Find(d => d.id == id), _perksDict, out _skills, out _bar);
    }

    protected override bool grantsXP => MatchRulesetDescription.GrantsXP(RulesetOfMatch());

    public override float AdjustXP(PerkState _perk, float _xp)
    {
        // Returns zero for every perk when the ruleset grants no XP, or when RaceXp refuses this
        // perk under the ruleset. Otherwise the amount passes through unchanged.
        if (!grantsXP || !RaceXp.AllowsXp(_perk.id, RulesetOfMatch()))
            return 0f;
        return _xp;
    }

    protected override void LoadPlayerPerks(Dictionary<int, PerkState> _player)
    {
        // Seats the player in the tree of the session's starting tier.
        var props = Runner?.SessionInfo?.Properties;
        // Falls back to tier 1 when the property is missing or is not an int.
        int tier = props != null && props.TryGetValue(MatchRulesetDescription.SETTING_START_TIER, out var tierProperty) && tierProperty.PropertyValue is int tierValue ? tierValue : 1;
        PerkState.LoadUnitPerks(_player, StartingPerks.SwiftLevels(null, tier));
        // Race gating runs after the tier's levels are loaded and works from a snapshot of them.
        RaceGating.Enforce(_player, loadingRace, RaceGating.LevelSnapshot(_player), true);
    }
}
