/*
 * A Fusion network behaviour that acts as the single active match controller. On Spawned it keeps
 * only the first instance, registers it with GameModeManager, clears the tick-action queue and, on
 * the state authority, replays PlayerJoined for players already in the session. Each network tick
 * runs Tick, which in the base only advances the tick counter. The static Queue* helpers file
 * actions under a target tick (current tick plus an offset) in tickActions, which a subclass can
 * hand to a per-tick runner. Disconnects and shutdowns end in either the host-left dialog or a
 * return to the menu, and connect requests during a dedicated match go through ConnectGate.
 */
using UnityEngine;
using Fusion;
using Fusion.Sockets;
using EvraRex;
using System;
using System.Collections.Generic;

namespace chronicle {
    // GameMode prefab, handling joining, leaving and managing the game

    public abstract class GameMode : NetworkBehaviour, IPlayerJoined, IPlayerLeft, INetworkRunnerCallbacks {

        // --- // --- // --- // --- // ---

        protected int tick {get; private set;}

        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Public properties

        public GameModeState state {get; protected set;}

        // The hand-back, for every way a match ends. A repeated call does nothing.
        public virtual void CloseGame() {
            // The early return makes repeated calls do nothing. ShowHostLeft calls this on every
            // host-left exit, so it may run after another path has already closed the game.
            if (state == GameModeState.Closing) return;
            state = GameModeState.Closing;
        }

        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Skill definitions / categories

        protected Dictionary<string, Category> skillCategories {get; set;}
        protected List<SkillDefinition> skillDefinitions {get; set;}

        protected Dictionary<string, Category> perkCategories {get; set;}
        protected List<PerkDefinition> perkDefinitions {get; set;}

        protected Dictionary<string, Category> statCategories {get; set;}
        protected List<StatDefinition> statDefinitions {get; set;}

        public List<PerkDefinition> GetPerkDefinitionList() {
            // This is a new list holding the same definition objects. Callers can add or remove
            // entries without touching the mode's own list, but the definitions themselves are
            // shared.
            return new List<PerkDefinition>(perkDefinitions);
        }

        /// <summary>
        /// A null filter returns a copy of every definition. Otherwise the result keeps definition
        /// order, not filter order, skips filter ids that have no definition, and is empty for an
        /// empty filter. For example, definitions with ids 3, 5, 7 and filter [7, 3] give [3, 7].
        /// </summary>
        public List<SkillDefinition> GetSkillDefinitionList(List<int> _filter = null) {
            if(_filter == null) {
                return new List<SkillDefinition>(skillDefinitions);
            }

            return skillDefinitions.FindAll(d => _filter.Contains(d.id));
        }

        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Network

        public virtual void EnableGameMode() {
            GameModeManager.SetGameMode(this);
            // ResetTickActions works on the static _instance, so _instance must already be set, as
            // Spawned does before it calls this.
            ResetTickActions();
        }

        public override void Spawned() {
            UnityEngine.Debug.Log("- " + EvraRex.Debug.Colorize("[GameMode]", EvraRex.Debug.blue) + " loaded");

            // A second spawned GameMode destroys its own object and stops, so only the first stays
            // as the instance. Its OnDestroy leaves _instance alone because the two differ.
            if (_instance != null && _instance != this) {
                Destroy(gameObject);
                return;
            }

            _instance = this;

            EnableGameMode();

            UnityEngine.Debug.Log("- " + EvraRex.Debug.Colorize("[GameMode]", EvraRex.Debug.blue));

            // Only the state authority replays PlayerJoined, for every player already active when
            // this object spawned, so those players also go through the join hook.
            if(Object.HasStateAuthority) {
                foreach (var player in Runner.ActivePlayers) {
                    PlayerJoined(player);
                }
            }
        }

        void OnDestroy() {
            // This hands over to Fusion's own destroy handling, then clears the static reference
            // only if it points to this object.
            NetworkBehaviourUtils.InternalOnDestroy(this);

            if (_instance == this) {
                _instance = null;
            }
        }

        public override void FixedUpdateNetwork() {
            Tick(Runner.DeltaTime);
        }

        /// <summary>
        /// The explicit interface members forward Fusion's join and leave events to the virtual
        /// hooks, so subclasses override PlayerJoined and PlayerLeft instead.
        /// </summary>
        void IPlayerJoined.PlayerJoined(PlayerRef player) {
            PlayerJoined(player);
        }

        void IPlayerLeft.PlayerLeft(PlayerRef player) {
            PlayerLeft(player);
        }

        /// <summary>
        /// tick has a private setter, so only this base method advances it. An override that skips
        /// base.Tick freezes CurrentTick and every offset the Queue* helpers compute.
        /// </summary>
        public virtual void Tick(float _delta) {
            tick += 1;
        }

        public virtual void PlayerJoined(PlayerRef _player) {

        }

        public virtual void PlayerLeft(PlayerRef _player) {

        }

        public abstract void SavePlayerData();
        public abstract bool SavePlayerData(UnitPlayer _unit);
        
        #region INetworkRunnerCallbacks
        public void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason)
        {
            // The subclass sees the reason first. Then the host-left dialog handles the exit when
            // it applies, and otherwise the game returns straight to the menu.
            NotifyDisconnect(reason);
            if(ShowHostLeft(HostLeftDialog.Classify(reason))) return;
            MenuReturn.LeaveGame(this, this); // fallback: no dialog
        }
        #endregion

        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason)
        {
            // Unlike a disconnect, a shutdown does nothing unless HostLeftApplies. When it applies
            // and no dialog takes the exit, the game leaves to the menu.
            if (HostLeftApplies() && !ShowHostLeft(HostLeftDialog.Classify(shutdownReason))) MenuReturn.LeaveGame(this, this);
        }

        // Subclass hook, called with the disconnect reason before the exit is handled.
        protected virtual void NotifyDisconnect(NetDisconnectReason _reason) { }

        // Whether the host dropping ends this session; true shows the "Session ended" dialog instead of the menu return. Off by default.
        protected virtual bool HostLeftApplies() => false;

        // --- // The host-left dialog ---

        // Shows the "Session ended" notice for a classified _end; a connection loss offers a reconnect first. Returns whether it
        // handled the exit; on true the dialog's callbacks own the rest.
        private bool ShowHostLeft(SessionEnd _end) {
            // OnDisconnectedFromServer calls this without checking first, so the check is repeated
            // here. A false return sends the caller to its LeaveGame fallback.
            if (!HostLeftApplies()) return false;
            // The game is closed before any dialog shows, so it is already closing by the time the
            // player picks reconnect or leave.
            CloseGame(); // hand-back from here on
            var dialog = HostLeftDialog.Find();

            // Only a connection loss offers Reconnect. Every other classified end gets the plain
            // notice whose only way out is LeaveGame.
            if (_end == SessionEnd.ConnectionLost)
                return HostLeftDialog.ShowConnectionLost(dialog, Reconnect, () => MenuReturn.LeaveGame(this, this));

            return HostLeftDialog.Show(dialog, () => MenuReturn.LeaveGame(this, this));
        }

        // Rejoin the session whose connection just dropped; the base default has no session to rejoin and returns to the menu.
        protected virtual void Reconnect() {
            // The base has no session to rejoin, so it takes the same path as leaving.
            MenuReturn.LeaveGame(this, this);
        }

        // INetworkRunnerCallbacks
        public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> _sessionList) {}

        public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) {}
        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) {}
        public void OnInput(NetworkRunner runner, NetworkInput input) {}
        public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) {}

        // A dedicated match's door: only a joiner the pool reserved here, or one the match already knows, comes in.
        public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) {
            // Outside a dedicated match the method returns without refusing anyone.
            if (!DedicatedMatch.Active) return;
            ConnectVerdict verdict = ConnectGate.Decide(token, DedicatedMatch.Inbox, DedicatedMatch.View, DedicatedMatch.Clock);
            // Only an Accept verdict lets the joiner through. Every other verdict is logged and
            // refused.
            if (verdict == ConnectVerdict.Accept) return;
            // The user id is read only for the log line, and the return value is ignored. If the
            // token holds no id, the log shows whatever TryReadUserId left in userId.
            ProgressionJoinWire.TryReadUserId(token, out string userId);
            UnityEngine.Debug.Log(ConnectGate.Line(verdict, userId));
            request.Refuse();
        }
        public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason) {}

        public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) {}

        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, System.ArraySegment<byte> data) {}
        public void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress) {}

        public void OnSceneLoadDone(NetworkRunner runner) {}
        public void OnSceneLoadStart(NetworkRunner runner) {}

        public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) {}

        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) {}

        public void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) {}
        public void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) {}

        public void OnConnectedToServer(NetworkRunner runner) {}

        /// <summary>
        /// Every tick's list is searched, and only the first action with that uniqueID is removed
        /// before it returns. An unknown id changes nothing, and a list left empty keeps its tick
        /// key. _instance must be set.
        /// </summary>
        public static void RemoveTickAction(int _id) {
            foreach (var actions in _instance.tickActions) {
                int index = actions.Value.FindIndex(e => e.uniqueID == _id);

                if (index >= 0) {
                    actions.Value.RemoveAt(index);
                    return;
                }
            }
        }

        public static void ResetTickActions() {
            // All pending actions are dropped and the counter restarts at 0, so offsets queued
            // afterwards count from zero.
            _instance.tickActions.Clear();
            _instance.tick = 0;
        }

        public static void QueueTickAction(PlayerRef _target, TickAction_Player.ActionType _action, int _tickOffset = 1) {
            // An offset of 1 means the next tick. At tick 40 the action is filed under atTick 41.
            QueueTickAction( new TickAction_Player(_instance.tick + _tickOffset, _target, _action) );
        }

        public static void QueueTickAction(UnitBase _target, SkillEffect _effect, PlayerRef? _source, int _tickOffset = 1) {
            QueueTickAction( new TickAction_SkillEffect(_instance.tick + _tickOffset, _target, _effect, _source) );
        }

        public static void QueueXpCredit(UnitBase _target, LedgerResult _result, int _tickOffset = 1) {
            QueueTickAction( new TickAction_XpCredit(_instance.tick + _tickOffset, _target, _result) );
        }

        public static void QueueTickAction(UnitBase _target, TickAction_UnitAction.ActionType _action, int _tickOffset = 1) {
            QueueTickAction( new TickAction_UnitAction(_instance.tick + _tickOffset, _target, _action) );
        }

        public static void QueueSoulLevel(UnitBase _target, int _level, int _tickOffset = 1) {
            // The soul level travels as the extra argument of an UnlockSoulLevel unit action.
            QueueTickAction(new TickAction_UnitAction(_instance.tick + _tickOffset, _target,
                TickAction_UnitAction.ActionType.UnlockSoulLevel,_level));
        }

        // A skill's toggle on its slot (_slot), queued for the current tick unless an offset is given.
        public static void QueueSkillToggle(UnitBase _caster, Skill _skill, int _slot, int _tickOffset = 0) {
            // The default offset here is 0, unlike the other helpers, so the toggle is filed under
            // the tick that is current now.
            QueueTickAction( TickAction_ExecuteSkill.CreateToggle(_caster, _instance.tick + _tickOffset, _skill, _slot) );
        }

        public static void QueueSkillHit(UnitBase _caster, Skill _skill, int _tickOffset = 1) {
            QueueTickAction( TickAction_ExecuteSkill.CreateHit(_caster, _instance.tick + _tickOffset, _skill) );
        }

        public static void QueueTickAction(UnitBase _caster, Skill _skill, int _tickOffset = 1) {
            QueueTickAction( TickAction_ExecuteSkill.CreateExecute(_caster, _instance.tick + _tickOffset, _skill) );
        }

        private static void QueueTickAction(TickAction _action) {
            // Actions are grouped by atTick. Each new one is appended, so within one tick the list
            // keeps the order of the calls.
            if(_instance.tickActions.TryGetValue(_action.atTick, out var actions)) {
                actions.Add(_action);
            } else {
                _instance.tickActions.Add(_action.atTick, new List<TickAction>() { _action });
            }
        }

        public static int CurrentTick {
            get {
                // Returns 0 when there is no instance, and unlike Instance it does not log an
                // error.
                if(_instance == null) return 0;
                return _instance.tick;
            }
        }

        public static int TimeToTicks(float _time) {
            // Rounds up, so a duration never gets shorter. With a delta of 1/60 s, 0.05 s is
            // exactly 3 ticks and 0.06 s (3.6) becomes 4. This needs
            // NetworkManager.Instance.runner.
            return Mathf.CeilToInt(_time / NetworkManager.Instance.runner.DeltaTime);
        }

        public static float TicksToTime(int _ticks) {
            // No rounding here, so TicksToTime(TimeToTicks(t)) is at least t.
            return _ticks * NetworkManager.Instance.runner.DeltaTime;
        }

        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Skill creation

        protected Dictionary<int, List<TickAction>> tickActions = new Dictionary<int, List<TickAction>>();

        protected Skill CreateSkill(int _skillID, Dictionary<int, PerkState> _perksDict, List<int> _slotValues) {
            // Slot values are keyed from 1. The list [10, 20] becomes {1: 10, 2: 20}. An unknown
            // skill id returns null.
            var skillDef = skillDefinitions.Find(s => s.id == _skillID);

            Dictionary<int, int> slotValues = new Dictionary<int, int>();
            for(int i = 0; i < _slotValues.Count; i++) {
                slotValues.Add(i+1, _slotValues[i]);
            }

            if(skillDef != null) {
                return skillDef.CreateSkill(_perksDict, slotValues, null);
            }

            return null;
        }

        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Instance

        protected GameMode() { }

        private static GameMode _instance;

        public static GameMode Instance {
            get {
                if (_instance == null) {
                    // A missing instance is logged as an error but still returned as null, so
                    // callers must check Exists or handle null.
                    UnityEngine.Debug.LogError("GameMode instance is null!");
                }
                return _instance;
            }
        }

        /// <summary>
        /// Checks for an instance without logging.
        /// </summary>
        public static bool Exists { get { return (_instance != null); } }

        // --- // --- // --- // --- // ---
    }

}
