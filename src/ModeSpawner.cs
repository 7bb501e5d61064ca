/*
 * Spawns the game mode through GameModeManager whenever a networked scene finishes loading, but
 * only on a runner that acts as the server. Of the network runner callbacks, it acts on scene load
 * completion alone, so other events such as joins, leaves or disconnects never trigger a spawn
 * here.
 */
namespace chronicle
{
	public class ModeSpawner : Fusion.SimulationBehaviour, Fusion.INetworkRunnerCallbacks
	{
		public void OnSceneLoadDone(Fusion.NetworkRunner runner)
		{
			// Clients return here, so the game mode is spawned by the server side alone; on that
			// side every completed scene load calls SpawnGameMode again.
			if (!runner.IsServer)
				return;

			GameModeManager.SpawnGameMode(runner);
		}

		/// <summary>
		/// The remaining callbacks fill out the interface and do nothing.
		/// </summary>
		public void OnSceneLoadStart(Fusion.NetworkRunner runner) { }
		public void OnPlayerJoined(Fusion.NetworkRunner runner, Fusion.PlayerRef player) { }
		public void OnPlayerLeft(Fusion.NetworkRunner runner, Fusion.PlayerRef player) { }
		public void OnInput(Fusion.NetworkRunner runner, Fusion.NetworkInput input) { }
		public void OnInputMissing(Fusion.NetworkRunner runner, Fusion.PlayerRef player, Fusion.NetworkInput input) { }
		public void OnShutdown(Fusion.NetworkRunner runner, Fusion.ShutdownReason shutdownReason) { }
		public void OnConnectedToServer(Fusion.NetworkRunner runner) { }
		public void OnDisconnectedFromServer(Fusion.NetworkRunner runner) { }
		public void OnConnectRequest(Fusion.NetworkRunner runner, Fusion.NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }
		public void OnConnectFailed(Fusion.NetworkRunner runner, Fusion.Sockets.NetAddress remoteAddress, Fusion.Sockets.NetConnectFailedReason reason) { }
		public void OnUserSimulationMessage(Fusion.NetworkRunner runner, Fusion.SimulationMessagePtr message) { }
		public void OnSessionListUpdated(Fusion.NetworkRunner runner, System.Collections.Generic.List<Fusion.SessionInfo> sessionList) { }
		public void OnCustomAuthenticationResponse(Fusion.NetworkRunner runner, System.Collections.Generic.Dictionary<string, object> data) { }
		public void OnHostMigration(Fusion.NetworkRunner runner, Fusion.HostMigrationToken hostMigrationToken) { }
		public void OnReliableDataReceived(Fusion.NetworkRunner runner, Fusion.PlayerRef player, Fusion.Sockets.ReliableKey key, System.ArraySegment<byte> data) { }
		public void OnReliableDataProgress(Fusion.NetworkRunner runner, Fusion.PlayerRef player, Fusion.Sockets.ReliableKey key, float progress) { }
		public void OnObjectExitAOI(Fusion.NetworkRunner runner, Fusion.NetworkObject obj, Fusion.PlayerRef player) { }
		public void OnObjectEnterAOI(Fusion.NetworkRunner runner, Fusion.NetworkObject obj, Fusion.PlayerRef player) { }
		public void OnDisconnectedFromServer(Fusion.NetworkRunner runner, Fusion.Sockets.NetDisconnectReason reason) { }
	}
}
