// Stand-in for Fusion's NetworkRunner: runs a session's simulation in this process at its tick rate, driven by the Unity stand-in's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fusion.Sockets;
using Fusion.Statistics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fusion
{
    /// <summary>
    /// A peer of a session. A server-side runner (Single, Host, Server) owns the session and simulates it:
    /// each frame it calls IBeforeUpdate, then for each tick due it gathers input (OnInput of every runner
    /// in the session that provides input) and calls FixedUpdateNetwork on its behaviours, then Render.
    /// As in Fusion, the ticks run after Unity's FixedUpdate and before Update, Render after Update and
    /// before LateUpdate.
    /// A Client runner joins a session a runner of this process serves, by name; it shares that world,
    /// providing its player's input and getting the client callbacks.
    /// </summary>
    public class NetworkRunner : MonoBehaviour
    {
        public delegate void OnBeforeSpawned(NetworkRunner runner, NetworkObject obj);

        /// <summary>
        /// The tick rate is fixed at 60 ticks a second in this stub, unlike Fusion, where it comes
        /// from the project's network configuration.
        /// </summary>
        const int TICK_RATE = 60;

        readonly List<INetworkRunnerCallbacks> callbacks = new();
        readonly List<SimulationBehaviour> globals = new();
        readonly List<NetworkObject> objects = new();
        readonly Dictionary<PlayerRef, object> inputs = new();
        readonly FusionStatisticsManager statistics = new();

        Session session;
        NetworkRunner server;
        INetworkSceneManager sceneManager;
        int tick;
        double accumulator;
        uint nextObjectId;
        string lobby;
        int lobbySeenVersion = -1;
        int lobbyJoinFrame;
        bool hooked;

        public bool ProvideInput { get; set; }
        public GameMode GameMode { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsShutdown { get; private set; }
        public bool IsServer => IsRunning && GameMode != GameMode.Client;
        public bool IsClient => IsRunning && GameMode == GameMode.Client;
        /// <summary>
        /// Always false in this stub, because no tick is ever re-run; Fusion's clients report true
        /// while they resimulate predicted ticks.
        /// </summary>
        public bool IsResimulation => false;
        public PlayerRef LocalPlayer { get; private set; }

        public SessionInfo SessionInfo { get; private set; } = SessionInfo.None();

        public IEnumerable<PlayerRef> ActivePlayers => session != null ? session.players.ToArray() : Array.Empty<PlayerRef>();

        // A client shares its server's clock.
        NetworkRunner Clock => server ?? this;

        public Tick Tick => (Tick)Clock.tick;
        public float DeltaTime => 1f / TICK_RATE;
        public float SimulationTime => Clock.tick * DeltaTime;

        /// <summary>How far this frame is between the previous tick and the latest one.</summary>
        internal float RenderAlpha => (float)(Clock.accumulator / DeltaTime);

        /// <summary>Render time: between the previous tick and the latest. In one process there is no
        /// latency, so local and remote objects are drawn at the same time.</summary>
        public float LocalRenderTime => (Clock.tick - 1 + RenderAlpha) * DeltaTime;
        public float RemoteRenderTime => LocalRenderTime;

        // ---------------------------------------------------------------- start

        public Task<StartGameResult> StartGame(StartGameArgs _args)
        {
            if (IsRunning || IsShutdown)
                return Task.FromResult(new StartGameResult(ShutdownReason.AlreadyRunning, IsRunning ? "runner already running" : "runner shut down"));
            LeaveLobby();
            GameMode mode = _args.GameMode;
            // The returned task is already complete when StartGame returns, unlike Fusion, where
            // it completes later, once the connection has been made.
            switch (mode) {
                case GameMode.Single:
                case GameMode.Host:
                case GameMode.Server:
                    return Task.FromResult(StartServer(_args));
                case GameMode.Client:
                    return Task.FromResult(StartClient(_args));
                default:
                    // Shared and AutoHostOrClient fail here, unlike Fusion, which supports both
                    // modes.
                    return Task.FromResult(Fail(ShutdownReason.InvalidArguments, $"GameMode {mode} is not supported here"));
            }
        }

        StartGameResult StartServer(StartGameArgs _args)
        {
            string name = string.IsNullOrEmpty(_args.SessionName) ? Guid.NewGuid().ToString() : _args.SessionName;
            if (_args.GameMode != GameMode.Single && Session.Find(name) != null)
                return Fail(ShutdownReason.GameIdAlreadyExists, $"a session named '{name}' exists already");

            GameMode = _args.GameMode;
            session = new Session {
                name = name,
                lobby = string.IsNullOrEmpty(_args.CustomLobbyName) ? SessionLobby.ClientServer.ToString() : _args.CustomLobbyName,
                server = this,
                mode = GameMode,
                maxPlayers = GameMode == GameMode.Single ? 1 : _args.PlayerCount ?? 10,
                isVisible = GameMode != GameMode.Single && (_args.IsVisible ?? true),
                properties = _args.SessionProperties != null ? new Dictionary<string, SessionProperty>(_args.SessionProperties) : new Dictionary<string, SessionProperty>(),
            };
            Session.all.Add(session);
            Session.Changed();
            SessionInfo = new SessionInfo(session);
            IsRunning = true;
            tick = 0;
            accumulator = 0;
            Begin(_args.SceneManager);

            if (GameMode != GameMode.Server) {
                LocalPlayer = session.NewPlayer();
                session.tokens[LocalPlayer] = _args.ConnectionToken;
                session.players.Add(LocalPlayer);
                Session.Changed();
                PlayerJoined(LocalPlayer);
            }

            if (_args.Scene is NetworkSceneInfo scenes)
                foreach (var s in scenes.Scenes) LoadScene(s.scene, s.parameters);

            return new StartGameResult(ShutdownReason.Ok);
        }

        StartGameResult StartClient(StartGameArgs _args)
        {
            Session target = Session.Find(_args.SessionName);
            if (target == null)
                return Fail(ShutdownReason.GameNotFound, $"no session named '{_args.SessionName}'");
            if (target.PlayerCount >= target.maxPlayers)
                return Fail(ShutdownReason.GameIsFull, $"session '{target.name}' is full");

            NetworkRunner host = target.server;
            PlayerRef player = target.NewPlayer();
            var request = new NetworkRunnerCallbackArgs.ConnectRequest();
            host.Call(_c => _c.OnConnectRequest(host, request, _args.ConnectionToken));
            if (request.refused)
                return Fail(ShutdownReason.ConnectionRefused, $"session '{target.name}' refused the connection");

            GameMode = GameMode.Client;
            session = target;
            server = host;
            SessionInfo = new SessionInfo(target);
            LocalPlayer = player;
            IsRunning = true;
            Begin(null);
            target.clients.Add(this);
            target.tokens[player] = _args.ConnectionToken;
            target.players.Add(player);
            Session.Changed();
            Call(_c => _c.OnConnectedToServer(this));
            host.PlayerJoined(player);
            return new StartGameResult(ShutdownReason.Ok);
        }

        StartGameResult Fail(ShutdownReason _reason, string _message)
        {
            Debug.LogWarning($"[Fusion] start failed: {_reason} ({_message})");
            Shutdown(false, _reason);
            return new StartGameResult(_reason, _message);
        }

        /// <summary>Hooks the runner into the player loop and picks up the behaviours and callbacks on its GameObject.</summary>
        void Begin(INetworkSceneManager _sceneManager)
        {
            Hook();
            foreach (SimulationBehaviour b in GetComponentsInChildren<SimulationBehaviour>(true))
                if (!(b is NetworkBehaviour) && !globals.Contains(b)) {
                    b.Runner = this;
                    globals.Add(b);
                }
            AddOwnCallbacks();
            if (GameMode == GameMode.Client) return;
            sceneManager = _sceneManager ?? GetComponent<NetworkSceneManagerDefault>() ?? gameObject.AddComponent<NetworkSceneManagerDefault>();
            sceneManager.Initialize(this);
        }

        void AddOwnCallbacks()
        {
            foreach (INetworkRunnerCallbacks c in GetComponentsInChildren<INetworkRunnerCallbacks>(true))
                if (!callbacks.Contains(c)) callbacks.Add(c);
        }

        void Hook()
        {
            if (hooked) return;
            hooked = true;
            Headless.onBeforeUpdate += FrameUpdate;
            Headless.onUpdate += RenderUpdate;
        }

        void Unhook()
        {
            if (!hooked) return;
            hooked = false;
            Headless.onBeforeUpdate -= FrameUpdate;
            Headless.onUpdate -= RenderUpdate;
        }

        // ---------------------------------------------------------------- lobby

        /// <summary>Joins a lobby: OnSessionListUpdated then lists the visible sessions this process serves there.</summary>
        public Task<StartGameResult> JoinSessionLobby(SessionLobby _lobby)
        {
            if (IsRunning || IsShutdown) return Task.FromResult(new StartGameResult(ShutdownReason.AlreadyRunning, "runner already used"));
            lobby = _lobby.ToString();
            lobbySeenVersion = -1;
            lobbyJoinFrame = Time.frameCount;
            AddOwnCallbacks();
            Hook();
            return Task.FromResult(new StartGameResult(ShutdownReason.Ok));
        }

        void LeaveLobby() => lobby = null;

        void UpdateLobby()
        {
            // The first list goes out on the frame after the join, once the caller has added its callbacks.
            if (lobby == null || Time.frameCount <= lobbyJoinFrame || lobbySeenVersion == Session.version) return;
            lobbySeenVersion = Session.version;
            List<SessionInfo> list = Session.ListFor(lobby);
            Call(_c => _c.OnSessionListUpdated(this, new List<SessionInfo>(list)));
        }

        // ---------------------------------------------------------------- callbacks

        public void AddCallbacks(params INetworkRunnerCallbacks[] _callbacks)
        {
            foreach (INetworkRunnerCallbacks c in _callbacks)
                if (c != null && !callbacks.Contains(c)) callbacks.Add(c);
        }

        public void RemoveCallbacks(params INetworkRunnerCallbacks[] _callbacks)
        {
            foreach (INetworkRunnerCallbacks c in _callbacks) callbacks.Remove(c);
        }

        void Call(Action<INetworkRunnerCallbacks> _call)
        {
            foreach (INetworkRunnerCallbacks c in callbacks.ToArray()) {
                if (c is UnityEngine.Object o && o == null) continue;
                Guard(() => _call(c));
            }
        }

        /// <summary>Runs user code; an exception is logged, as Fusion does, and the runner goes on.</summary>
        internal void Guard(Action _action)
        {
            try { _action(); } catch (Exception e) { Debug.LogException(e); }
        }

        void PlayerJoined(PlayerRef _player)
        {
            Call(_c => _c.OnPlayerJoined(this, _player));
            foreach (SimulationBehaviour b in Simulated())
                if (b is IPlayerJoined j) Guard(() => j.PlayerJoined(_player));
        }

        void PlayerLeft(PlayerRef _player)
        {
            Call(_c => _c.OnPlayerLeft(this, _player));
            foreach (SimulationBehaviour b in Simulated())
                if (b is IPlayerLeft l) Guard(() => l.PlayerLeft(_player));
        }

        // ---------------------------------------------------------------- players

        public byte[] GetPlayerConnectionToken(PlayerRef _player)
        {
            return session != null && session.tokens.TryGetValue(_player, out byte[] token) ? token : null;
        }

        /// <summary>Round-trip time to a player, in seconds: nothing travels a wire in one process.</summary>
        public double GetPlayerRtt(PlayerRef _player) => 0d;

        /// <summary>Drops a player from the session; its client runner shuts down.</summary>
        public void Disconnect(PlayerRef _player)
        {
            if (!IsServer || session == null) return;
            NetworkRunner client = session.clients.FirstOrDefault(_c => _c.LocalPlayer == _player);
            if (client != null) {
                client.Call(_c => _c.OnDisconnectedFromServer(client, NetDisconnectReason.Requested));
                client.Shutdown(true, ShutdownReason.DisconnectedByPluginLogic);
            }
            else if (session.players.Contains(_player) && _player != LocalPlayer) {
                RemovePlayer(_player);
            }
        }

        void RemovePlayer(PlayerRef _player)
        {
            if (session == null || !session.players.Remove(_player)) return;
            session.tokens.Remove(_player);
            inputs.Remove(_player);
            Session.Changed();
            PlayerLeft(_player);
        }

        public bool TryGetFusionStatistics(out FusionStatisticsManager _statisticsManager)
        {
            _statisticsManager = IsRunning ? statistics : null;
            return _statisticsManager != null;
        }

        // ---------------------------------------------------------------- objects

        public NetworkObject Spawn(GameObject _prefab, Vector3? _position = null, Quaternion? _rotation = null, PlayerRef? _inputAuthority = null, OnBeforeSpawned _onBeforeSpawned = null)
        {
            if (!IsServer) {
                Debug.LogError("[Fusion] Spawn: only a running server or host spawns objects");
                return null;
            }
            if (_prefab == null || _prefab.GetComponent<NetworkObject>() == null) {
                Debug.LogError($"[Fusion] Spawn: '{(_prefab != null ? _prefab.name : "null")}' is not a prefab with a NetworkObject");
                return null;
            }
            GameObject go = _position.HasValue || _rotation.HasValue
                ? Instantiate(_prefab, _position ?? _prefab.transform.position, _rotation ?? _prefab.transform.rotation)
                : Instantiate(_prefab);
            // Spawned objects outlive scene changes; LoadScene replaces only the scene's own objects.
            DontDestroyOnLoad(go);
            NetworkObject root = go.GetComponent<NetworkObject>();
            var all = go.GetComponentsInChildren<NetworkObject>(true);
            foreach (NetworkObject o in all) Attach(o, false, o == root ? _inputAuthority ?? PlayerRef.None : PlayerRef.None);
            if (_onBeforeSpawned != null) Guard(() => _onBeforeSpawned(this, root));
            foreach (NetworkObject o in all) CallSpawned(o);
            return root;
        }

        void Attach(NetworkObject _obj, bool _sceneObject, PlayerRef _inputAuthority)
        {
            _obj.Runner = this;
            _obj.Id = new NetworkId { Raw = ++nextObjectId };
            _obj.NetworkTypeId = new NetworkObjectTypeId { IsSceneObject = _sceneObject };
            _obj.SetInputAuthority(_inputAuthority);
            _obj.CollectBehaviours();
            foreach (NetworkBehaviour b in _obj.behaviours) {
                b.Object = _obj;
                b.Runner = this;
                b.InitNetworkedCollections();
            }
            _obj.attached = true;
            _obj.despawned = false;
            objects.Add(_obj);
            foreach (NetworkBehaviour b in _obj.behaviours)
                if (b is INetworkRunnerCallbacks c && !callbacks.Contains(c)) callbacks.Add(c);
        }

        void CallSpawned(NetworkObject _obj)
        {
            foreach (NetworkBehaviour b in _obj.behaviours.ToArray())
                if (_obj.IsValid) Guard(b.Spawned);
        }

        /// <summary>Registers the NetworkObjects of a loaded scene and spawns them as scene objects.</summary>
        internal void RegisterSceneObjects(Scene _scene)
        {
            if (!IsServer) return;
            var found = new List<NetworkObject>();
            foreach (GameObject root in _scene.GetRootGameObjects())
                foreach (NetworkObject o in root.GetComponentsInChildren<NetworkObject>(true))
                    if (!o.attached) found.Add(o);
            foreach (NetworkObject o in found) Attach(o, true, PlayerRef.None);
            foreach (NetworkObject o in found) CallSpawned(o);
        }

        public void Despawn(NetworkObject _obj)
        {
            if (_obj == null || !_obj.attached || _obj.despawned) return;
            if (!IsServer) {
                Debug.LogError("[Fusion] Despawn: only the state authority despawns objects");
                return;
            }
            Detach(_obj, true, true);
        }

        /// <summary>Takes an object out of the simulation: Despawned on its behaviours, then (on Despawn) its GameObject is destroyed.</summary>
        internal void Detach(NetworkObject _obj, bool _hasState, bool _destroy)
        {
            _obj.despawned = true;
            objects.Remove(_obj);
            foreach (NetworkBehaviour b in _obj.behaviours.ToArray()) {
                if (b is INetworkRunnerCallbacks c) callbacks.Remove(c);
                if (b != null) Guard(() => b.Despawned(this, _hasState));
            }
            if (_destroy && _obj != null) Destroy(_obj.gameObject);
        }

        public bool TryFindObject(NetworkId _id, out NetworkObject _obj)
        {
            _obj = _id.IsValid ? Clock.objects.FirstOrDefault(_o => _o.Id == _id && !_o.despawned) : null;
            return _obj != null;
        }

        public void GetAllNetworkObjects(List<NetworkObject> _result)
        {
            _result.Clear();
            _result.AddRange(Clock.objects.Where(_o => _o != null && !_o.despawned));
        }

        // ---------------------------------------------------------------- scenes

        /// <summary>Loads a scene for the session through the scene manager; OnSceneLoadStart and OnSceneLoadDone frame it.</summary>
        public void LoadScene(SceneRef _sceneRef, LoadSceneMode _mode = LoadSceneMode.Single)
        {
            LoadScene(_sceneRef, new NetworkLoadSceneParameters { LoadSceneMode = _mode });
        }

        void LoadScene(SceneRef _sceneRef, NetworkLoadSceneParameters _parameters)
        {
            if (!IsServer) {
                Debug.LogError("[Fusion] LoadScene: only the server or host changes the session's scene");
                return;
            }
            sceneManager.LoadScene(_sceneRef, _parameters);
        }

        internal void SceneLoadStarted()
        {
            Call(_c => _c.OnSceneLoadStart(this));
            if (session != null) foreach (NetworkRunner c in session.clients.ToArray()) c.Call(_c => _c.OnSceneLoadStart(c));
        }

        internal void SceneLoadDone()
        {
            Call(_c => _c.OnSceneLoadDone(this));
            if (session != null) foreach (NetworkRunner c in session.clients.ToArray()) c.Call(_c => _c.OnSceneLoadDone(c));
        }

        // ---------------------------------------------------------------- simulation

        static readonly Dictionary<Type, int> executionOrders = new();

        static int ExecutionOrder(SimulationBehaviour _b)
        {
            Type type = _b.GetType();
            if (!executionOrders.TryGetValue(type, out int order))
                executionOrders[type] = order = (Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder)) as DefaultExecutionOrder)?.order ?? 0;
            return order;
        }

        /// <summary>Everything this runner simulates: the behaviours on its own GameObject, then those of its objects in spawn order,
        /// ordered by script execution order (DefaultExecutionOrder) as Unity orders scripts.</summary>
        List<SimulationBehaviour> Simulated()
        {
            var list = new List<SimulationBehaviour>();
            foreach (SimulationBehaviour b in globals) if (b != null) list.Add(b);
            foreach (NetworkObject o in objects) if (o != null) list.AddRange(o.behaviours.Where(_b => _b != null));
            return list.OrderBy(ExecutionOrder).ToList();
        }

        static bool Active(SimulationBehaviour _b) => _b != null && _b.enabled && _b.gameObject.activeInHierarchy;

        void FrameUpdate()
        {
            if (this == null) {
                Unhook();
                return;
            }
            UpdateLobby();
            if (!IsRunning) return;
            foreach (SimulationBehaviour b in globals.ToArray())
                if (Active(b) && b is IBeforeUpdate u) Guard(u.BeforeUpdate);
            // A client runner stops here and never ticks, so FixedUpdateNetwork runs only on the
            // server's behaviours; Fusion's clients run their own predicted ticks.
            if (GameMode == GameMode.Client) return;
            foreach (NetworkObject o in objects.ToArray())
                foreach (NetworkBehaviour b in o.behaviours.ToArray())
                    if (Active(b) && b is IBeforeUpdate u) Guard(u.BeforeUpdate);

            accumulator += Math.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime);
            while (accumulator >= DeltaTime && IsRunning) {
                accumulator -= DeltaTime;
                Simulate();
            }
        }

        void RenderUpdate()
        {
            // Clients get no Render calls in this stub, unlike Fusion, which calls Render on
            // clients as well.
            if (this == null || !IsRunning || GameMode == GameMode.Client) return;
            foreach (SimulationBehaviour b in Simulated())
                if (Active(b)) Guard(b.Render);
        }

        void Simulate()
        {
            tick++;
            GatherInput();
            foreach (SimulationBehaviour b in Simulated()) {
                if (!IsRunning) return;
                if (b is NetworkBehaviour nb && (nb.Object == null || !nb.Object.IsValid)) continue;
                if (Active(b)) Guard(b.FixedUpdateNetwork);
            }
            foreach (NetworkObject o in objects.ToArray())
                foreach (NetworkBehaviour b in o.behaviours)
                    if (b != null && b.snapshotsWanted) b.CaptureSnapshot();
        }

        /// <summary>This tick's input of every player: OnInput of each runner in the session that provides it, OnInputMissing for the rest.</summary>
        void GatherInput()
        {
            inputs.Clear();
            var peers = new List<NetworkRunner> { this };
            peers.AddRange(session.clients);
            foreach (NetworkRunner peer in peers) {
                if (!peer.ProvideInput || peer.LocalPlayer == PlayerRef.None) continue;
                var slot = new NetworkInput.Slot();
                peer.Call(_c => _c.OnInput(peer, new NetworkInput(slot)));
                if (slot.value != null) inputs[peer.LocalPlayer] = slot.value;
            }
            foreach (PlayerRef p in session.players.ToArray()) {
                if (inputs.ContainsKey(p)) continue;
                var slot = new NetworkInput.Slot();
                Call(_c => _c.OnInputMissing(this, p, new NetworkInput(slot)));
                if (slot.value != null) inputs[p] = slot.value;
            }
        }

        internal bool TryGetInputOf(PlayerRef _player, out object _input)
        {
            _input = null;
            if (_player == PlayerRef.None) return false;
            NetworkRunner clock = Clock;
            // A peer sees only its own player's input; the server sees everyone's.
            if (!IsServer && _player != LocalPlayer) return false;
            return clock.inputs.TryGetValue(_player, out _input);
        }

        // ---------------------------------------------------------------- shutdown

        public Task Shutdown(bool _destroyGameObject = true, ShutdownReason _shutdownReason = ShutdownReason.Ok)
        {
            if (IsShutdown) return Task.CompletedTask;
            IsShutdown = true;
            bool wasRunning = IsRunning;
            lobby = null;

            if (session != null && GameMode == GameMode.Client) {
                NetworkRunner host = server;
                session.clients.Remove(this);
                if (host != null && !session.closed) host.RemovePlayer(LocalPlayer);
            }
            else if (session != null) {
                session.closed = true;
                Session.all.Remove(session);
                Session.Changed();
                foreach (NetworkRunner c in session.clients.ToArray()) {
                    c.Call(_c => _c.OnDisconnectedFromServer(c, NetDisconnectReason.Requested));
                    c.Shutdown(true, ShutdownReason.DisconnectedByPluginLogic);
                }
            }

            Call(_c => _c.OnShutdown(this, _shutdownReason));

            if (GameMode != GameMode.Client)
                foreach (NetworkObject o in objects.ToArray())
                    if (o != null && !o.despawned) Detach(o, false, true);
            objects.Clear();
            IsRunning = false;
            Unhook();
            if (wasRunning) Debug.Log($"[Fusion] runner shut down: {_shutdownReason}");
            if (_destroyGameObject && this != null)
            {
                // As Fusion does, the shutdown is over once the runner's object is gone (Destroy finishes at the frame's end).
                destroyed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                Destroy(gameObject);
                return destroyed.Task;
            }
            return Task.CompletedTask;
        }

        [NonSerialized] TaskCompletionSource destroyed;

        private void OnDestroy()
        {
            destroyed?.TrySetResult();
            if (!IsShutdown) Shutdown(false);
            Unhook();
        }
    }
}
