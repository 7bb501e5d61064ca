/*
 * Runs a two-team football playground match on Fusion, where the state authority seats each joiner
 * into a sixteen-slot networked team table and clears the slot when the player leaves. Team 0
 * marks an empty slot, so an unseated player reads as team 0. The server counts goals into two
 * networked scores and hands the scorer's credit to FootballGoalCredit. Heroes get a fixed kit
 * from BuildDefaults, and the spawn lists read at spawn time are filled in Init.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using JetBrains.Annotations;
using UnityEngine; 

namespace chronicle
{
	public class GameMode_Playground_Football : GameMode_Multiplayer, IGameMode_withTeams
	{
		public readonly static IReadOnlyCollection< int > ALLOWED_SKILLS = new List<int>{ 21, 20, 2002, 200, 201, 1000, 1001 }; // pick a spawn, telekinesis, extinguish fire (self), healing blessings, resurrection, pinwheel, link
		public const int TELEKINESIS_CAP = 5, WATER_LEVEL = 3;
		public const float MATCH_SECONDS = 600f; //Playground always exactly 10 minutes
		public readonly static IReadOnlyDictionary< int, int > PERK_CAPS = new Dictionary<int,int>{ {3000, 5}, {20, 1}, {21, 1}, {22, 1}, {23, 1}, {24, 1}, {25, 3}}; //max tplvl 5, pick a spawn-capped, mana&stamina limited to only 3lvl
		public readonly static IReadOnlyCollection< int > HIDDEN_PERKS = new List< int > { 20, 21, 22, 23, 24, 25 }; 
		public readonly static IReadOnlyCollection< int > SHOWN_ATTRIBUTES = new List< int > { 10, 11, 12, 13, 14, 15};
		
		protected override IReadOnlyCollection<int> allowedSkills => ALLOWED_SKILLS;
		protected override IReadOnlyDictionary<int, int> perkCaps => PERK_CAPS;
		protected override IReadOnlyCollection< int > alwaysShownPerks => SHOWN_ATTRIBUTES;
		protected override IReadOnlyCollection< int > neverShownPerks => HIDDEN_PERKS;
		protected override bool showsResearch => false;
		protected override bool showsPerks => false;
		protected override TreeVisibility treeVisibility => TreeVisibility.Hidden;
		protected override bool grantsXP => false;
		/// <summary>
		/// Because grantsXP is false in this mode, every XP amount comes back as 0; the
		/// pass-through branch only matters to a subclass that overrides grantsXP.
		/// </summary>
		public override float AdjustXP( PerkState _perk, float _xp )
		{
			if ( !grantsXP )
				return 0;
			return _xp;
		}
		public override MatchStatsKind statsKind => MatchStatsKind.Football;


		protected override float matchSeconds => MATCH_SECONDS;


		/// <summary>
		/// An unseated player finds the default table entry, so this yields team 0 rather than
		/// throwing.
		/// </summary>
		protected override byte MatchTeamOf( PlayerRef _player )
		{
			return (byte)FindPlayerFootballData( _player ).team;
		}
		protected override (int own, int other) MatchTeamScores => ( TeamRed_Score, TeamBlue_Score );

		[ Networked ] public int TeamBlue_Score { get; set; }
		[ Networked ] public int TeamRed_Score { get; set; }
		/// <summary>
		/// Sixteen slots bound how many players can hold a team; an entry with team 0 is free,
		/// which is also what PlayerLeft writes back.
		/// </summary>
		[ Networked, Capacity( 16 ) ] public NetworkArray< PlayerFootballData > PlayerFootballDatas { get; }
		public List< SpawnPoint > TeamBlue_Spawns { get; private set; }
		public List< SpawnPoint > TeamRed_Spawns { get; private set; }
		
		
		
		

		/// <summary>
		/// Only the server changes scores: goal 1 adds to TeamBlue_Score, goal 2 to TeamRed_Score,
		/// and any other value changes neither, though a named scorer is still credited.
		/// </summary>
		public void ScoreGoal( int _goalOfTeam, PlayerRef? _scorer )
		{
			if ( !Runner.IsServer )
				return;

			// The goal count stays in this game's own vocabulary: the side that
			// was scored on. FootballGoalCredit adapts it to what a progression
			// model counts, which goes overboard or stays out, and to whom.
			if ( _goalOfTeam == 1 )
				TeamBlue_Score++;
			else if ( _goalOfTeam == 2 )
				TeamRed_Score++;

			if ( _scorer != null )
				CreditGoal( (PlayerRef)_scorer, FootballGoalCredit.Decide( _goalOfTeam, FindPlayerFootballData( (PlayerRef)_scorer ).team ) );
		}
		
		/// <summary>
		/// Copies the networked array into a list and returns the player's first entry, or a
		/// default entry with team 0 when none matches.
		/// </summary>
		public PlayerFootballData FindPlayerFootballData( PlayerRef _player ) 
			=> PlayerFootballDatas.ToArray( ).ToList( ).Find( ( data ) => data.player == _player );

		// read through the team contract, for the shared scoreboard
		public int TeamOf( PlayerRef _player )
		{
			return MatchTeamOf( _player );
		}
		public int TeamCount => 2;

		protected override void Init()
		{
			base.Init();
			TeamRed_Spawns = SpawnPoint.GetSpawnsForTeam( 1 );
			TeamBlue_Spawns = SpawnPoint.GetSpawnsForTeam( 2 );
		}

		// Written from the player loop, after passing the shared admission gate.
		public override void PlayerJoined( PlayerRef _player )
		{
			if ( Object.HasStateAuthority )
			{
				int blueCount = PlayerFootballDatas.ToArray( ).ToList( ).FindAll( ( data ) => data.team == 1 ).Count;
				int redCount = PlayerFootballDatas.ToArray( ).ToList( ).FindAll( ( data ) => data.team == 2 ).Count;

				int freeSlot = PlayerFootballDatas.ToArray( ).ToList( ).FindIndex( ( data ) => data.team == 0 );
				// With all sixteen slots taken the joiner is logged and left unseated, yet
				// base.PlayerJoined still runs, so it reads as team 0.
				if ( freeSlot < 0 )
				{
					Debug.LogError( $"No free team slot for player { _player.PlayerId }!" );
				}
				else
				{
					// Team 2 wins only when it is smaller: with three on team 1 and two on team 2
					// the joiner gets team 2; with two and two it gets team 1.
					int team = redCount < blueCount ? 2 : 1;
					PlayerFootballDatas.Set( freeSlot, new PlayerFootballData
					{
						player = _player,
						team = team
					} );
				}
			}

			base.PlayerJoined( _player );
		}

		public override void PlayerLeft( PlayerRef _player )
		{
			if ( Object.HasStateAuthority )
			{
				int existingPlayerFootballData = PlayerFootballDatas.ToArray( ).ToList( ).FindIndex( ( data ) => data.player == _player );
				if ( existingPlayerFootballData >= 0 )
					PlayerFootballDatas.Set( existingPlayerFootballData, default );
			}
			base.PlayerLeft( _player );
		}

		protected override Transform GetHeroSpawnPoint( PlayerRef _player )
		{
			PlayerFootballData data = FindPlayerFootballData( _player );

			// Team 1 spawns at TeamRed_Spawns[0], which Init fills from team 1's points; any other
			// team, including an unseated 0, uses TeamBlue_Spawns[0]. Each list needs at least one
			// point.
			return data.team != 1 ? TeamBlue_Spawns[ 0 ]?.transform : TeamRed_Spawns[ 0 ]?.transform;
		}
		
		/// <summary>
		/// Builds six skills through the caller's factory and an eight-slot action bar whose fifth
		/// and sixth slots stay empty.
		/// </summary>
		public static void BuildDefaults(
			System.Func< int, Dictionary< int, int >, Skill > _create,
			int _telekinesisLevel, int _waterLevel,
			out List< Skill > _skills, out ActionBarSettings _bar )
		{
			Skill spawnPoint = _create( 1000, new Dictionary< int, int > { { 3, 1 } } );
			Skill spawnPoint2 = _create( 1001, new Dictionary< int, int > { { 3, 1 } } );
			Skill telekinesis = _create( 20, new Dictionary< int, int > { { 2, _telekinesisLevel } } );
			Skill telekinesis2 = _create( 21, new Dictionary< int, int > { { 2, _telekinesisLevel } } );
			Skill healingBlessing = _create( 200, new Dictionary< int, int > { { 1, 1 } } );
			Skill waterSpring = _create( 2002, new Dictionary< int, int > { { 1, 5 }, { 2, _waterLevel }, { 3, 0 } } );
				//self-extinguish needs the gauge, and a soul-empowered effect

			_skills = new List< Skill > { spawnPoint, spawnPoint2, telekinesis, telekinesis2, healingBlessing, waterSpring };

			_bar = new ActionBarSettings( spawnPoint, spawnPoint2, telekinesis, telekinesis2, null, null, healingBlessing, waterSpring );
		}
		// FIXED skills; only the telekinesis and water levels come from the capped perks
		protected override void GetHeroDefaults( Dictionary< int, PerkState > _perksDict, out List< Skill > _skills, out ActionBarSettings _bar )
		{
			// Every id must exist in skillDefinitions, and the perk dictionary must hold perks
			// 3000 and 25, or these lookups throw.
			BuildDefaults(
				_create: ( id, levels ) => skillDefinitions.Find( d => d.id == id ).CreateSkill( _perksDict, levels ),
				_telekinesisLevel: _perksDict[3000].level,
				_waterLevel: _perksDict[25].level,
				out _skills, out _bar );
		}

		/// <summary>
		/// A player's slot in the networked team table: the player and the team it plays for.
		/// </summary>
		[ System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Explicit, Size = 8 ) ]
		public struct PlayerFootballData : INetworkStruct
		{
			[ System.Runtime.InteropServices.FieldOffset( 0 ) ] public PlayerRef player;
			/// <summary>
			/// The team sits at byte offset 4, inside the struct's declared 8-byte size.
			/// </summary>
			[ System.Runtime.InteropServices.FieldOffset( 4 ) ] public int team;
		}
	} 
}
