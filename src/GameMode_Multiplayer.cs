/*
 * Runs a networked multiplayer match on top of the chronicle game mode. The state authority admits
 * joining players, either at once or after an async progression lookup, and spawns their heroes
 * from per-player data. It then sends perk level and XP changes to each remote player's unit and
 * tracks match stats, race XP and a match record. Tick drives population changes, freeze handling,
 * the match end and the post-match vote, while Render runs on every device to cache rejoin details
 * and to leave once the match ends or is aborted. In a dedicated match, a user who drops without
 * announcing it keeps their seat and their hero is held out of the world, so they can adopt it
 * under a new ref with their stats and credits carried over.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Fusion;
using Fusion.Addons.Physics;
using Fusion.Sockets;

namespace chronicle
{
    /// <summary>
    /// The networked properties here and in the regions below are Fusion-replicated state. The
    /// private dictionaries and flags are per-device bookkeeping, and the host-side admission,
    /// population and post-match paths fill them only on the state authority.
    /// </summary>
    public class GameMode_Multiplayer : GameMode_withChronicle, IGameMode_withPlayer, IGameMode_withSelectedUnit, IGameMode_loadPlayerConfig, IGameMode_withRespawnPlayer, IDedicatedMatchView
    {
        /// <summary>
        /// Seconds of simulation time between XP sync passes in CheckPlayerSync_XP. Level changes
        /// are compared on every tick instead, because the level pass has no throttle.
        /// </summary>
        const float XP_SYNC_TIME = 1f;
        
        [Header("Player Configurations")]
        [SerializeField] private UnitPlayer playerPrefab = default;
        [SerializeField] private PlayerPerksData perksConfig = default;
        
        /// <summary>
        /// Host-side data per player ref: perks, stats, skills, action bars, look, name and the
        /// last level and XP snapshots sent to that player's unit. Entries are made on admission or
        /// on first spawn and removed when the player leaves normally or a held stint is settled. A
        /// held seat's entry survives the drop until SettleHeldStint runs.
        /// </summary>
        protected Dictionary<PlayerRef, PlayerUnitData> PlayerDatas { get; set; } = new Dictionary<PlayerRef, PlayerUnitData>();
        /// <summary>
        /// Tracks progression admissions per ref. PlayerJoined stops when Begin returns false, so a
        /// second join callback for a ref that is still being resolved does not start another
        /// lookup.
        /// </summary>
        private readonly ProgressionAdmissions progressionAdmissions = new ProgressionAdmissions();
        /// <summary>
        /// Both progression resolvers are handed to ProgressionResolvers.For together with the
        /// match ruleset, which picks the one to use. They are settable so another resolver can be
        /// put in place.
        /// </summary>
        public IProgressionResolver ProgressionResolver { get; set; } = new ApiProgressionResolver();
        public IProgressionResolver SeasonResolver { get; set; } = new ApiSeasonResolver();
        /// <summary>
        /// Race of the look currently being loaded. LoadServerPlayerData sets it just before
        /// LoadPlayerPerks so the overridable default-perk loader can read it. It keeps the last
        /// loaded player's race afterwards.
        /// </summary>
        protected CustomizableRace loadingRace { get; private set; } = CustomizableRace.Human;
        /// <summary>
        /// Used by LookUpName to turn a verified join proof into a display name.
        /// </summary>
        public IIdentityResolver IdentityResolver { get; set; } = new ApiIdentityResolver();
        /// <summary>
        /// Simulation time at which the next XP sync pass may run. It starts at 0, so the first
        /// pass runs on the first tick that reaches it.
        /// </summary>
        private float nextXPSync = default;

        /// <summary>
        /// Match details cached in Render while the runner is running. NotifyDisconnect, Reconnect
        /// and HostLeftApplies read them after the runner or its session may already be gone.
        /// </summary>
        private MatchRulesetType? matchRuleset;
        /// <summary>
        /// Latches true the first render the local player has an entry in Players. It is passed to
        /// ProgressionRejection.WasRefusedOnJoin together with the ruleset and the closing state.
        /// </summary>
        private bool localHeroSeen;
        private bool localIsClient;
        private string rejoinSession;
        private Dictionary<string, SessionProperty> rejoinProperties;
        /// <summary>
        /// Latches true once the match is seen as dedicated. It selects the dedicated rejoin path
        /// in Reconnect and the drop note in NotifyDisconnect.
        /// </summary>
        private bool rejoinDedicated;

        /// <summary>
        /// Networked map from player ref to hero, holding up to 16 entries. A null value stands for
        /// a player who is present but has no body: a dead hero waiting for its queued respawn, or
        /// a returning user whose respawn was delayed. ContainsKey still counts both.
        /// </summary>
        [Networked, Capacity(16)] public NetworkDictionary<PlayerRef, UnitPlayer> Players { get; }
        /// <summary>
        /// Running total of ticks the unit marks have been shifted by for filling and pauses.
        /// LiveTickNow passes it to HeldClock.LiveTick.
        /// </summary>
        [Networked] public int FrozenTicks { get; set; }

        /// <summary>
        /// The physics component whose delta multiplier HoldPhysics set to zero, and the multiplier
        /// to put back. A non-null heldPhysics means physics is currently held, which stops the
        /// saved value from being overwritten by the zero on later frozen ticks.
        /// </summary>
        private RunnerSimulatePhysics3D heldPhysics;
        private float heldPhysicsScale = 1f;
        
        //Player
        public UnitPlayer player
        {
            get
            {
                // Looks up the local ref. Both a missing entry and a null entry (dead, awaiting
                // respawn) give null.
                if (Players.TryGet(Runner.LocalPlayer, out UnitPlayer unit))
                {
                    return unit;
                }
                else
                {
                    return null;
                }
            }
        }
        
        //IGameMode_withPlayer
        public UnitBase selectedUnit
        {
            get
            {
                // The selected unit is always the local player's hero, so it is null whenever
                // player is null.
                return player;
            }
        }
        
        public override void EnableGameMode()
        {
            // Init runs before the base enable. The state is set to Running before StartMatch, so
            // the match clock or the filling phase starts while the mode already counts as
            // running.
            Init();
            
            base.EnableGameMode();
            state = GameModeState.Running;
            
            StartMatch();
        }
        
        public Dictionary<int, PerkState> GetPlayerPerks(PlayerRef _player)
        {
            // Returns the host-side perk dictionary itself. It is null for a player with no data
            // yet, for example while an API admission is still pending.
            if (PlayerDatas.TryGetValue(_player, out PlayerUnitData pd))
            {
                return pd.playerPerks;
            }
            return null;
        }
        
        public override void CloseGame()
        {
            // The four closing steps each run only while the state is not yet Closing. A repeated
            // CloseGame after the base has moved the state on therefore does not leave, save or
            // finish the record again.
            if (state != GameModeState.Closing)
            {   
                MatchLoadouts.LeaveMatch();
            }
            
            // Race XP is flushed before HostXpSaver.SaveAll so the last partial accrual is part of
            // the save. The flush needs a readable networked object, hence the MatchReadable
            // check.
            if (state != GameModeState.Closing && MatchReadable)
            {
                FlushRaceXp();
            }

            if (state != GameModeState.Closing)
            {
                HostXpSaver.SaveAll();
            }

            if (state != GameModeState.Closing)
            {
                FinishMatchRecord();
            }

            base.CloseGame();
        }
        
        protected void OnRoundEnded()
        {
            // RenderMatchEnd calls this once per device. Every device tells the loadouts the round
            // ended, but only the authority saves XP.
            MatchLoadouts.RoundEnded();

            if (HasStateAuthority)
            {
                HostXpSaver.SaveAll();
            }
        }

        public override void Tick(float _delta)
        {
            // The population advances first, so a pause, resume or abort decided on this tick
            // already decides whether this tick is frozen.
            TickPopulation();

            // While frozen, only the perk level and XP sync runs. Tick actions such as respawns,
            // race XP, the record, the post-match vote and the match-end check wait until play
            // resumes.
            bool frozen = MatchFreeze.ShouldSkipTick(Phase);

            HoldPhysics(frozen);

            if (frozen)
            {
                FrozenTick();
                return;
            }

            // Runs the tick actions due now, among them the queued respawns, and reports each unit
            // death to OnUnitDeath.
            GameMode_helpers.Tick_default(tick, tickActions, _delta, OnUnitDeath);

            TickRaceXp();
            TickMatchRecord();
            TickPostMatch();

            // Once the session has been handed to the continuation, perk sync, the match-end check
            // and the base tick no longer run here.
            if (postContinued)
            {
                return;
            }

            CheckPlayerSync();

            // The end is checked only by the authority while playing. An untimed match has
            // MatchEndTick 0 (see StartMatch), and that value goes to MatchClock.IsOver as it is.
            if (HasStateAuthority && Phase == MatchPhase.Playing && MatchClock.IsOver(MatchEndTick, (int)Runner.Tick))
            {
                EndMatch();
            }

            base.Tick(_delta);
        }

        public override void PlayerJoined(PlayerRef _player)
        {
            // Only the authority admits players. A ref already present in Players is ignored,
            // which makes a repeated join callback harmless.
            if (!Object.HasStateAuthority)
                return;
            if (Players.ContainsKey(_player))
                return;

            // A player joining during the post-match vote or reveal is seated as a late joiner
            // before admission starts.
            PostMatchJoin(_player);

            // Rulesets admitted through the API resolve the player asynchronously, and the spawn
            // then happens in AcceptProgressionPlayer. Any other ruleset spawns the hero at once
            // with locally built data.
            if (MatchRulesetDescription.AdmitsThroughApi(RulesetOfMatch()))
            {
                if (!progressionAdmissions.Begin (_player))
                    return;

                // The admission task is not awaited here. TaskObserver watches it under a label
                // that names the player.
                TaskObserver.Observe(AdmitProgressionPlayer(_player),
                    $"Progression admission for player {_player.PlayerId}");
                return;
            }

            SpawnAndRegister(_player);
        }

        public override void PlayerLeft(PlayerRef _player)
        {
            // HoldSeat runs before the authority check and may keep a dropped dedicated player's
            // seat and hero, returning true. It also returns true for a superseded old connection,
            // whose stint AdmitThroughPopulation already ended, so the normal leave below is
            // skipped in both cases.
            if (HoldSeat(_player))
            {
                return;
            }

            if (!HasStateAuthority)
                return;

            // The order matters. The race XP flush reads the player's data, so it comes before the
            // PlayerDatas entry is removed. RecordLeave reads the player's stats row, so it comes
            // before RemoveMatchStatsRow.
            progressionAdmissions.Leave(_player);

            PostMatchLeave(_player);
            FlushRaceXp(_player);
            HostXpSaver.SavePlayer(_player.PlayerId);
            PlayerDatas.Remove(_player);
            RecordLeave(_player);
            RemoveMatchStatsRow(_player);

            // The hero object is destroyed only when a value is stored for the ref. A null entry
            // (dead player) is still removed from the map.
            if (Players.TryGet(_player, out UnitPlayer pl))
            {
                Players.Remove(_player);
                ChronicleObject.DestroyChronicleObject(pl.gameObject);

                Debug.Log($"Player {_player.PlayerId} left!");
            }
        }
        
        protected virtual void OnUnitDeath(UnitBase _unit, PlayerRef? _killer)
        {
            // The is-pattern together with the null check also filters out a destroyed Unity
            // object.
            if (_unit is UnitPlayer p && p != null)
            {
                // Stats are credited only on the authority while playing. A kill attributed to a
                // bot credits nobody and instead clears the victim's damage history in the ledger,
                // so that damage gives no later assist.
                if (HasStateAuthority && Phase == MatchPhase.Playing)
                {
                    if (!KillAttribution.IsBotKill(_killer))
                    {
                        CreditDeath(p, _killer);
                    }
                    else
                    {
                        ForgetDeath(p);
                    }
                }

                // The entry is set to null rather than removed, so the player still counts as
                // present while the respawn waits. The input authority ref identifies the player.
                Players.Set(p.Object.InputAuthority, null);
                QueueHeroRespawn(p.Object.InputAuthority);
            }
        }

        protected virtual void QueueHeroRespawn(PlayerRef _player, float _timeOffset = 10)
        {
            // No respawn is queued once the match has ended.
            if (Phase == MatchPhase.Ended)
                return;

            // The default 10-second delay is converted to ticks. DelayReturningRespawn uses the
            // same 10 seconds as the full respawn time when it scales a returning player's
            // remaining wait.
            GameMode.QueueTickAction(_player, TickAction_Player.ActionType.Respawn, GameMode.TimeToTicks(_timeOffset));
        }

        /// <summary>
        /// Respawn Player Character for the current player.
        /// </summary>
        public virtual void RespawnPlayerUnit(PlayerRef _player)
        {
            // Only the authority spawns. This is the target of the queued Respawn tick action.
            if (!HasStateAuthority)
                return;

            // SpawnPlayerUnit reuses the player's stored data and rebuilds only the stats
            // dictionary. The new unit replaces the null placeholder through Set.
            UnitPlayer unitPlayer = SpawnPlayerUnit(_player).GetComponent<UnitPlayer>();
            Players.Set(_player, unitPlayer);

            // The new body gets a full XP sync.
            if (PlayerDatas.TryGetValue(_player, out PlayerUnitData respawned))
                respawned.xpSnapshots = null;
        }
        
        //Members
        private void SpawnAndRegister(PlayerRef _player)
        {
            // Guards against a second spawn for the same ref. The stats row and the record join
            // follow only a real spawn.
            if (Players.ContainsKey(_player))
                return;

            UnitPlayer newPlayer = SpawnPlayerUnit(_player).GetComponent<UnitPlayer>();
            Players.Add(_player, newPlayer);
            AddMatchStatsRow(_player);
            RecordJoin(_player);

            Debug.Log($"Player {_player.PlayerId} joined now!");
        }

        private async Task AdmitProgressionPlayer(PlayerRef _player)
        {
            // The population check may refuse and disconnect the joiner. It may also first await
            // the saves of an earlier stint by the same user, so the resolve below only starts
            // once those are settled.
            if (!await AdmitThroughPopulation(_player))
                return;

            // Resolve sends the connection token and session name to the resolver picked for this
            // ruleset. It then calls AcceptProgressionPlayer with the resolved data or
            // RejectProgressionPlayer on refusal.
            await progressionAdmissions.Resolve
            (
                _player,
                Runner.GetPlayerConnectionToken(_player),
                Runner.SessionInfo.Name,
                ProgressionResolvers.For(RulesetOfMatch(), ProgressionResolver, SeasonResolver),
                AcceptProgressionPlayer,
                RejectProgressionPlayer
            );
        }
        
        private void AcceptProgressionPlayer(PlayerRef _player, ProgressionJoinData _join, MatchPlayerData _resolved)
        {
            // Authority and presence are checked again because this callback runs after awaits,
            // during which the player may already have been spawned.
            if (!HasStateAuthority)
                return;
            if (Players.ContainsKey(_player))
                return;

            // The look prefers a held hero's look for a returning dedicated user. The name is
            // passed through PlayerNames.Valid, and perks and XP factor come from the resolved
            // progression.
            PlayerUnitData playerData = new PlayerUnitData()
            {
                look = HeldLookOr(_join.userId, _join.look),
                name = PlayerNames.Valid(_resolved.name),
                playerPerks = ProgressionPerks.FromApi(perkDefinitions, _resolved.progression),
                xpFactor = _resolved.xpFactor,
            };
            // Leaver XP and lifetime counters are bound onto the perk dictionary before
            // PerkState.CheckAll runs over it.
            LeaverXp.Bind(playerData.playerPerks, playerData);
            LifetimeCounters.Bind(playerData.playerPerks, LifetimeCounters.FromTotals(_resolved.counters));
            PerkState.CheckAll(playerData.playerPerks);
            // Race gating is applied to the resolved perks for the look's race. The gated entries
            // are kept on the data, and HostXpSaver and CreditRaceXp read them.
            playerData.gatedByRace = RaceGating.Enforce
            (
                playerData.playerPerks,
                RaceOfLook(playerData.look),
                RaceGating.LevelSnapshot(playerData.playerPerks),
                RaceGating.IsExcludedRuleset(RulesetOfMatch())
            );
            // The player data is registered before the spawn, which reads it.
            LoadPlayerConfiguration(_player, playerData);
            // The indexer overwrites any data left on this ref.
            PlayerDatas[_player] = playerData;
            // A returning dedicated user first tries to adopt their held hero. If there is none, a
            // user whose hero was dead gets the rest of their respawn time. Only if neither
            // applies is a fresh hero spawned.
            if (!TryAdoptHeldHero(_player, _join.userId, playerData))
            {
                if (!DelayReturningRespawn(_player, _join.userId))
                    SpawnAndRegister(_player);
            }
            // Connecting to the population runs after the spawn paths, so the carried stats of a
            // returning user can be folded into the stats row those paths add.
            ConnectToPopulation(_player, _join.userId);
            StartRaceXp(_player, RaceOfLook(playerData.look));
            // The XP saver is given everything needed to save this player later: join data,
            // resolved data, session, ruleset, perks and the race-gated entries.
            HostXpSaver.Register
            (
                _player.PlayerId,
                _join,
                _resolved,
                Runner.SessionInfo.Name,
                RulesetOfMatch(),
                playerData.playerPerks,
                playerData.gatedByRace
            );
            RecordIdentify(_player, _join.userId, playerData.name);
        }

        private void RejectProgressionPlayer(PlayerRef _player)
        {
            // Refusals are ignored while closing or off the authority.
            if (!HasStateAuthority || state == GameModeState.Closing)
                return;

            // ProgressionRejection receives both a disconnect action for a remote ref and a
            // leave-game action, along with the local ref and the last refusal code, and chooses
            // between them.
            ProgressionRejection.Reject
            (
                _player,
                Runner.LocalPlayer,
                p => Runner.Disconnect(p),
                () => MenuReturn.LeaveGame(this, this),
                NotifyRefused,
                RulesetOfMatch(),
                progressionAdmissions.LastRefusalCode
            );
        }

        private static void NotifyRefused(string _title, string _text)
        {
            // Queues the refusal as a UI notification with no icon argument.
            UI.NotificationList.QueueNotification(null, _title, _text);
        }

        protected override void NotifyDisconnect(NetDisconnectReason _reason)
        {
            // Runs from cached fields only, because the runner may already be stopped when the
            // disconnect is reported.
            if (rejoinDedicated)
                UI.RejoinLobby.NoteDropped(Time.realtimeSinceStartupAsDouble);

            // The refusal notice is shown only when the cached state says the local player was
            // refused on join rather than dropped later.
            if (ProgressionRejection.WasRefusedOnJoin(matchRuleset, localHeroSeen, state == GameModeState.Closing))
                ProgressionRejection.Notify(NotifyRefused, matchRuleset, null);
        }

        protected override void Reconnect()
        {
            // mode captures this instance for the failure callbacks, which may run after the
            // awaits.
            GameMode mode = this;

            // A dedicated match rejoins through the API and the matchmaking lobby, and a failure
            // notes the drop again before showing the reconnect-failed dialog. Any other match
            // rejoins the cached session with the cached ruleset and properties.
            if (rejoinDedicated)
            {
                TaskObserver.Observe(DedicatedRejoin.Run(async () => await API.Rejoin(true), UI.MatchmakingLobby.JoinFor(NetworkManager.JoinAssigned, null, null, null), () => UI.MatchmakingLobby.ClientIfAny?.JoinPending ?? false, delegate
                {
                    UI.RejoinLobby.NoteDropped(Time.realtimeSinceStartupAsDouble);
                    HostLeftDialog.ReconnectFailed(NotifyRefused, () => MenuReturn.LeaveGame(mode, mode));
                }), "Reconnect");
            }
            else
            {
                TaskObserver.Observe(NetworkManager.RejoinMultiplayer(rejoinSession, matchRuleset, rejoinProperties,
                    delegate { HostLeftDialog.ReconnectFailed(NotifyRefused, () => MenuReturn.LeaveGame(mode, mode)); }), "Reconnect");
            }
        }

        protected override bool HostLeftApplies()
        {
            // The host-left dialog depends on whether this device was a client, whether it is
            // closing, and whether it was refused on join.
            bool closing = state == GameModeState.Closing;

            return HostLeftDialog.Applies(localIsClient, closing,
                ProgressionRejection.WasRefusedOnJoin(matchRuleset, localHeroSeen, closing));
        }

        public override void Render()
        {
            base.Render();

            // Render can run before the runner starts or after it stops, so caching and the end
            // handlers wait for a running runner.
            if (Runner == null || !Runner.IsRunning)
                return;

            // The ??= assignments keep the first values seen, so the cached ruleset and session
            // name survive while the runner shuts down.
            matchRuleset ??= RulesetOfMatch();
            localIsClient = Runner.IsClient;
            rejoinSession ??= Runner.SessionInfo?.Name;

            if (IsDedicatedMatch)
                rejoinDedicated = true;

            // The session properties are copied into a new dictionary the first time they are
            // available, so Reconnect has them after the session info is gone.
            if (rejoinProperties == null && Runner.SessionInfo?.Properties != null)
                rejoinProperties = new Dictionary<string, SessionProperty>(Runner.SessionInfo.Properties);

            // Presence of the local ref in Players counts even when its hero is null, for example
            // after a death.
            if (!localHeroSeen && (player != null || Players.ContainsKey(Runner.LocalPlayer)))
                localHeroSeen = true;

            // Both end handlers run on every device. RenderMatchAborted acts only on clients.
            RenderMatchEnd();
            RenderMatchAborted();
        }
        
        private GameObject SpawnPlayerUnit(PlayerRef _player)
        {
            // Loads existing data or builds it for a player with none. The stats are rebuilt on
            // every spawn, so a respawned body gets new stat objects over the same perk
            // dictionary.
            PlayerUnitData pd = LoadServerPlayerData(_player);
            pd.playerStats = MakeStatsDict(pd.playerPerks);
            Transform spawnPoint = GetHeroSpawnPoint(_player);

            // The hero is spawned with the player as input authority. A missing spawn point passes
            // null position and rotation. The callback fills the spawned unit from the captured
            // data: perks, stats, skills, action bars, the look encoded for the wire, and the
            // name.
            return NetworkManager.Spawn(playerPrefab.gameObject, spawnPoint?.position, spawnPoint?.rotation, _player, (runner, o) =>
            {
                UnitPlayer spawnedPlayer = o.GetComponent<UnitPlayer>();

                spawnedPlayer.InitPlayerByHost(pd.playerPerks, pd.playerStats, skillDefinitions, pd.playerSkills, pd.playerActionBars);

                spawnedPlayer.SetLookByHost(LookWire.Encode(CustomizableCatalog.Default, pd.look));
                spawnedPlayer.SetNameByHost(pd.name);
            });
        }
        
        protected PlayerUnitData LoadServerPlayerData(PlayerRef _player)
        {
            // Existing data is returned as it is. The else branch builds data for a player who has
            // none, such as the host's own player or a joiner under a ruleset that does not admit
            // through the API.
            if(PlayerDatas.TryGetValue(_player, out PlayerUnitData data))
            {
                return data;
            }
            else
            {
                data = new PlayerUnitData();
                
                //we won't recive this data for sure - so we set it manually.
                byte[] identityToken = _player == Runner.LocalPlayer
                    ? null : Runner.GetPlayerConnectionToken(_player);

                ProgressionJoinData proof = null;
                // A verified proof needs a token that JoinIdentity.TryReadProof accepts for this
                // ruleset.
                bool verifiedV2 = identityToken != null
                    && JoinIdentity.TryReadProof(CustomizableCatalog.Default, RulesetOfMatch(), identityToken, out proof);

                // Look source by case: the local player uses its multiplayer look, a verified
                // joiner uses the proof's look, and any other joiner's raw token is decoded with a
                // default fallback.
                data.look = _player == Runner.LocalPlayer ? HeroLooks.ForMultiplayer() : verifiedV2 ? proof.look : LookWire.DecodeOrDefault(CustomizableCatalog.Default, identityToken);
                data.name = _player == Runner.LocalPlayer ? PlayerNames.Valid(AccountManager.Instance?.User?.name) : string.Empty;
                
                // Rulesets with starting perks get local default perks for the look's race.
                // Otherwise an error is logged and perks are built from no API progression, with
                // race gating applied to them.
                if (StartingPerks.AppliesTo(RulesetOfMatch()))
                {
                    data.playerPerks = PerkState.MakePerkStateDictionary(perkDefinitions);
                    loadingRace = RaceOfLook(data.look);
                    LoadPlayerPerks(data.playerPerks);
                }
                else
                {
                    Debug.LogError($"Player {_player.PlayerId}: an API ruleset without its admitted perks - no local starting levels are set (Q-06)");
                    data.playerPerks = ProgressionPerks.FromApi(perkDefinitions, null);
                    RaceGating.Enforce(data.playerPerks, RaceOfLook(data.look), RaceGating.LevelSnapshot(data.playerPerks), RaceGating.IsExcludedRuleset(RulesetOfMatch()));
                }

                // Skills, action bars and lifetime counters are set before the entry is added.
                LoadPlayerConfiguration(_player, data);
                
                // Add is used because this branch runs only when the lookup above found no entry.
                PlayerDatas.Add(_player, data);

                // A verified join proof gets its name looked up.
                if (verifiedV2)
                    TaskObserver.Observe(LookUpName(_player, data, proof, Runner.SessionInfo.Name), $"Identity lookup for player {_player.PlayerId}");

                return data;
            }
        }

        private async Task LookUpName(PlayerRef _player, PlayerUnitData _pd, ProgressionJoinData _proof, string _session)
        {
            // The lookup result replaces the name only when it is not empty.
            string looked = await JoinIdentity.Lookup(_proof, _session, IdentityResolver);

            // The result is also dropped once the game is closing.
            if (looked.Length == 0 || state == GameModeState.Closing)
                return;
            // The object may have despawned or lost authority during the await.
            if (Object == null || !Object.IsValid || !HasStateAuthority)
                return;
            // The reference comparison with the captured data object means a stale lookup cannot
            // rename fresh data of a rejoined player on the same ref.
            if (!PlayerDatas.TryGetValue(_player, out PlayerUnitData current) || current != _pd)
                return; //the player left - or left and rejoined into fresh data - during the lookup.

            // The data's name is set first, so later respawns use it. The record is identified,
            // and a live hero gets the name through SetNameByHost.
            _pd.name = looked;
            RecordIdentify(_player, _proof.userId, looked);

            if (Players.TryGet(_player, out UnitPlayer unit) && unit != null && unit.Object != null && unit.Object.IsValid)
                unit.SetNameByHost(_pd.name);
        }
        
        private void LoadPlayerConfiguration(PlayerRef _player, PlayerUnitData _pd)
        {
            // Rulesets that tally lifetime counters get an empty counter set bound when none is
            // bound yet. Any bound counters then record the race being played, taken from the
            // look.
            if (LifetimeCounters.TalliesIn(RulesetOfMatch()) && LifetimeCounters.Of(_pd.playerPerks) == null)
                LifetimeCounters.Bind(_pd.playerPerks, new LifetimeCounters());

            if (LifetimeCounters.Of(_pd.playerPerks) is LifetimeCounters counters)
                counters.playing = RaceOfLook(_pd.look);
            
            // Only the local player has saved loadouts on this device. Every remote player gets an
            // empty skill list and eight blank action bars.
            if(_player == Runner.LocalPlayer)
            {
                LoadClientPlayerConfig(_pd.playerPerks, out List<Skill> playerSkills, out List<ActionBarSettings> playerActionBars);
                _pd.playerSkills = playerSkills;
                _pd.playerActionBars = playerActionBars;
            }
            else
            {
                _pd.playerSkills = new List<Skill>();
                _pd.playerActionBars = new List<ActionBarSettings>();
                for (int i = 0; i < 8; i++)
                {
                    _pd.playerActionBars.Add(new ActionBarSettings());
                }
            }
        }
        
        public virtual void LoadClientPlayerConfig(Dictionary<int, PerkState> _perksDict, out List<Skill> _skills, out List<ActionBarSettings> _actionBars)
        {
            // A saved loadout for the match's loadout scope takes precedence.
            if (MatchLoadouts.TryLoad(LoadoutScopeOfMatch(), skillDefinitions, _perksDict, out _skills, out _actionBars))
                return;

            // Without a saved loadout, the hero defaults are used, skills still locked by the
            // perks are dropped from them, and the toolbar becomes the only action bar.
            GetHeroDefaults(_perksDict, out _skills, out ActionBarSettings _toolbar);

            SkillUnlocks.DropLocked(_perksDict, _skills, _toolbar);

            _actionBars = new List<ActionBarSettings>() { _toolbar };
        }
        
        public override void SavePlayerData()
        {
            // Nothing is saved once the game is closing.
            if (state == GameModeState.Closing)
                return;

            // Only the local player's hero is saved. Nothing happens while it is dead or missing.
            UnitPlayer unit = player;

            if (unit == null)
                return;

            SavePlayerData(unit);
        }

        public override bool SavePlayerData(UnitPlayer _unit)
        {
            // Nothing is saved once the game is closing.
            if (state == GameModeState.Closing)
                return false;

            if (_unit is null)
                return false;

            // Returns the loadout store's result, saving skills and action bars under the match's
            // loadout scope.
            return MatchLoadouts.Save(LoadoutScopeOfMatch(), _unit.skills, _unit.GetActionBars());
        }
        
        /// <summary>
        /// Starting level of the soul perks; -1 leaves it to the defaults.
        /// </summary>
        protected virtual int soulLevel => -1;

        /// <summary>
        /// Passed to LoadDefaultPerks next to soulLevel. A derived mode overrides it to set its own
        /// starting level.
        /// </summary>
        protected virtual int telekinesisLevel => -1;

        /// <summary>
        /// Set the player perks to their defaults.
        /// </summary>
        /// <param name="_player">The perks dictionary to load.</param>
        protected virtual void LoadPlayerPerks(Dictionary<int, PerkState> _player)
        {
            // The level snapshot is taken from the dictionary before the defaults are loaded into
            // it. The race comes from loadingRace, set by the caller.
            GameMode_helpers.LoadDefaultPerks(_player, perksConfig, soulLevel, telekinesisLevel, loadingRace, RulesetOfMatch(), RaceGating.LevelSnapshot(_player));
        }

        protected string LoadoutScopeOfMatch()
        {
            // Read from the session properties on every call. The null-conditionals cover a
            // missing runner or session info.
            return SessionFilter.LoadoutScopeOf(Runner?.SessionInfo?.Properties);
        }

        /// <summary>
        /// Null when the session carries no ruleset. Several callers treat that as a ruleset that
        /// neither accrues race XP nor tallies counters.
        /// </summary>
        protected MatchRulesetType? RulesetOfMatch()
        {
            return SessionFilter.RulesetOf(Runner?.SessionInfo?.Properties);
        }

        protected static CustomizableRace RaceOfLook(CharacterAppearance _look)
        {
            // A null look counts as Human.
            return _look == null ? CustomizableRace.Human : _look.race;
        }

        /// <summary>
        /// Builds a new stat list against the given perk dictionary on each call. The ids are used
        /// as they stand and turned into a dictionary by Stat.MakeStatDictionary.
        /// </summary>
        protected override Dictionary<int, Stat> MakeStatsDict(Dictionary<int, PerkState> _perksDict)
        {            
            List<Stat> _newStatList = new List<Stat>()
            {
                //Resources
                new StatResource(1, 0, null, _perksDict),
                new StatScalar(2, _perksDict),
                new StatResource(3, 0, null, _perksDict),
                new StatScalar(4, _perksDict),
                new StatResource(5, 0, null, _perksDict),
                new StatScalar(6, _perksDict),
                
                //Stats
                new StatScalar(10, _perksDict),
                new StatScalar(11, _perksDict),
                new StatScalar(12, _perksDict),
                new StatScalar(13, _perksDict),
                new StatScalar(14, _perksDict),
                
                //Primary
                new StatScalar(20, _perksDict),
                new StatScalar(21, _perksDict),
                new StatScalar(22, _perksDict),
                new StatScalar(23, _perksDict),
                new StatScalar(24, _perksDict),
                new StatScalar(25, _perksDict),
                
                //Secondary
                new StatScalar(33, _perksDict),
                new StatScalar(34, _perksDict),
                new StatScalar(35, _perksDict),
                new StatScalar(31, _perksDict),
                new StatScalar(32, _perksDict),
                new StatScalar(36, _perksDict),
                new StatScalar(37, _perksDict),
                new StatScalar(38, _perksDict),
                new StatScalar(39, _perksDict),
                
                //Tertiary
                new StatScalar(41, _perksDict),
                new StatScalar(40, _perksDict),
                //Item Caps
                new StatScalar(100, _perksDict),
                new StatScalar(101, _perksDict),
                new StatScalar(102, _perksDict),
                new StatScalar(103, _perksDict),
                new StatScalar(104, _perksDict),
            };
            
            return Stat.MakeStatDictionary(_newStatList);
        }
        
        private void CheckPlayerSync()
        {
            // Levels are compared every tick and XP at most once per XP_SYNC_TIME. PlayerDatas is
            // filled by the authority's admission and spawn paths.
            CheckPlayerSync_Level();
            CheckPlayerSync_XP();
        }
        
        private void CheckPlayerSync_Level()
        {            
            foreach (KeyValuePair<PlayerRef, PlayerUnitData> kvp in PlayerDatas)
            {
                // The host's own player is skipped, since its unit lives on this device.
                if(kvp.Key != Runner.LocalPlayer)
                {
                    //Get unit for player
                    if (Players.TryGet(kvp.Key, out UnitPlayer u) && u != null)
                    {
                        //Make lvl snapshot from perksDict
                        byte[] levelSnapshot = PerkState.NetworkHelper.MakeLevelSnapshot(kvp.Value.playerPerks);
                        
                        //Get all changed perks by checking current snapshot against last
                        List<PerkState> diff = null;
                        // Without a previous snapshot nothing is sent, because the first pass only
                        // stores a baseline. CommitAdoption seeds this baseline from the adopted
                        // hero, so only real differences follow.
                        if (kvp.Value.levelSnapshots != null)
                            diff = PerkState.NetworkHelper.GetSnapshotDifferences<byte>(PerkDefinition.gamePerkDefinitions, kvp.Value.playerPerks, kvp.Value.levelSnapshots, levelSnapshot);
                        
                        // The snapshot is stored before the empty check, so the next tick compares
                        // against the current levels.
                        kvp.Value.levelSnapshots = levelSnapshot;

                        // The quiet flag is used up on this pass whether or not anything is sent.
                        bool quietSync = kvp.Value.quietLevelSync;
                        kvp.Value.quietLevelSync = false;

                        if (diff == null || diff.Count == 0)
                            continue;
                        
                        // The change mask marks which perks changed, and the level array lists
                        // their new levels.
                        byte[] changeMask = PerkState.NetworkHelper.CreatePerkChangeMask(PerkDefinition.gamePerkDefinitions, diff);
                        byte[] levelArray = PerkState.NetworkHelper.GenerateLevelArray(diff);
                        // XP values are sent only for the changed perks that have XP.
                        float[] xpArray = PerkState.NetworkHelper.GenerateXPArray
                        (
                            diff.FindAll
                            (
                                delegate (PerkState p)
                                {
                                    return p.definition.hasXP; 
                                }
                            )
                        );
                        
                        // A quiet sync uses the separate quiet RPC. CommitAdoption requests it for
                        // the first differences after an adoption.
                        if (quietSync)
                            u.RPC_SyncLevelQuiet(changeMask, levelArray, xpArray);
                        else
                            u.RPC_SyncLevel(changeMask, levelArray, xpArray);
                    }
                }
            }

        }
        
        private void CheckPlayerSync_XP()
        {
            //skip if time not reached.
            if (nextXPSync > Runner.SimulationTime)
                return;

            foreach (KeyValuePair<PlayerRef, PlayerUnitData> kvp in PlayerDatas)
            {
                if(kvp.Key != Runner.LocalPlayer)
                {
                    //Get unit for player
                    if (Players.TryGet(kvp.Key, out UnitPlayer u) && u != null)
                    {
                        //Make lvl snapshot from playerData'
                        float[] xpSnapshot = PerkState.NetworkHelper.MakeXPSnapshot(kvp.Value.playerPerks);
                        
                        List<PerkState> diff = null;
                        // A null snapshot means a full sync, which sends every perk that has XP.
                        // This is the first pass for a player and the first pass after
                        // RespawnPlayerUnit clears it.
                        if (kvp.Value.xpSnapshots == null)
                        {
                            diff = PerkDefinition.gamePerkDefinitionsWithXP.ConvertAll((PerkDefinition d) => kvp.Value.playerPerks[d.id]);
                        }
                        else
                        {
                            // Otherwise only the XP perks whose value differs from the last
                            // snapshot are sent.
                            diff = PerkState.NetworkHelper.GetSnapshotDifferences<float>(PerkDefinition.gamePerkDefinitionsWithXP, kvp.Value.playerPerks, kvp.Value.xpSnapshots, xpSnapshot);
                        }
                        
                        // The new snapshot is stored even when nothing changed.
                        kvp.Value.xpSnapshots = xpSnapshot;

                        if (diff.Count == 0)
                            continue;
                        
                        // The mask is built over the XP perk list, not over all perks.
                        byte[] changeMask = PerkState.NetworkHelper.CreatePerkChangeMask(PerkDefinition.gamePerkDefinitionsWithXP, diff);
                        float[] xpArray = PerkState.NetworkHelper.GenerateXPArray(diff);

                        u.RPC_SyncXP(changeMask, xpArray);
                    }
                }
            }
            
            // The next pass is timed from now rather than from the previous due time. A long gap
            // therefore leads to one pass, not a burst of catch-up passes.
            nextXPSync = Runner.SimulationTime + XP_SYNC_TIME;
        }
		
        /// <summary>
        /// The tick the match's tick-counted systems read: the frozen clock tick while the match is frozen, the runner's tick otherwise.
        /// </summary>
        public int ViewTick
        {
            get
            {
                // Example: frozen while paused with PauseStartTick 5000, this reads 5000 even as
                // the runner ticks on. Once playing again, it reads the runner's tick.
                return MatchFreeze.ShouldSkipTick(Phase) ? ClockTick : (int)Runner.Tick;
            }
        }

        /// <summary>
        /// While the match is frozen only the perk level and XP sync keeps running.
        /// </summary>
        private void FrozenTick()
        {
            // A level or XP change made during the freeze, such as race XP credited on pausing,
            // still reaches the units.
            CheckPlayerSync();
        }

        /// <summary>
        /// Stops the physics simulation while the match is frozen, by setting the runner's physics delta multiplier
        /// to zero, and restores the previous multiplier once it runs again. Host only.
        /// </summary>
        private void HoldPhysics(bool _frozen)
        {
            // Clients never touch physics. A runner without the 3D physics component is left as it
            // is.
            if (!HasStateAuthority || Runner == null)
                return;

            // The first frozen tick saves the current multiplier and sets it to 0. Later frozen
            // ticks do nothing because heldPhysics is set. Example: a multiplier of 1 is saved,
            // held at 0, and put back to 1 on the first tick that is not frozen.
            if (_frozen && heldPhysics == null)
            {
                if (!Runner.TryGetComponent(out RunnerSimulatePhysics3D physics))
                    return;

                heldPhysics = physics;
                heldPhysicsScale = physics.DeltaTimeMultiplier;
                physics.DeltaTimeMultiplier = 0;
            }
            else if (!_frozen && heldPhysics != null)
            {
                heldPhysics.DeltaTimeMultiplier = heldPhysicsScale;
                heldPhysics = null;
            }
        }

        /// <summary>
        /// Pauses the match: every player's race XP is credited up to now, the pause start and the abort deadline are published.
        /// </summary>
        private void EnterPause(int _now)
        {
            // Only a dedicated match with a population pauses.
            if (!HasStateAuthority || population == null)
                return;

            // Race XP is credited up to the current tick, so none accrues for paused time. Resume
            // later rebases the clock instead of crediting.
            foreach (PlayerRef Player in new List<PlayerRef>(PlayerDatas.Keys))
            {
                CreditRaceXp(Player);
            }

            // PauseStartTick freezes ClockTick. The abort deadline is published so clients can
            // show how long the pause may last.
            PauseStartTick = _now;
            PhaseDeadlineTick = population.AbortTick;
            ResumeTick = 0;

            SetPhase(MatchPhase.Paused);
        }

        /// <summary>
        /// Back to playing: the tick marks are shifted by the paused ticks, buttons are reseeded and the pause marks are cleared.
        /// </summary>
        private void Resume(int _pausedTicks)
        {
            if (!HasStateAuthority)
                return;

            // The marks are shifted before the phase returns to Playing, so the match clock and
            // unit timers do not count the pause.
            ShiftTickMarks(_pausedTicks);
            // Buttons are recollected so the first played tick does not compare against input from
            // before the pause.
            ReseedButtons();

            PauseStartTick = 0;
            PhaseDeadlineTick = 0;
            ResumeTick = 0;

            SetPhase(MatchPhase.Playing);
        }

        /// <summary>
        /// Moves the match clock, the race XP accrual marks and the unit tick marks forward by the given ticks,
        /// so they only count the time spent playing.
        /// </summary>
        private void ShiftTickMarks(int _ticks)
        {
            if (!HasStateAuthority || Runner == null || _ticks <= 0)
                return;

            (int start, int end) = MatchClock.Shift(MatchStartTick, MatchEndTick, _ticks);
            MatchStartTick = start;
            MatchEndTick = end;

            // The race XP clock is rebased to now rather than shifted, because EnterPause already
            // credited every player up to the pause.
            raceXpClock.Rebase((int)Runner.Tick);

            ShiftUnitMarks(_ticks);
        }

        private void ShiftUnitMarks(int _ticks)
        {
            if (!HasStateAuthority || Runner == null || _ticks <= 0)
                return;

            // FrozenTicks keeps a running total of all shifts for HeldClock.LiveTick.
            FrozenTicks += _ticks;

            // A copy of AllUnits is walked, and destroyed entries are skipped.
            foreach (UnitBase UnitBase in new List<UnitBase>(UnitBase.AllUnits))
            {
                if (UnitBase != null)
                    UnitBase.ShiftTicks(_ticks);
            }

            Interactable.ShiftAll(_ticks);
            // The ledger keeps simulation seconds, so the ticks are converted. Example: 300 ticks
            // at a delta of 1/60 s move it by 5 s.
            ledger.Shift(_ticks * Runner.DeltaTime);

            // The hook runs last, after units, interactables and the ledger have moved.
            OnShiftTicks(_ticks);
        }

        /// <summary>
        /// Override to shift a derived mode's own tick marks. It runs after filling ends and after
        /// each pause.
        /// </summary>
        protected virtual void OnShiftTicks(int _ticks)
        {
        }

        /// <summary>
        /// Recollects every initialized player's input, so the first played tick after a hold reads fresh buttons.
        /// </summary>
        private void ReseedButtons()
        {
            foreach (UnitBase UnitBase in new List<UnitBase>(UnitBase.AllUnits))
            {
                // The pattern with the null check skips destroyed units. Units that are not
                // initialized are left out.
                if (UnitBase is UnitPlayer Unit && Unit != null && Unit.initialized)
                {
                    PlayerController Controller = Unit.GetComponent<PlayerController>();

                    if (Controller != null)
                    {
                        // Forces an input collection now instead of waiting for the next input
                        // poll.
                        Controller.Manual_CollectInput();
                    }

                    // The previous buttons went stale during the hold, so they are set to the
                    // freshly collected ones.
                    if (Unit.currentInput.HasValue)
                    {
                        Unit.previousButtons = Unit.currentInput.Value.buttons;
                    }
                }
            }
        }

        #region Dedicated Match
        public const float RESULT_HANDOFF_SECONDS = 1f;
        public const float HOST_LEAVE_GRACE_SECONDS = 1f;

        /// <summary>
        /// The match phase as seen on every device. The authority writes it, mostly through
        /// SetPhase so a dedicated host is told.
        /// </summary>
        [Networked] public MatchPhase Phase { get; set; }
        /// <summary>
        /// The tick marks of the match clock. MatchEndTick 0 means no timer. ResultsEndTick lies
        /// one second after the end, and RenderMatchEnd does not build the result before it unless
        /// the RPC delivered it first.
        /// </summary>
        [Networked] public int MatchStartTick { get; set; }
        [Networked] public int MatchEndTick { get; set; }
        [Networked] public int ResultsEndTick { get; set; }
        /// <summary>
        /// One stats row per player, holding up to 16. The authority changes rows through
        /// BumpStats, and TryFindPlayer scans it to map player ids back to refs.
        /// </summary>
        [Networked, Capacity(16)] public NetworkDictionary<PlayerRef, PlayerMatchStats> MatchStats { get; }

        /// <summary>
        /// Per-device latches. damageSubscribed guards the damage event subscription, while
        /// roundEndedHere, resultHere and leftHere make each step of the end and leave handling run
        /// once.
        /// </summary>
        private bool damageSubscribed;
        private bool roundEndedHere;
        private bool leftHere;
        private bool resultHere;

        /// <summary>
        /// The ledger keeps timed damage events for kill and assist credit. The tally keeps each
        /// dealer's running damage total for the stats rows.
        /// </summary>
        private readonly MatchStatsLedger ledger = new MatchStatsLedger();
        private readonly MatchDamageTally damageTally = new MatchDamageTally();

        /// <summary>
        /// The match's play length in seconds; 0 runs without a timer.
        /// </summary>
        protected virtual float matchSeconds => 0;

        /// <summary>The round's result shape.</summary>
        public virtual MatchStatsKind statsKind => MatchStatsKind.Arena;

        /// <summary>The round's team of a player; modes without teams keep this 0.</summary>
        protected virtual byte MatchTeamOf(PlayerRef _player) => 0;

        /// <summary>The round's current two team scores, read afresh at every sample.</summary>
        protected virtual (int own, int other) MatchTeamScores => (0, 0);

        /// <summary>True once this object is spawned and valid and the runner exists.</summary>
        public bool MatchReadable => this != null && Object != null && Object.IsValid && Runner != null;

        /// <summary>Seconds left in the match.</summary>
        public float MatchRemainingSeconds => MatchClock.RemainingSeconds(MatchStartTick, MatchEndTick, ClockTick, Runner.DeltaTime);

        /// <summary>Seconds elapsed since play began.</summary>
        public float MatchElapsedSeconds => MatchClock.ElapsedSeconds(MatchStartTick, ClockTick, Runner.DeltaTime);

        /// <summary>The local player's player ID.</summary>
        public int LocalPlayerId => Runner.LocalPlayer.PlayerId;

        /// <summary>Every player's current match-stats row, keyed by PlayerRef.PlayerId, for the match-end summary.</summary>
        public List<(int playerId, PlayerMatchStats row)> MatchStatsRows()
        {
            // Rows come out in the networked dictionary's enumeration order, with the PlayerId
            // taken from each ref.
            List<(int, PlayerMatchStats)> Rows = new List<(int, PlayerMatchStats)>();

            foreach (KeyValuePair<PlayerRef, PlayerMatchStats> Row in MatchStats)
            {
                Rows.Add((Row.Key.PlayerId, Row.Value));
            }

            return Rows;
        }

        public override void Spawned()
        {
            // MatchContinuation.Arrived runs before the base spawn, and the name book is cleared
            // for this match.
            MatchContinuation.Arrived();
            base.Spawned();
            PlayerNameBook.Clear();

            // Only the authority instance that is the current GameMode subscribes to damage
            // events, and the flag keeps it from subscribing twice.
            if ((HasStateAuthority) && (GameMode.Instance == this) && !damageSubscribed)
            {
                DamageEvents.Settled += OnDamageSettled;
                damageSubscribed = true;
            }
        }

        public override void Despawned(NetworkRunner _runner, bool _hasState)
        {
            // Unsubscribes only when this instance subscribed.
            if (damageSubscribed)
            {
                DamageEvents.Settled -= OnDamageSettled;
                damageSubscribed = false;
            }

            // Clears the dedicated view only if it still points to this object.
            ClearDedicatedView();

            base.Despawned(_runner, _hasState);
        }

        /// <summary>
        /// On every device: once the round has ended, hands the result to the summary screen and, unless the post-match
        /// vote applies, leaves for the menu (or reports the end to the dedicated host).
        /// </summary>
        private void RenderMatchEnd()
        {
            if (!MatchReadable)
                return;

            if (Phase != MatchPhase.Ended)
                return;

            // OnRoundEnded runs once per device as soon as the Ended phase is seen, before any
            // leave checks.
            if (!roundEndedHere)
            {
                roundEndedHere = true;
                OnRoundEnded();
            }

            // Nothing more happens once this device has left or is closing.
            if (leftHere || state == GameModeState.Closing)
                return;

            if (!resultHere)
            {
                // Without the RPC result, the device waits for ResultsEndTick and then builds the
                // result itself from the replicated rows and scores.
                if (Runner.Tick < ResultsEndTick)
                    return;

                MatchResultHandoff.Store(BuildMatchResult(), LocalPlayerId);
                resultHere = true;
            }

            // When the post-match vote applies, RenderPostMatch decides when to leave, and the
            // fixed leave below is skipped.
            if (PostMatchApplies)
            {
                RenderPostMatch();
                return;
            }

            // The host stays one second past ResultsEndTick. Example: with DurationTicks giving 60
            // ticks for a second and ResultsEndTick 6000, the host leaves at tick 6060, while
            // clients may leave at 6000.
            if (HasStateAuthority && Runner.Tick < ResultsEndTick + MatchClock.DurationTicks(1f, Runner.DeltaTime))
                return;

            leftHere = true;

            // An active dedicated host reports the completed match instead of returning to the
            // menu.
            if (DedicatedMatch.Active && HasStateAuthority)
            {
                DedicatedMatch.Host.OnMatchOver(DedicatedMatchEnd.Completed);
                return;
            }

            MenuReturn.LeaveGame(this, this);
        }

        /// <summary>The result, sent by the state authority when the round ends.</summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_MatchResult(int[] _result)
        {
            // The first result stored wins, whether it came from this RPC or from RenderMatchEnd.
            if (resultHere || !MatchReadable)
                return;

            // A result that cannot be read from the wire is ignored, and the device falls back to
            // building its own.
            if (!MatchResult.TryFromWire(_result, out MatchResult Result))
                return;

            MatchResultHandoff.Store(Result, LocalPlayerId);
            resultHere = true;
        }

        /// <summary>
        /// Starts the match clock, or the filling phase when a dedicated match is active.
        /// </summary>
        private void StartMatch()
        {
            if (!HasStateAuthority)
                return;

            int now = (int)Runner.Tick;

            // A dedicated match starts in the filling phase. Its clock starts in BeginPlaying once
            // the room fills.
            if (DedicatedMatch.Active)
            {
                StartFilling(now);
                return;
            }

            Phase = MatchPhase.Playing;
            MatchStartTick = now;

            // A zero or negative duration leaves MatchEndTick at 0, an untimed match. Example: 300
            // s at a delta of 1/60 s makes 18000 ticks, so the end is now + 18000.
            int durationTicks = MatchClock.DurationTicks(matchSeconds, Runner.DeltaTime);
            MatchEndTick = durationTicks > 0 ? now + durationTicks : 0;
            ResultsEndTick = 0;
            BeginMatchRecord();
        }

        /// <summary>
        /// Ends the match: the result is sent to every device, the match record is finished and the post-match vote begins.
        /// </summary>
        protected void EndMatch()
        {
            if (!HasStateAuthority)
                return;

            // EndMatch runs once. Repeated calls after the phase is Ended return.
            if (Phase == MatchPhase.Ended)
                return;

            // The phase is set directly here. OnDedicatedMatchEnded sets it again through SetPhase
            // so a dedicated host is told.
            Phase = MatchPhase.Ended;

            // The accrual data is final before the result is sent.
            FlushRaceXp();

            // Clients build their own result after ResultsEndTick only if the RPC has not arrived
            // by then.
            ResultsEndTick = (int)Runner.Tick + MatchClock.DurationTicks(1f, Runner.DeltaTime);

            // The result is built after the flush, so race XP credited by the flush is already
            // applied when it is sent.
            RPC_MatchResult(BuildMatchResult().ToWire());

            FinishMatchRecord();

            // The vote opens only if it applies and has not opened already.
            BeginPostMatch();

            OnDedicatedMatchEnded();
        }
        
        /// <summary>
        /// The round's result.
        /// </summary>
        private MatchResult BuildMatchResult()
        {
            (int own, int other) = MatchTeamScores;

            // The team scores are read afresh each time the result is built.
            return MatchResult.From(statsKind, MatchStatsRows(), own, other);            
        }
        
        /// <summary>
        /// Adds an empty row for a player.
        /// </summary>
        private void AddMatchStatsRow(PlayerRef _player)
        {
            // A player who already has a row keeps it, so carried stats are not wiped.
            if (!HasStateAuthority || MatchStats.ContainsKey(_player))
                return;

            // The new row starts empty apart from the player's team.
            MatchStats.Add(_player, new PlayerMatchStats() { team = MatchTeamOf(_player) });
        }
        
        private void RemoveMatchStatsRow(PlayerRef _player)
        {
            if (!HasStateAuthority)
                return;

            // The ledger and tally entries go with the row, so a ref reused later starts with no
            // damage history.
            MatchStats.Remove(_player);
            ledger.Forget(_player.PlayerId);
            damageTally.Forget(_player.PlayerId);
        }

        /// <summary>
        /// Records a settled damage instance on a player and updates the damage dealer's damage total.
        /// </summary>
        private void OnDamageSettled(UnitBase _target, DamageResult _settled)
        {
            // Damage counts only on the authority while playing. Damage during filling, pauses or
            // after the end is ignored.
            if (!MatchReadable || !HasStateAuthority || Phase != MatchPhase.Playing)
                return;

            UnitPlayer Target = _target as UnitPlayer;

            if (_settled == null || Target is null || Target.Object == null)
                return;

            // Damage from a returned user's old ref is credited to the new ref through
            // creditAliases. The amount dealt is health lost plus damage absorbed, for example 30
            // + 10 = 40.
            int? DamagerId = creditAliases.CreditOf(_settled.source?.PlayerId);
            int TargetId = Target.Object.InputAuthority.PlayerId;
            float Dealt = _settled.healthLost + _settled.absorbed;

            ledger.RecordDamage(DamagerId, TargetId, Dealt, Runner.SimulationTime);

            // When the tally accepts the hit and the dealer still has a row, the row's damage is
            // set to the running total rather than increased by this hit.
            if (damageTally.Add(DamagerId, TargetId, Dealt, out int DealtTotal) && TryFindPlayer(DamagerId.Value, out PlayerRef Damager))
            {
                BumpStats(Damager, s => { s.damage = DealtTotal; return s; });
            }
        }

        private void ForgetDeath(UnitPlayer _victim)
        {
            if (!HasStateAuthority || Phase != MatchPhase.Playing)
                return;

            // Only the victim's damage history is cleared. No death, kill or assist is counted.
            ledger.ForgetVictim(_victim.Object.InputAuthority.PlayerId);
        }

        /// <summary>
        /// The player's death: their death, the killer's kill and the assist list's assists.
        /// </summary>
        private void CreditDeath(UnitPlayer _victim, PlayerRef? _killer)
        {
            if (!HasStateAuthority || Phase != MatchPhase.Playing)
                return;

            PlayerRef Victim = _victim.Object.InputAuthority;
            // The killer passed to the ledger is mapped through the aliases. The ledger returns
            // the credited killer and the assist list for this death.
            MatchStatsLedger.DeathCredit Credit = ledger.RecordDeath(Victim.PlayerId, creditAliases.CreditOf(_killer?.PlayerId), Runner.SimulationTime);

            // The victim's death is counted even when no killer can be found.
            BumpStats(Victim, s => { s.deaths++; return s; });

            // The ledger's killer is mapped through the aliases again before it is looked up among
            // the rows.
            int? KillerId = Credit.killer.HasValue ? creditAliases.CreditOf(Credit.killer.Value) : (int?)null;

            if (Credit.killer.HasValue && TryFindPlayer(KillerId.Value, out PlayerRef Killer))
            {
                BumpStats(Killer, s => { s.kills++; return s; });
            }

            // Assists are mapped through the aliases, given the credited killer and the victim's
            // id.
            foreach (int AssistId in CreditAliases.MapAssists(Credit.assists, KillerId, Victim.PlayerId, creditAliases))
            {
                if (TryFindPlayer(AssistId, out PlayerRef Assister))
                {
                    BumpStats(Assister, s => { s.assists++; return s; });
                }
            }
        }

        /// <summary>
        /// A goal or own goal credit.
        /// </summary>
        protected void CreditGoal(PlayerRef _scorer, GoalCredit _credit)
        {
            if (!HasStateAuthority || Phase != MatchPhase.Playing)
                return;

            // Any other credit kind changes nothing.
            if (_credit == GoalCredit.Goal)
            {
                BumpStats(_scorer, s => { s.goals++; return s; });
            }
            else if (_credit == GoalCredit.OwnGoal)
            {
                BumpStats(_scorer, s => { s.ownGoals++; return s; });
            }
        }

        /// <summary>Applies a change to a player's match-stats tallies, if the player still has a row.</summary>
        private void BumpStats(PlayerRef _player, System.Func<PlayerMatchStats, PlayerMatchStats> _change)
        {
            // A player without a row, for example after leaving, is skipped.
            if (!MatchStats.TryGet(_player, out PlayerMatchStats Stats))
                return;

            // The row is read, passed through the change and written back with Set, so each change
            // must return the updated row.
            MatchStats.Set(_player, _change(Stats));
        }
        
        /// <summary>
        /// Looks a player up by their player ID among the match-stats rows.
        /// </summary>
        private bool TryFindPlayer(int _playerId, out PlayerRef _player)
        {
            // A linear scan over at most 16 rows. Only players with a row can be found.
            foreach (KeyValuePair<PlayerRef, PlayerMatchStats> Row in MatchStats)
            {
                if (Row.Key.PlayerId == _playerId)
                {
                    _player = Row.Key;
                    return true;
                }
            }

            _player = default;
            return false;
        }
        #endregion
        #region Dedicated Match Population
        /// <summary>
        /// Networked population state shown to every device: the deadline of the current phase,
        /// when a pause will resume, when it started, and the connected, needed and capacity counts
        /// clamped to 0–255.
        /// </summary>
        [Networked] public NetworkBool IsDedicatedMatch { get; set; }
        [Networked] public int PhaseDeadlineTick { get; set; }
        [Networked] public int ResumeTick { get; set; }
        [Networked] public int PauseStartTick { get; set; }
        [Networked] public byte PopulationConnected { get; set; }
        [Networked] public byte PopulationNeeded { get; set; }
        [Networked] public byte PopulationCapacity { get; set; }

        /// <summary>
        /// Null outside a dedicated match. Most population paths return early when it is null.
        /// </summary>
        private MatchPopulation population;

        /// <summary>
        /// Identities settled while filling, keyed by player id. The data object is kept so
        /// TryFillIdentity can reject an entry left over from an earlier stint on the same id.
        /// </summary>
        private readonly Dictionary<int, (PlayerUnitData data, string userId, string name)> fillIdentities = new Dictionary<int, (PlayerUnitData data, string userId, string name)>();

        /// <summary>
        /// The tick the match clock reads: the pause start while paused, the match start while filling,
        /// the pause start (or match start) once aborted, and the runner's tick otherwise.
        /// </summary>
        public int ClockTick
        {
            get
            {
                switch (Phase)
                {
                    // While paused, the clock stays at the pause start, for example 5000, until
                    // Resume shifts the marks.
                    case MatchPhase.Paused:
                        return PauseStartTick;

                    case MatchPhase.Filling:
                        return MatchStartTick;

                    case MatchPhase.Aborted:
                        // An aborted match shows the pause start when it was paused, otherwise the
                        // match start.
                        return PauseStartTick > 0 ? PauseStartTick : MatchStartTick;

                    default:
                        return (int)Runner.Tick;
                }
            }
        }

        /// <summary>
        /// Sets the phase and reports it to the dedicated host.
        /// </summary>
        private void SetPhase(MatchPhase _phase)
        {
            Phase = _phase;

            // Only a dedicated match with an active host reports phases.
            if (IsDedicatedMatch && DedicatedMatch.Active)
            {
                DedicatedMatch.Host.OnPhase(_phase);
            }
        }

        /// <summary>
        /// Opens the filling phase of a dedicated match: this mode becomes the dedicated match's view.
        /// </summary>
        private void StartFilling(int _now)
        {
            if (!HasStateAuthority)
                return;

            IsDedicatedMatch = true;

            MatchStartTick = _now;
            MatchEndTick = 0;
            ResultsEndTick = 0;
            PauseStartTick = 0;
            ResumeTick = 0;
            fillIdentities.Clear();
            // The XP saver is marked unplayed until BeginPlaying clears the flag.
            HostXpSaver.Unplayed = true;

            // The population starts from the host's rules, the tick length of one second and the
            // current tick.
            population = new MatchPopulation(DedicatedMatch.Host.Rules, MatchClock.DurationTicks(1f, Runner.DeltaTime), _now);

            // The fill deadline, needed count and capacity are published so clients can show them.
            PhaseDeadlineTick = population.FillEndTick;
            PopulationNeeded = (byte)Mathf.Clamp(DedicatedMatch.Host.Rules.minPlayers, 0, 255);
            PopulationCapacity = (byte)Mathf.Clamp(DedicatedMatch.Host.Rules.capacity, 0, 255);
            PopulationConnected = 0;

            // This mode becomes the host's view, so the host can query connected and held users
            // through the interface members below.
            DedicatedMatch.View = this;
            SetPhase(MatchPhase.Filling);
        }

        /// <summary>
        /// Stops this object from being the dedicated match's view.
        /// </summary>
        private void ClearDedicatedView()
        {
            // The cast compares against this object, so only a view this object set is cleared.
            if (DedicatedMatch.View == (IDedicatedMatchView)this)
            {
                DedicatedMatch.View = null;
            }
        }

        /// <summary>
        /// Without a population, the view reports empty collections.
        /// </summary>
        IReadOnlyCollection<string> IDedicatedMatchView.ConnectedUsers => population == null ? System.Array.Empty<string>() : (IReadOnlyCollection<string>)population.ConnectedUsers;

        IReadOnlyCollection<string> IDedicatedMatchView.HeldUsers => population == null ? System.Array.Empty<string>() : (IReadOnlyCollection<string>)population.HeldUsers;

        IReadOnlyDictionary<string, double> IDedicatedMatchView.HeldSecondsLeft => population == null ? NO_HELD_SECONDS : population.HoldSecondsLeft((int)Runner.Tick);

        /// <summary>
        /// The shared empty map returned before a population exists.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, double> NO_HELD_SECONDS = new Dictionary<string, double>();

        bool IDedicatedMatchView.Knows(string _userId)
        {
            // A user is known when they are on the roster, held or connected.
            return population != null && (population.InRoster(_userId) || population.IsHeld(_userId) || population.IsConnected(_userId));
        }
        #endregion
        #region Dedicated Match Population - Host Side
        /// <summary>
        /// Maps a user id to the old ref of their held seat. PlayerRef.None marks a seat whose old
        /// stint has already been settled while the user's entry stays.
        /// </summary>
        private readonly Dictionary<string, PlayerRef> heldSeats = new Dictionary<string, PlayerRef>();
        /// <summary>
        /// Refs whose client announced a purposeful leave. HoldSeat consumes the entry when the ref
        /// leaves.
        /// </summary>
        private readonly HashSet<PlayerRef> announcedLeaves = new HashSet<PlayerRef>();
        /// <summary>
        /// Maps a connected ref to its user id. A ref without an entry is never held.
        /// </summary>
        private readonly Dictionary<PlayerRef, string> seatUsers = new Dictionary<PlayerRef, string>();
        /// <summary>
        /// Old refs replaced by a newer connection of the same user. Their later leave callback
        /// skips the normal leave.
        /// </summary>
        private readonly HashSet<PlayerRef> supersededSeats = new HashSet<PlayerRef>();
        /// <summary>
        /// Stats and damage totals carried from an old ref, keyed by the returning user's new ref
        /// until ConnectToPopulation restores them.
        /// </summary>
        private readonly Dictionary<PlayerRef, (string userId, PlayerMatchStats stats, float dealt)> returningStats = new Dictionary<PlayerRef, (string userId, PlayerMatchStats stats, float dealt)>();
        /// <summary>
        /// Restored rows per player id. RecordRow subtracts them, so the record counts only the
        /// current stint.
        /// </summary>
        private readonly Dictionary<int, PlayerMatchStats> recordBaselines = new Dictionary<int, PlayerMatchStats>();
        /// <summary>
        /// Hero state captured when a stint ends, keyed by the old ref.
        /// </summary>
        private readonly Dictionary<PlayerRef, HeldHeroState> heldHeroes = new Dictionary<PlayerRef, HeldHeroState>();
        private readonly Dictionary<PlayerRef, (string userId, HeldHeroState state)> returningHeroes = new Dictionary<PlayerRef, (string userId, HeldHeroState state)>();
        private readonly Dictionary<PlayerRef, HeldHeroState> heroRestores = new Dictionary<PlayerRef, HeldHeroState>();
        private readonly HeldHeroDesk<UnitPlayer> heldHeroDesk = new HeldHeroDesk<UnitPlayer>();
        /// <summary>
        /// Respawn ticks left for users whose hero was dead when they dropped.
        /// </summary>
        private readonly Dictionary<string, int> heldRespawnTicks = new Dictionary<string, int>();
        /// <summary>
        /// Notes each user's old player id so AliasOldRef can map credits to the new ref.
        /// </summary>
        private readonly HeldRefBook heldRefs = new HeldRefBook();
        private readonly CreditAliases creditAliases = new CreditAliases();

        /// <summary>
        /// Advances the population on the authority: drains the dedicated host's reservations and declines, reports
        /// conduct events, expires held seats and applies the phase transitions.
        /// </summary>
        private void TickPopulation()
        {
            if (!HasStateAuthority || population == null)
                return;

            // Reservations from the host's inbox are converted from seconds to a tick deadline
            // from now. Declines go through DeclineHeldSeat.
            DedicatedMatch.Inbox.Drain(DedicatedMatch.Clock, (u, s) => population.Reserve(u, (int)Runner.Tick + MatchClock.DurationTicks((float)s, Runner.DeltaTime)), DeclineHeldSeat);

            // Step advances the population to the current tick and reports conduct events, expired
            // holds and phase transitions.
            PopulationStep Step = population.Step((int)Runner.Tick);

            if (DedicatedMatch.Active)
            {
                foreach (ConductEvent Event in Step.conduct)
                {
                    DedicatedMatch.Host.OnConduct(Event.userId, Event.kind);
                }
            }

            // Every hold that ran out settles the old stint and releases the held hero.
            foreach (string User in Step.holdsExpired)
            {
                ExpireHeldSeat(User);
            }

            // While filling, the room either starts playing or is aborted as unfilled.
            if (Phase == MatchPhase.Filling)
            {
                if (Step.entered == PopulationState.Playing)
                {
                    BeginPlaying();
                }
                else if (Step.entered == PopulationState.AbortedUnfilled)
                {
                    AbortUnfilled();
                }
            }
            else
            {
                // Otherwise at most one transition applies per tick, in this order: pause, resume,
                // underpopulated abort.
                if (Step.entered == PopulationState.Paused)
                {
                    EnterPause(population.PauseStartTick);
                }
                else if (Step.resumedAfterTicks > 0)
                {
                    Resume(Step.resumedAfterTicks);
                }
                else if (Step.entered == PopulationState.Aborted)
                {
                    AbortUnderpopulated();
                }
            }

            if (Phase == MatchPhase.Paused)
            {
                // The expected resume tick is republished on every paused tick, since it can move
                // as users return.
                ResumeTick = population.ResumeTick;
            }
            

            // The connected count is clamped into a byte.
            PopulationConnected = (byte)Mathf.Clamp(population.ConnectedCount, 0, 255);

            // Hero adoptions and restores run last, after this tick's phase changes.
            ApplyHeroRestores();
        }

        /// <summary>
        /// Applies pending held-hero adoptions and restores the carried state of returning heroes.
        /// </summary>
        private void ApplyHeroRestores()
        {
            // Pending held-hero adoptions are applied at the live tick, which leaves out frozen
            // time.
            heldHeroDesk.ApplyAdoptions(LiveTickNow());

            if (heroRestores.Count == 0)
                return;

            foreach (KeyValuePair<PlayerRef, HeldHeroState> Restore in heroRestores)
            {
                // A restore applies only to a live hero under the ref. The pending list is cleared
                // either way.
                if (Players.TryGet(Restore.Key, out UnitPlayer Unit) && Unit != null)
                {
                    Restore.Value.ApplyTo(Unit);
                }
            }

            heroRestores.Clear();
        }

        /// <summary>
        /// Filling is over and play begins: the unit marks are shifted by the filling ticks, the match clock starts and the present players are recorded.
        /// </summary>
        private void BeginPlaying()
        {
            if (!HasStateAuthority)
                return;

            int now = (int)Runner.Tick;

            // The unit marks are shifted by the ticks spent filling. Example: filling began at
            // 1000 and play starts at 1900, so marks move by 900.
            OnFillEnded(now - MatchStartTick);

            MatchStartTick = now;
            int durationTicks = MatchClock.DurationTicks(DedicatedMatch.Host.MatchSeconds, Runner.DeltaTime);
            MatchEndTick = durationTicks > 0 ? now + durationTicks : 0;
            PhaseDeadlineTick = 0;
            // Race XP accrual restarts from now, so filling time earns none.
            raceXpClock.Rebase(now);
            HostXpSaver.Unplayed = false;

            // The record begins before the present players are joined and identified in it, and
            // then one update is written.
            BeginMatchRecord();
            RecordPresentPlayers();
            HostMatchRecorder.Update();
            fillIdentities.Clear();

            SetPhase(MatchPhase.Playing);
        }

        /// <summary>
        /// The room did not fill in time: nothing is saved and the dedicated host is told.
        /// </summary>
        private void AbortUnfilled()
        {
            if (!HasStateAuthority)
                return;

            // An unfilled room discards all XP, finishes no record and releases held heroes before
            // telling the host.
            SetPhase(MatchPhase.Aborted);
            PhaseDeadlineTick = 0;
            raceXpClock.Clear();
            HostXpSaver.DiscardAll();
            fillIdentities.Clear();
            ReleaseAllHeldHeroes();

            DedicatedMatch.Host.OnMatchOver(DedicatedMatchEnd.AbortedUnfilled);
        }

        /// <summary>
        /// Too few players remained: progress is saved, the match record is finished as aborted and the dedicated host is told.
        /// </summary>
        private void AbortUnderpopulated()
        {
            if (!HasStateAuthority)
                return;

            // An underpopulated abort keeps progress: XP is saved and the record is finished as
            // aborted.
            SetPhase(MatchPhase.Aborted);
            PhaseDeadlineTick = 0;
            ResumeTick = 0;
            raceXpClock.Clear();
            HostXpSaver.SaveAll();
            FinishMatchRecord(true);
            ReleaseAllHeldHeroes();

            DedicatedMatch.Host.OnMatchOver(DedicatedMatchEnd.AbortedUnderpopulated);
        }

        private void OnDedicatedMatchEnded()
        {
            if (!HasStateAuthority || population == null)
                return;

            // Called from EndMatch. The population is told the match ended, held heroes are
            // released, credit aliases are cleared, and SetPhase reports Ended to the host.
            population.MatchEnded();
            ReleaseAllHeldHeroes();
            creditAliases.Clear();

            SetPhase(MatchPhase.Ended);
        }

        private void OnFillEnded(int _filledTicks)
        {
            // Used by BeginPlaying with the ticks spent filling.
            ShiftUnitMarks(_filledTicks);
            ReseedButtons();
        }

        /// <summary>
        /// Remembers an identity settled while filling, so it can be recorded once play begins.
        /// </summary>
        private void NoteFillIdentity(PlayerRef _player, string _userId, string _name)
        {
            // Only identities settled during filling of a dedicated match are noted.
            if (Phase != MatchPhase.Filling || !IsDedicatedMatch)
                return;

            if (!PlayerDatas.TryGetValue(_player, out PlayerUnitData Data))
                return;

            fillIdentities[_player.PlayerId] = (Data, _userId, _name);
        }

        private bool TryFillIdentity(PlayerRef _player, out string _userId, out string _name)
        {
            _userId = _name = null;

            if (!fillIdentities.TryGetValue(_player.PlayerId, out (PlayerUnitData data, string userId, string name) Noted))
                return false;

            // A reused player id with different data does not match.
            if (!PlayerDatas.TryGetValue(_player, out PlayerUnitData Current) || Current != Noted.data)
                return false;

            _userId = Noted.userId;
            // A name found later by a lookup on the data takes precedence over the name noted at
            // the time.
            _name = Current.name.Length > 0 ? Current.name : Noted.name;
            return true;
        }

        /// <summary>
        /// Handles a leaving player of a dedicated match. A player who drops without announcing it during play keeps
        /// their seat and their hero is held; returns true when the normal leave must be skipped.
        /// </summary>
        private bool HoldSeat(PlayerRef _player)
        {
            if (!HasStateAuthority || !IsDedicatedMatch || population == null)
                return false;

            // The announcement is consumed whatever path follows.
            bool Announced = announcedLeaves.Remove(_player);
            ForgetReturning(_player);

            // A superseded ref's stint already ended when its replacement was admitted.
            if (supersededSeats.Remove(_player))
                return true;

            // A ref that never connected to the population takes the normal leave.
            if (!seatUsers.Remove(_player, out string UserId))
                return false;

            int Now = (int)Runner.Tick;

            if (Announced)
            {
                population.LeaveOnPurpose(UserId, Now);
            }
            else
            {
                // An unannounced drop during play or a pause keeps the seat: the stint ends, the
                // hero is held, and the normal leave is skipped.
                if (Phase == MatchPhase.Playing || Phase == MatchPhase.Paused)
                {
                    heldSeats[UserId] = _player;
                    EndStint(_player, UserId);
                    population.Disconnect(UserId, Now);

                    Debug.Log($"Player {_player.PlayerId} dropped - seat held");

                    return true;
                }

                // An unannounced drop in any other phase still disconnects the user and then takes
                // the normal leave.
                population.Disconnect(UserId, Now);
            }

            if (Phase == MatchPhase.Filling)
            {
                // A stint that only filled has nothing worth saving, so its XP is discarded.
                HostXpSaver.Discard(_player.PlayerId);
            }

            return false;
        }

        private void ForgetReturning(PlayerRef _player)
        {
            returningHeroes.Remove(_player);
            returningStats.Remove(_player);
            heroRestores.Remove(_player);
        }

        /// <summary>
        /// Ends a player's stint on their ref: the respawn is cancelled, XP credited, the leave recorded and the hero held.
        /// </summary>
        private void EndStint(PlayerRef _player, string _userId)
        {
            // The admission entry is cleared, and the respawn time left is read before
            // CancelRespawn removes the queued respawn.
            progressionAdmissions.Leave(_player);

            int RespawnLeft = RespawnTicksLeft(_player);

            CancelRespawn(_player);
            FlushRaceXp(_player);
            RecordLeave(_player);
            // Any older held state for this ref is dropped first. HoldHero captures it again when
            // the ref still has an entry.
            heldHeroes.Remove(_player);

            if (Players.TryGet(_player, out UnitPlayer Unit))
            {
                Players.Remove(_player);
                HoldHero(_player, _userId, Unit, RespawnLeft);
            }
        }

        /// <summary>
        /// Keeps a dropped player's hero out of the world for their return. A dead hero is destroyed and only its
        /// remaining respawn time is kept.
        /// </summary>
        private void HoldHero(PlayerRef _player, string _userId, UnitPlayer _unit, int _respawnTicksLeft)
        {
            // The state is captured even for a dead hero, so its carried values can be restored
            // later.
            heldHeroes[_player] = HeldHeroState.Of(_unit);

            // For a dead hero, any earlier held hero of the user is released, and the respawn
            // ticks left and the old ref are kept so the user can wait out the rest on return. The
            // body itself is destroyed.
            if (_unit == null || _unit.isDead || _unit.networkCurHealth <= 0)
            {
                if (!string.IsNullOrEmpty(_userId))
                {
                    ReleaseHeldHero(_userId);
                    heldRespawnTicks[_userId] = _respawnTicksLeft;
                    heldRefs.Note(_userId, _player.PlayerId);
                }

                if (_unit != null)
                {
                    ChronicleObject.DestroyChronicleObject(_unit.gameObject);
                }

                return;
            }

            // A live hero that cannot be held (no user id, an invalid network object, or a phase
            // that does not hold heroes) is destroyed.
            if (string.IsNullOrEmpty(_userId) || _unit.Object == null || !_unit.Object.IsValid || !HoldsHero(Phase))
            {
                ChronicleObject.DestroyChronicleObject(_unit.gameObject);
                return;
            }

            // A held live hero loses its input authority and is taken out of the world, and the
            // desk keeps it at the live tick.
            heldRespawnTicks.Remove(_userId);
            _unit.Object.RemoveInputAuthority();
            heldRefs.Note(_userId, _player.PlayerId);
            _unit.SetOutOfWorldByHost(true);
            heldHeroDesk.Hold(_userId, _unit, LiveTickNow());
        }

        public static bool HoldsHero(MatchPhase _phase)
        {
            // Heroes are held only while playing or paused.
            return _phase == MatchPhase.Playing || _phase == MatchPhase.Paused;
        }

        /// <summary>
        /// The live tick used for held heroes.
        /// </summary>
        private int LiveTickNow()
        {
            return HeldClock.LiveTick((int)Runner.Tick, MatchFreeze.ShouldSkipTick(Phase), ViewTick, FrozenTicks);
        }

        /// <summary>
        /// Ticks left until a dead player's queued respawn fires, 0 when nothing is queued.
        /// </summary>
        private int RespawnTicksLeft(PlayerRef _player)
        {
            List<int> Due = new List<int>();

            // tickActions is keyed by due tick. Every queued respawn of this player adds its due
            // tick to the list.
            foreach (KeyValuePair<int, List<TickAction>> Action in tickActions)
            {
                foreach (TickAction Entry in Action.Value)
                {
                    if (Entry is TickAction_Player Respawn && Respawn.target == _player && Respawn.action == TickAction_Player.ActionType.Respawn)
                    {
                        Due.Add(Action.Key);
                    }
                }
            }

            return HeldRespawn.TicksLeft(Due, tick);
        }

        private void ReleaseHeldHero(string _userId)
        {
            heldHeroDesk.Release(_userId);
            heldRefs.ForgetUser(_userId);
        }

        private void ReleaseAllHeldHeroes()
        {
            heldHeroDesk.ReleaseAll();
            heldRespawnTicks.Clear();
            heldRefs.Clear();
        }

        /// <summary>
        /// Hands a returning user's held hero to their new ref, if one is held.
        /// </summary>
        private bool TryAdoptHeldHero(PlayerRef _player, string _userId, PlayerUnitData _pd)
        {
            // Only a dedicated match that has not ended adopts, and only for a known user.
            if (!HasStateAuthority || !IsDedicatedMatch || string.IsNullOrEmpty(_userId) || Phase == MatchPhase.Ended)
                return false;

            if (Players.ContainsKey(_player))
                return false;

            // The desk calls CommitAdoption to install the hero, or AbandonAdoption with the error
            // when installing fails.
            if (!heldHeroDesk.TryAdopt(_userId,
                hero => CommitAdoption(_player, _userId, _pd, hero),
                (hero, error) => AbandonAdoption(_player, hero, error),
                out UnitPlayer Hero))
                return false;

            Debug.Log($"Player {_player.PlayerId} rejoined - held hero {Hero.Object.Id} adopted");

            return true;
        }

        /// <summary>
        /// Installs the held hero under the returning player's ref; the held hero's perks are kept.
        /// </summary>
        private void CommitAdoption(PlayerRef _player, string _userId, PlayerUnitData _pd, UnitPlayer Hero)
        {
            // Counts the perks whose level differs between the API data and the held hero. The
            // held hero's perks win either way.
            int Conflicts = HeroAdoption.LevelDifferences(PerkState.NetworkHelper.MakeLevelSnapshot(_pd.playerPerks), PerkState.NetworkHelper.MakeLevelSnapshot(Hero.perksDict));

            if (Conflicts > 0)
            {
                Debug.LogWarning($"Player {_player.PlayerId} rejoined: the API's levels differ from the held hero's in {Conflicts} perks - the held ones are kept (R1)");
            }

            // The player's data takes over the hero's perks, stats, skills and action bars, so
            // later saves and respawns use them.
            HeroAdoption.AdoptPerks(_pd, Hero.perksDict, Hero.statsDict, Hero.skills, Hero.GetActionBars());
            Hero.SetBarsFromHostByHost(true);

            // Credits for the old ref go to the new one.
            AliasOldRef(_player, _userId);

            // Input authority passes to the new ref before the hero is registered, followed by a
            // stats row and a record join.
            Hero.Object.AssignInputAuthority(_player);
            Players.Add(_player, Hero);
            AddMatchStatsRow(_player);
            RecordJoin(_player);

            // The level baseline comes from the hero, so the next sync sends only levels that
            // differ from it, quietly.
            _pd.levelSnapshots = Hero.InitialLevelBaseline();
            _pd.quietLevelSync = true;

            returningHeroes.Remove(_player);
        }

        /// <summary>
        /// Maps the user's old ref to the new one for credits, if no other seat holds it.
        /// </summary>
        private void AliasOldRef(PlayerRef _player, string _userId)
        {
            // The old id is taken from the ref book, and the alias is set only when
            // HeroAdoption.AliasAllowed accepts it against the current seats.
            if (heldRefs.TakeFor(_userId, out int oldId) && HeroAdoption.AliasAllowed(oldId, _userId, SeatsById()))
            {
                creditAliases.Set(oldId, _player.PlayerId);
            }
        }

        /// <summary>
        /// The seated users by player ID.
        /// </summary>
        private List<(int playerId, string userId)> SeatsById()
        {
            List<(int, string)> Seats = new List<(int, string)>(seatUsers.Count);

            foreach (KeyValuePair<PlayerRef, string> Seat in seatUsers)
            {
                Seats.Add((Seat.Key.PlayerId, Seat.Value));
            }

            return Seats;
        }


        private void AbandonAdoption(PlayerRef _player, UnitPlayer _hero, System.Exception _error)
        {
            // The failure is logged, and the ref's entry is removed only if it still points to the
            // failed hero.
            Debug.LogException(_error);

            if (Players.TryGet(_player, out UnitPlayer stuck) && stuck == _hero)
            {
                Players.Remove(_player);
            }
        }

        /// <summary>
        /// The look of the held hero the joiner returns to, combined with the joined look.
        /// </summary>
        private CharacterAppearance HeldLookOr(string _userId, CharacterAppearance _joined)
        {
            if (!HasStateAuthority || !IsDedicatedMatch || string.IsNullOrEmpty(_userId))
                return _joined;

            // A held hero whose object is no longer valid is ignored.
            if (!heldHeroDesk.TryPeek(_userId, out UnitPlayer Held) || Held == null || !Held.HeldObjectValid)
                return _joined;

            // HeroAdoption.LookOf combines the held hero's decoded look with the joined one.
            return HeroAdoption.LookOf(Held.DecodeNetworkLook(CustomizableCatalog.Default), _joined);
        }

        /// <summary>
        /// A player whose hero died before they dropped gets the rest of their respawn time on return.
        /// </summary>
        private bool DelayReturningRespawn(PlayerRef _player, string _userId)
        {
            if (!HasStateAuthority || !IsDedicatedMatch || string.IsNullOrEmpty(_userId) || Phase == MatchPhase.Ended)
                return false;

            if (Players.ContainsKey(_player))
                return false;

            if (!heldRespawnTicks.Remove(_userId, out int Remaining))
                return false;

            // A null entry marks the player as present but dead, until the queued respawn fills
            // it.
            Players.Add(_player, null);
            AliasOldRef(_player, _userId);
            AddMatchStatsRow(_player);
            RecordJoin(_player);

            // The remaining ticks are passed to HeldRespawn.OnReturn together with the full
            // 10-second respawn time to get the wait.
            int Ticks = HeldRespawn.OnReturn(Remaining, GameMode.TimeToTicks(10));

            GameMode.QueueTickAction(_player, TickAction_Player.ActionType.Respawn, Ticks);

            Debug.Log($"Player {_player.PlayerId} back while dead - respawn in {Ticks} ticks");

            return true;
        }

        // Removes every queued respawn of the player.
        private void CancelRespawn(PlayerRef _player)
        {
            foreach (List<TickAction> list in tickActions.Values)
            {
                // Respawn actions are removed from every due-tick list, and any other actions
                // stay.
                list.RemoveAll(a => a is TickAction_Player p && p.target == _player && p.action == TickAction_Player.ActionType.Respawn);
            }
        }

        /// <summary>
        /// Settles an old ref's stint: the held state is dropped, progress optionally saved, and its row and data removed.
        /// </summary>
        private void SettleHeldStint(PlayerRef _old, bool _save)
        {
            // A None ref has already been settled.
            if (_old == PlayerRef.None)
                return;

            heldHeroes.Remove(_old);

            if (_save)
                HostXpSaver.SavePlayer(_old.PlayerId);

            // Removes the old ref's stats row, ledger and tally entries, and its player data.
            RemoveMatchStatsRow(_old);
            PlayerDatas.Remove(_old);
        }

        /// <summary>
        /// The hold ran out: the old stint is settled and the held hero released.
        /// </summary>
        private void ExpireHeldSeat(string _userId)
        {
            // An expired hold saves the old stint's XP before settling it.
            if (heldSeats.Remove(_userId, out PlayerRef HeldOld))
            {
                SettleHeldStint(HeldOld, true);
            }

            ReleaseHeldHero(_userId);
            heldRespawnTicks.Remove(_userId);
        }

        /// <summary>
        /// Declines a user's seat; a held seat is expired.
        /// </summary>
        private void DeclineHeldSeat(string _userId)
        {
            // Whether the seat was held is read before Decline changes it.
            bool WasHeld = population.IsHeld(_userId);

            population.Decline(_userId, (int)Runner.Tick);

            if (WasHeld)
            {
                ExpireHeldSeat(_userId);
            }
        }

        /// <summary>
        /// <para>Checks the joiner against the dedicated match's population and settles any earlier stint of the same user.</para>
        /// <para>A live connection of the same user is superseded; a held seat's stats and hero are carried to the new ref.</para>
        /// </summary>
        private async Task<bool> AdmitThroughPopulation(PlayerRef _player)
        {
            // Outside an active dedicated match, every joiner passes.
            if (!HasStateAuthority || !IsDedicatedMatch || population == null || !DedicatedMatch.Active)
                return true;

            // A joiner whose token cannot be read passes without a seat check.
            if (!ProgressionJoinWire.TryDecode(CustomizableCatalog.Default, Runner.GetPlayerConnectionToken(_player), out ProgressionJoinData Join))
                return true;

            string UserId = Join.userId;

            // Carries left on this ref by an earlier joiner are dropped first.
            returningStats.Remove(_player);
            returningHeroes.Remove(_player);

            if (!PopulationAdmits(_player, UserId))
            {
                Debug.Log($"Player {_player.PlayerId} refused: no seat in this match ({Phase})");
                Runner.Disconnect(_player);
                return false;
            }

            // Another user's seat held on this same ref is settled before this connection begins.
            foreach (KeyValuePair<string, PlayerRef> Held in new List<KeyValuePair<string, PlayerRef>>(heldSeats))
            {
                if (Held.Value != _player || Held.Key == UserId)
                    continue;

                SettleHeldStint(Held.Value, true);
                heldSeats[Held.Key] = PlayerRef.None;
            }

            // A live earlier connection of the same user is superseded: its stint ends, it is
            // marked superseded, and its seat becomes held so its carries follow below.
            if (TrySeatOf(UserId, out PlayerRef OldSeat) && OldSeat != _player)
            {
                // The user's previous connection is still seated: it is superseded and disconnected.
                seatUsers.Remove(OldSeat);
                population.Disconnect(UserId, (int)Runner.Tick);
                EndStint(OldSeat, UserId);
                supersededSeats.Add(OldSeat);
                heldSeats[UserId] = OldSeat;
                Runner.Disconnect(OldSeat);
            }

            if (heldSeats.TryGetValue(UserId, out PlayerRef Old))
            {
                // A stint that never played is discarded, otherwise it is saved first.
                if (Old != PlayerRef.None && Phase == MatchPhase.Filling)
                {
                    HostXpSaver.Discard(Old.PlayerId);
                }
                else if (Old != PlayerRef.None)
                {
                    await HostXpSaver.SavePlayerAsync(Old.PlayerId);
                }

                // The seat may have changed during the save.
                if (heldSeats.TryGetValue(UserId, out PlayerRef Settled) && Settled == Old)
                {
                    heldSeats.Remove(UserId);
                    KeepReturningStats(_player, UserId, Old);
                    KeepReturningHero(_player, UserId, Old);
                    // The old stint is settled without saving again, since the save happened
                    // above.
                    SettleHeldStint(Old, false);
                }
            }

            // The user's pending saves complete before the API resolve reads their progression.
            await HostXpSaver.WhenSavedFor(UserId);

            return true;
        }

        /// <summary>
        /// Carries the old ref's match stats and damage total to the returner's new ref.
        /// </summary>
        private void KeepReturningStats(PlayerRef _player, string _userId, PlayerRef _old)
        {
            if (_old == PlayerRef.None || !MatchStats.TryGet(_old, out PlayerMatchStats Row))
                return;

            // Carries the old row together with its dealt total for the tally.
            returningStats[_player] = (_userId, Row, damageTally.DealtOf(_old.PlayerId));
        }

        /// <summary>
        /// Carries the old ref's held hero state to the returner's new ref.
        /// </summary>
        private void KeepReturningHero(PlayerRef _player, string _userId, PlayerRef _old)
        {
            if (_old == PlayerRef.None || !heldHeroes.Remove(_old, out HeldHeroState State))
                return;

            returningHeroes[_player] = (_userId, State);
        }

        private void RestoreReturningHero(PlayerRef _player, string _userId)
        {
            // The carry applies only to the same user it was kept for.
            if (!returningHeroes.Remove(_player, out (string userId, HeldHeroState state) Carried) || Carried.userId != _userId)
                return;

            heroRestores[_player] = Carried.state;
        }

        /// <summary>
        /// Folds the returner's carried stats into the new ref's row and keeps the result as the record baseline.
        /// </summary>
        private void RestoreReturningStats(PlayerRef _player, string _userId)
        {
            if (!returningStats.Remove(_player, out (string userId, PlayerMatchStats stats, float dealt) Carried) || Carried.userId != _userId)
                return;

            if (!MatchStats.TryGet(_player, out PlayerMatchStats Fresh))
                return;

            // The carried stats are folded into the fresh row and kept as the baseline. Example: 3
            // carried kills plus 2 new ones give 5, and RecordRow then reports 5 − 3 = 2 for this
            // stint.
            PlayerMatchStats Restored = MatchStatsCarry.Restore(Carried.stats, Fresh);
            MatchStats.Set(_player, Restored);
            damageTally.Seed(_player.PlayerId, Carried.dealt);

            recordBaselines[_player.PlayerId] = Restored;
        }

        /// <summary>
        /// The carried record baselines, null when there are none.
        /// </summary>
        private IReadOnlyDictionary<int, PlayerMatchStats> CarriedRecordRows()
        {
            // A copy is returned, so the record state does not share the live map.
            return recordBaselines.Count == 0 ? null : new Dictionary<int, PlayerMatchStats>(recordBaselines);
        }

        /// <summary>
        /// The player's record row, combined with their carried baseline if they have one.
        /// </summary>
        private PlayerMatchStats RecordRow(int _playerId, PlayerMatchStats _row)
        {
            // Without a baseline, the row is reported as it is.
            return recordBaselines.TryGetValue(_playerId, out PlayerMatchStats Baseline) ? MatchStatsCarry.Less(_row, Baseline) : _row;
        }
        private bool PopulationAdmits(PlayerRef _player, string _userId)
        {
            if (population == null)
                return true;

            int Seconds = DedicatedMatch.Host.MatchSeconds;
            // Passes the fraction of time remaining. Example: 120 s left of 600 gives 0.2. An
            // untimed match passes 0.
            float Remaining = Seconds > 0 ? MatchRemainingSeconds / Seconds : 0;

            return population.MayJoin(_userId, (int)Runner.Tick, Remaining);
        }

        /// <summary>
        /// Seats the user in the population and restores what they carried from an earlier stint.
        /// </summary>
        private void ConnectToPopulation(PlayerRef _player, string _userId)
        {
            if (!HasStateAuthority || !DedicatedMatch.Active || population == null || string.IsNullOrEmpty(_userId))
                return;

            // The ref is admitted in the ref book and old aliases of this id are forgotten before
            // the user is seated.
            heldRefs.RefAdmitted(_player.PlayerId);
            creditAliases.ForgetOld(_player.PlayerId);
            seatUsers[_player] = _userId;
            population.Connect(_userId, (int)Runner.Tick);
            // Carried stats and hero state are restored, and any hero still held for the user is
            // released.
            RestoreReturningStats(_player, _userId);
            RestoreReturningHero(_player, _userId);
            ReleaseHeldHero(_userId);
        }

        private bool TrySeatOf(string _userId, out PlayerRef _player)
        {
            // A linear scan, where the first ref found for the user wins.
            foreach (KeyValuePair<PlayerRef, string> Seat in seatUsers)
            {
                if (Seat.Value == _userId)
                {
                    _player = Seat.Key;
                    return true;
                }
            }

            _player = PlayerRef.None;
            return false;
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_AnnounceLeave(RpcInfo _info = default)
        {
            // A call with no source ref is ignored.
            if (!HasStateAuthority || !IsDedicatedMatch || _info.Source == PlayerRef.None)
                return;

            announcedLeaves.Add(_info.Source);
        }

        /// <summary>
        /// Called before a dedicated client leaves on purpose, so the host does not hold its seat.
        /// </summary>
        public void AnnounceLeaveIfDedicated()
        {
            if (!MatchReadable || !Runner.IsRunning || !Runner.IsClient || state == GameModeState.Closing)
                return;

            // Only a running dedicated match that is not yet over announces.
            if (!IsDedicatedMatch || MatchPhases.IsOver(Phase))
                return;

            RPC_AnnounceLeave();
        }

        /// <summary>
        /// On clients: once the match is aborted, shows the abort notice and leaves for the menu.
        /// </summary>
        private void RenderMatchAborted()
        {
            if (!MatchReadable || HasStateAuthority)
                return;

            if (Phase != MatchPhase.Aborted || leftHere || state == GameModeState.Closing)
                return;

            // leftHere latches first, so the notice and the leave run once.
            leftHere = true;
            // Before the leave.
            MatchAbortNotice.Raise();
            MenuReturn.LeaveGame(this, this);
        }
        #endregion
        #region Post Match
        // The post-match vote runs on the host after the result: players vote on the next map or leave,
        // the winner is drawn and the session hands over to the continuation.

        public const float POST_MATCH_SECONDS = 30f;
        public const float REVEAL_SECONDS = 2f;
        public const float LEAVER_BACKSTOP_SECONDS = 1f;
        public const float LOADING_GRACE_SECONDS = 0.5f;

        /// <summary>
        /// Post-match state for every device. A seat value of -2 marks a leaver, PostWinner is -1
        /// until drawn, and PostHostPlayer is None outside host mode.
        /// </summary>
        [Networked] public PostMatchPhase PostPhase { get; set; }
        [Networked] public int PostDeadlineTick { get; set; }
        [Networked] public int PostRevealEndTick { get; set; }
        [Networked] public int PostEndTick { get; set; }
        [Networked] public byte PostOptionCount { get; set; }
        [Networked, Capacity(4)] public NetworkArray<NetworkString<_32>> PostOptions { get; }
        [Networked] public sbyte PostWinner { get; set; }
        [Networked, Capacity(16)] public NetworkDictionary<PlayerRef, sbyte> PostSeats { get; }
        [Networked] public PlayerRef PostHostPlayer { get; set; }

        /// <summary>
        /// The host's book of seats and votes, which decides the outcome.
        /// </summary>
        private PostMatchBook postBook;
        private PostMatchOutcome postOutcome;
        /// <summary>
        /// One random generator serves both building the options and drawing the winner.
        /// </summary>
        private System.Random postRng;
        private bool postBackstopDone;
        private bool postHandedOver;
        private bool postContinued;
        private bool postExpected;
        /// <summary>
        /// Maps player ids back to refs when mirroring seats.
        /// </summary>
        private readonly Dictionary<int, PlayerRef> postRefs = new Dictionary<int, PlayerRef>();

        /// <summary>True when the post-match vote applies to this match's ruleset and runner mode.</summary>
        public bool PostMatchApplies => Runner != null && PostMatchGate.Applies(RulesetOfMatch(), Runner.GameMode == Fusion.GameMode.Single);

        /// <summary>True when the runner is in host mode.</summary>
        public bool PostIsHostMode => Runner != null && Runner.GameMode == Fusion.GameMode.Host;

        /// <summary>The local player's post-match seat, or -2 when there is none.</summary>
        public sbyte LocalPostSeat => MatchReadable && PostSeats.TryGet(Runner.LocalPlayer, out sbyte Seat) ? Seat : (sbyte)-2;

        /// <summary>Whether the host's seat is in, or null before the host's seat is known.</summary>
        public bool? PostHostIn => !MatchReadable || PostHostPlayer == PlayerRef.None
            ? (bool?)null : PostSeats.TryGet(PostHostPlayer, out sbyte Seat) && Seat != -2;

        /// <summary>Only the host in host mode ends the session from the vote.</summary>
        public void HostEndsSession()
        {
            // Only the host in host mode, while voting, can end the session.
            if (!PostIsHostMode || !PostAccepts())
                return;

            postBook.HostEnds();
        }

        /// <summary>A seat's request to continue.</summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_PostMatchContinue(RpcInfo _info = default)
        {
            if (!PostAccepts())
                return;

            // Seats are mirrored only when the book accepts the change.
            if (postBook.Continue(PostSender(_info).PlayerId))
            {
                MirrorPostSeats();
            }
        }

        /// <summary>A seat's map vote - the option is checked by the book.</summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_PostMatchVote(byte _option, RpcInfo _info = default)
        {
            if (!PostAccepts())
                return;

            if (postBook.Vote(PostSender(_info).PlayerId, _option))
            {
                MirrorPostSeats();
            }
        }

        /// <summary>A seat's step back to the scores.</summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_PostMatchBackToScores(RpcInfo _info = default)
        {
            if (!PostAccepts())
                return;

            if (postBook.BackToScores(PostSender(_info).PlayerId))
            {
                MirrorPostSeats();
            }
        }

        /// <summary>Opens the vote: builds the map options from the game mode's maps and the current map, sets the deadline and seats everyone present.</summary>
        private void BeginPostMatch()
        {
            // The vote opens once. It needs the post phase still at None, and BeginPostMatch
            // resets the flags and refs of any earlier vote.
            if (!HasStateAuthority || !PostMatchApplies || PostPhase != PostMatchPhase.None)
                return;

            ReadOnlyDictionary<string, SessionProperty> Properties = Runner.SessionInfo?.Properties;
            List<string> MapList = new List<string>();
            
            // The map list comes from the session's game type, and null maps are dropped.
            if (GameModeDescription.modes.TryGetValue((GameModeType)SessionFilter.GameTypeOf(Properties), out GameModeDescription GameMode))
            {
                if(GameMode?.maps != null)
                    MapList.AddRange(GameMode.maps.Where(_m => _m != null).Select(_m => _m.sceneName));
            }

            // The current map comes from the continuation or the session, and the active scene
            // name is the fallback.
            string CurrentMap = MatchContinuation.MapFor(Runner, SessionFilter.MapOf(Properties));

            if (string.IsNullOrEmpty(CurrentMap))
            {
                CurrentMap = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            }

            postRng = new System.Random();

            List<string> Options = MapVoteOptions.Build(MapList, CurrentMap, postRng);

            // The option count and names are published for clients, and PostWinner resets to -1.
            PostOptionCount = (byte)Options.Count;

            for (int I = 0; I < Options.Count; I++)
                PostOptions.Set(I, Options[I]);

            PostWinner = -1;

            int Now = (int)Runner.Tick;

            // The vote deadline is 30 seconds from now.
            PostDeadlineTick = Now + MatchClock.DurationTicks(POST_MATCH_SECONDS, Runner.DeltaTime);
            PostRevealEndTick = 0;
            PostEndTick = 0;
            PostHostPlayer = PostIsHostMode ? Runner.LocalPlayer : PlayerRef.None;
            postBook = new PostMatchBook(Options.Count, PostDeadlineTick, PostIsHostMode ? (int?)Runner.LocalPlayer.PlayerId : null)
;
            postOutcome = null;
            postBackstopDone = false;
            postHandedOver = false;
            postRefs.Clear();

            // Everyone already here gets a seat.
            foreach (PlayerRef Player in Runner.ActivePlayers)
            {
                // Players already here are seated as not late.
                postBook.Add(Player.PlayerId, false);
                postRefs[Player.PlayerId] = Player;
            }

            PostPhase = PostMatchPhase.Voting;
            MirrorPostSeats();
        }

        private void TickPostMatch()
        {
            if (!HasStateAuthority || postBook == null)
                return;

            int Now = (int)Runner.Tick;

            switch (PostPhase)
            {
                case PostMatchPhase.Voting:
                    // The book decides once its rules or the deadline allow.
                    PostMatchOutcome Outcome = postBook.Decide(Now);

                    if (Outcome.kind == PostMatchOutcomeKind.Pending)
                        break;

                    postOutcome = Outcome;

                    if (Outcome.kind == PostMatchOutcomeKind.Continue)
                    {
                        // The winning map is drawn from the votes and revealed to everyone.
                        PostWinner = (sbyte)MapVoteDraw.Pick(PostOptionCount, postBook.Votes(), postRng);
                        PostRevealEndTick = Now + MatchClock.DurationTicks(REVEAL_SECONDS, Runner.DeltaTime);
                        PostPhase = PostMatchPhase.Reveal;
                    }
                    else
                    {
                        // Any other outcome ends the session now.
                        PostEndTick = Now;
                        PostPhase = PostMatchPhase.EndSession;
                    }
                    break;

                case PostMatchPhase.Reveal:
                    int RevealStart = PostRevealEndTick - MatchClock.DurationTicks(REVEAL_SECONDS, Runner.DeltaTime);

                    // The leaver backstop runs once, one second into the reveal, which is also the
                    // same deadline RenderPostMatch gives the host on EndSession.
                    if (!postBackstopDone && Now >= RevealStart + MatchClock.DurationTicks(LEAVER_BACKSTOP_SECONDS, Runner.DeltaTime))
                    {
                        postBackstopDone = true;
                        DisconnectPostLeavers();
                    }

                    if (Now < PostRevealEndTick)
                        break;

                    PostEndTick = Now;
                    PostPhase = PostMatchPhase.Loading;
                    break;

                case PostMatchPhase.Loading:
                    // The handover waits a half-second grace after loading begins, and runs once.
                    if (postHandedOver || Now < PostEndTick + MatchClock.DurationTicks(LOADING_GRACE_SECONDS, Runner.DeltaTime))
                        break;

                    postHandedOver = true;
                    HandOverToContinuation();
                    break;
            }
        }

        /// <summary>
        /// The leaver backstop: on the server, every leaver other than the local player is disconnected.
        /// </summary>
        private void DisconnectPostLeavers()
        {
            if (postOutcome == null || postOutcome.leavers.Count == 0)
                return;

            // Only a server disconnects others.
            if (!Runner.IsServer)
                return;

            // Leavers are matched by player id among active players, leaving out the local one.
            List<PlayerRef> Leavers = Runner.ActivePlayers.Where(_p => postOutcome.leavers.Contains(_p.PlayerId) && _p != Runner.LocalPlayer).ToList();

            foreach (PlayerRef Player in Leavers)
            {
                Runner.Disconnect(Player);
            }
        }

        /// <summary>Hands the session over to the continuation on the winning map; if that cannot start, the session ends.</summary>
        private void HandOverToContinuation()
        {
            // An out-of-range winner passes a null map.
            string Map = PostWinner >= 0 && PostWinner < PostOptionCount ? PostOptions[PostWinner].ToString() : null;

            if (MatchContinuation.Begin(Runner, Map))
            {
                // A failed continuation falls back to ending the session.
                postContinued = true;
            }
            else
            {
                PostEndTick = (int)Runner.Tick;
                PostPhase = PostMatchPhase.EndSession;
            }
        }

        /// <summary>
        /// Follows the post-match phases on this device: leaves when the session ends or this seat is a leaver,
        /// and on clients announces the expected next map while loading.
        /// </summary>
        private void RenderPostMatch()
        {
            if (!MatchReadable || leftHere)
                return;

            switch (PostPhase)
            {
                case PostMatchPhase.EndSession:
                    // Clients leave at once. The host waits for the leaver backstop first.
                    if (!HasStateAuthority || Runner.Tick >= PostEndTick + MatchClock.DurationTicks(LEAVER_BACKSTOP_SECONDS, Runner.DeltaTime))
                    {
                        LeavePostMatch();
                    }
                    break;

                case PostMatchPhase.Reveal:
                    if (LocalPostLeaver)
                        LeavePostMatch();
                    break;

                case PostMatchPhase.Loading:
                    if (LocalPostLeaver)
                    {
                        LeavePostMatch();
                        break;
                    }

                    // A client seat that is not a leaver expects the next map once.
                    if (!postExpected && !HasStateAuthority && LocalPostSeat != -2 && PostWinner >= 0 && PostWinner < PostOptionCount)
                    {
                        postExpected = true;
                        MatchContinuation.ExpectNewMatch(PostOptions[PostWinner].ToString());
                    }
                    break;
            }
        }

        /// Whether this device's seat is a leaver's.
        private bool LocalPostLeaver => !HasStateAuthority && PostSeats.TryGet(Runner.LocalPlayer, out sbyte Seat) && Seat == -2;

        /// <summary>Leaves for the menu once, storing the result first if it is not stored yet.</summary>
        public void LeavePostMatch()
        {
            if (!MatchReadable || leftHere || state == GameModeState.Closing)
                return;

            // The result is stored first if the device has none, so the summary screen has it.
            if (!resultHere)
            {
                MatchResultHandoff.Store(BuildMatchResult(), LocalPlayerId);
                resultHere = true;
            }

            leftHere = true;
            MenuReturn.LeaveGame(this, this);
        }

        private void PostMatchJoin(PlayerRef _player)
        {
            if (!HasStateAuthority || postBook == null)
                return;

            // A late joiner is seated only while voting or revealing.
            if (PostPhase != PostMatchPhase.Voting && PostPhase != PostMatchPhase.Reveal)
                return;

            // A joiner seated now is marked late.
            postBook.Add(_player.PlayerId, true);
            postRefs[_player.PlayerId] = _player;
            MirrorPostSeats();
        }

        private void PostMatchLeave(PlayerRef _player)
        {
            if (!HasStateAuthority || postBook == null)
                return;

            postBook.Remove(_player.PlayerId);
            postRefs.Remove(_player.PlayerId);
            MirrorPostSeats();
        }

        /// <summary>The authority accepts post-match requests only while voting.</summary>
        private bool PostAccepts()
        {
            // Requests count only on the authority while voting.
            return MatchReadable && HasStateAuthority && postBook != null && PostPhase == PostMatchPhase.Voting;
        }

        /// <summary>The RPC's sender, or the local player for a local call.</summary>
        private PlayerRef PostSender(RpcInfo _info)
        {
            // A local call has no source, so it counts as the local player.
            return _info.Source != PlayerRef.None ? _info.Source : Runner.LocalPlayer;
        }

        /// <summary>Mirrors the book's seats into the networked seats.</summary>
        private void MirrorPostSeats()
        {
            // The networked seats are cleared and rebuilt, and book players without a known ref
            // are skipped.
            PostSeats.Clear();

            foreach (int PlayerId in postBook.Players)
            {
                if (postRefs.TryGetValue(PlayerId, out PlayerRef Player))
                {
                    PostSeats.Set(Player, postBook.SeatOf(PlayerId));
                }
            }
        }
        #endregion
        #region Race XP
        private readonly RaceXpClock raceXpClock = new RaceXpClock();

        /// <summary>
        /// Starts the player's race XP accrual, if the match's ruleset accrues it.
        /// </summary>
        private void StartRaceXp(PlayerRef _player, CustomizableRace _race)
        {
            // Only rulesets that accrue race XP start the clock.
            if (!HasStateAuthority || !RaceXp.Accrues(RulesetOfMatch()))
                return;

            raceXpClock.Start(_player.PlayerId, _race, (int)Runner.Tick);
        }

        /// <summary>
        /// Credits every player whose minute of play is due.
        /// </summary>
        private void TickRaceXp()
        {
            if (!HasStateAuthority || Phase != MatchPhase.Playing)
                return;

            // One period is 60 seconds. Example: at 60 ticks per second that is 3600 ticks.
            int PeriodTicks = MatchClock.DurationTicks(60f, Runner.DeltaTime);
            // Due players are collected first and credited afterwards.
            List<PlayerRef> Due = null;

            foreach (PlayerRef Player in PlayerDatas.Keys)
            {
                if (raceXpClock.IsDue(Player.PlayerId, (int)Runner.Tick, PeriodTicks))
                {
                    (Due ??= new List<PlayerRef>()).Add(Player);
                }
            }

            if (Due != null)
            {
                foreach (PlayerRef Player in Due)
                {
                    CreditRaceXp(Player);
                }
            }
        }

        /// <summary>
        /// Credits the player's unfinished accrual, unless the match is frozen, and stops their accrual.
        /// </summary>
        private void FlushRaceXp(PlayerRef _player)
        {
            if (!HasStateAuthority)
                return;

            // A frozen match credits nothing, but the accrual still stops.
            if (!MatchFreeze.ShouldSkipTick(Phase))
            {
                CreditRaceXp(_player);
            }

            raceXpClock.Stop(_player.PlayerId);
        }

        /// <summary>Flushes every player's accrual.</summary>
        private void FlushRaceXp()
        {
            if (!HasStateAuthority)
                return;

            // The keys are copied before flushing.
            foreach (PlayerRef Player in new List<PlayerRef>(PlayerDatas.Keys))
            {
                FlushRaceXp(Player);
            }
        }

        /// <summary>
        /// Credits the player's accrued race XP to their perks.
        /// </summary>
        private void CreditRaceXp(PlayerRef _player)
        {
            if (Runner == null || !PlayerDatas.TryGetValue(_player, out PlayerUnitData pd))
                return;

            // Take returns the race and the minutes since the last credit.
            if (!raceXpClock.Take(_player.PlayerId, (int)Runner.Tick, Runner.DeltaTime, out CustomizableRace race, out double minutes))
                return;

            // A missing ruleset, or one that does not accrue, credits nothing.
            if (!(RulesetOfMatch() is MatchRulesetType Ruleset) || !RaceXp.Accrues(RulesetOfMatch()))
                return;

            double xp = RaceXp.ForMatch(race, minutes, 1f, Ruleset);

            // The XP goes through the player's unit when it holds the player's perks, otherwise straight onto the data.
            bool Direct = Players.TryGet(_player, out UnitPlayer Unit) && Unit != null && ReferenceEquals(Unit.perksDict, pd.playerPerks);
            Action<int, float> Grant = Direct
                ? Unit.GrantXP
                : GrantWhileDown(pd);
            bool Gated = RaceXp.Credit(pd.playerPerks, Grant, race, xp, RaceGating.IsExcludedRuleset(Ruleset), pd.gatedByRace);

            // Gated XP recalculates every stat.
            if (Gated)
                foreach (Stat Stat in pd.playerStats.Values)
                {
                    Stat.Recalculate(uint.MaxValue);
                }
        }

        /// <summary>
        /// Grants XP straight onto the player's perk dictionary, scaled by the leaver factor.
        /// </summary>
        public static Action<int, float> GrantWhileDown(PlayerUnitData _pd) => (id, amount) =>
        {
            // Scales the grant by the leaver factor read from the perks.
            RaceXp.GrantOnDictionary(_pd.playerPerks, id, LeaverXp.Apply(amount, LeaverXp.FactorOf(_pd.playerPerks)));
        };
        #endregion
        #region Match Record
        /// <summary>The match second used for the record.</summary>
        private int RecordSecond => (int)MatchElapsedSeconds;

        /// <summary>Begins the match record on the authority; single-player runners never record.</summary>
        private void BeginMatchRecord()
        {
            // Single-player runners never record.
            if (!HasStateAuthority || Runner == null || Runner.GameMode == Fusion.GameMode.Single)
                return;

            ReadOnlyDictionary<string, SessionProperty> Properties = Runner.SessionInfo?.Properties;
            int MatchNo = MatchContinuation.MatchNoFor(Runner, SessionFilter.MatchNoOf(Properties));
            string Map = MatchContinuation.MapFor(Runner, SessionFilter.MapOf(Properties));

            if (HostMatchRecorder.Begin(MatchRecordIdentity.From(MatchRecordKey.For(Runner.SessionInfo?.Name, MatchNo), SessionFilter.RulesetOf(Properties), SessionFilter.TierOf(Properties), SessionFilter.GameTypeOf(Properties), Map),
                CurrentRecordState) && !IsDedicatedMatch)
            {
                HostMatchRecorder.Update();
            }
        }

        /// <summary>The current state for the match record; empty when the object cannot be read yet.</summary>
        private MatchRecordState CurrentRecordState()
        {
            Dictionary<int, PlayerMatchStats> Rows = new Dictionary<int, PlayerMatchStats>();

            if (MatchReadable)
            {
                foreach (KeyValuePair<PlayerRef, PlayerMatchStats> Row in MatchStats)
                {
                    Rows[Row.Key.PlayerId] = Row.Value;
                }

                (int own, int other) = MatchTeamScores;

                // Rows are keyed by player id, with carried baselines when there are any.
                return new MatchRecordState(RecordSecond, Rows, statsKind, own, other, CarriedRecordRows());
            }

            // Before the object can be read, the state is empty.
            return new MatchRecordState(0, Rows, statsKind, 0, 0);
        }

        /// <summary>Records a player entering the match.</summary>
        private void RecordJoin(PlayerRef _player)
        {
            if (!HasStateAuthority || !MatchReadable)
                return;

            string UserName = PlayerDatas.TryGetValue(_player, out PlayerUnitData Data) ? Data.name : string.Empty;
            HostMatchRecorder.Join(_player.PlayerId, UserName, RecordSecond);

            // The local player is identified from this device's account.
            if (_player == Runner.LocalPlayer)
            {
                RecordIdentify(_player, AccountManager.Instance?.User?.id, AccountManager.Instance?.User?.name);
            }
        }

        /// <summary>Records the user a player carries.</summary>
        private void RecordIdentify(PlayerRef _player, string _userId, string _name)
        {
            // Only a known user id is recorded.
            if (!HasStateAuthority || string.IsNullOrEmpty(_userId))
                return;

            NoteFillIdentity(_player, _userId, _name);
            HostMatchRecorder.Identify(_player.PlayerId, _userId, _name);
        }

        /// <summary>Joins everyone still here, and identifies those whose identity was settled while filling.</summary>
        private void RecordPresentPlayers()
        {
            if (!HasStateAuthority || !MatchReadable)
                return;

            // Refs are gathered first, then joined.
            List<PlayerRef> Present = new List<PlayerRef>();

            foreach (KeyValuePair<PlayerRef, UnitPlayer> Entry in Players)
            {
                Present.Add(Entry.Key);
            }

            foreach (PlayerRef Player in Present)
            {
                RecordJoin(Player);

                if (TryFillIdentity(Player, out string UserId, out string UserName))
                {
                    HostMatchRecorder.Identify(Player.PlayerId, UserId, UserName);
                }
            }
        }

        /// <summary>Records a player's exit with their final row and updates the record right away.</summary>
        private void RecordLeave(PlayerRef _player)
        {
            if (!HasStateAuthority || !MatchReadable)
                return;

            // A missing row reports the default row.
            MatchStats.TryGet(_player, out PlayerMatchStats Row);
            HostMatchRecorder.Leave(_player.PlayerId, RecordSecond, RecordRow(_player.PlayerId, Row));
            recordBaselines.Remove(_player.PlayerId);
            HostMatchRecorder.Update();
        }

        // Periodic record updates while playing.
        private void TickMatchRecord()
        {
            // Updates while playing when the recorder says a periodic update is due.
            if (HasStateAuthority && Phase == MatchPhase.Playing && HostMatchRecorder.PeriodicDue(RecordSecond))
            {
                HostMatchRecorder.Update();
            }
        }

        private void FinishMatchRecord(bool _aborted = false)
        {
            // Only an active record is finished.
            if (HostMatchRecorder.Active)
            {
                HostMatchRecorder.Finish(_aborted);
            }
        }
        #endregion

        public class PlayerUnitData
        {
            /// <summary>
            /// A null value means the next XP pass sends every XP perk.
            /// </summary>
            public float[] xpSnapshots;
            /// <summary>
            /// A null value means the next level pass stores a baseline only.
            /// </summary>
            public byte[] levelSnapshots;
            public CharacterAppearance look;
            /// <summary>
            /// Makes the next level sync quiet.
            /// </summary>
            public bool quietLevelSync;
            public Dictionary<int, PerkState> playerPerks = new Dictionary<int, PerkState>();
            public Dictionary<int, Stat> playerStats = new Dictionary<int, Stat>();
            public List<Skill> playerSkills = new List<Skill>();
            public List<ActionBarSettings> playerActionBars = new List<ActionBarSettings>();
            public string name = string.Empty;
            /// <summary>
            /// Entries held back by race gating, for saving and crediting.
            /// </summary>
            public Dictionary<int, PerkSave> gatedByRace = new Dictionary<int, PerkSave>();
            /// <summary>
            /// The API's XP factor, which starts at 1.
            /// </summary>
            public double xpFactor = 1d;
        }
    }
}
