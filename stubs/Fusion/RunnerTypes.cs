// Stand-in for the types around Fusion's NetworkRunner: game modes, start arguments and result, shutdown reasons, input, the runner callbacks.
using System;
using System.Collections.Generic;
using Fusion.Photon.Realtime;
using Fusion.Sockets;

namespace Fusion
{
    public enum GameMode
    {
        Single = 1,
        Server = 3,
        Host = 4,
        Client = 5,
    }

    public enum SessionLobby
    {
        ClientServer = 1,
    }

    public enum ShutdownReason
    {
        Ok = 0,
        DisconnectedByPluginLogic = 4,
        GameNotFound = 6,
        GameIdAlreadyExists = 9,
        GameIsFull = 10,
        PhotonCloudTimeout = 14,
        AlreadyRunning = 15,
        InvalidArguments = 16,
        ConnectionTimeout = 18,
        ConnectionRefused = 19,
        OperationTimeout = 20,
    }

    /// <summary>What StartGame is asked to do.</summary>
    public struct StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public Dictionary<string, SessionProperty> SessionProperties;
        public INetworkSceneManager SceneManager;
        public NetworkSceneInfo? Scene;
        public byte[] ConnectionToken;
        public NetAddress? Address;
        public NetAddress? CustomPublicAddress;
        public string CustomLobbyName;
        public bool? IsVisible;
        public int? PlayerCount;
        public FusionAppSettings CustomPhotonAppSettings;
    }

    public class StartGameResult
    {
        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason { get; }
        readonly string message;

        internal StartGameResult(ShutdownReason _reason, string _message = null)
        {
            ShutdownReason = _reason;
            message = _message;
        }

        public override string ToString() => Ok ? "Ok" : $"{ShutdownReason}: {message}";
    }

    /// <summary>The input pack of one player for one tick; OnInput fills it with Set.</summary>
    public struct NetworkInput
    {
        readonly Slot slot;

        internal sealed class Slot
        {
            public object value;
        }

        internal NetworkInput(Slot _slot)
        {
            slot = _slot;
        }

        public void Set<T>(T _input) where T : struct, INetworkInput
        {
            if (slot != null) slot.value = _input;
        }
    }

    public static class NetworkRunnerCallbackArgs
    {
        /// <summary>A client's request to join, handed to the server's OnConnectRequest with its token.</summary>
        public class ConnectRequest
        {
            /// <summary>Set by the server's Refuse; a request nobody refuses is accepted.</summary>
            internal bool refused;
            /// <summary>
            /// Only Refuse exists here; Fusion's ConnectRequest also offers Accept and Waiting.
            /// </summary>
            public void Refuse() => refused = true;
        }
    }

    /// <summary>A user simulation message (none are sent in this process).</summary>
    public struct SimulationMessagePtr
    {
    }

    /// <summary>Host migration data (no host migration in this process).</summary>
    public class HostMigrationToken
    {
    }

    public interface INetworkRunnerCallbacks
    {
        void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data);
        void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
    }
}
