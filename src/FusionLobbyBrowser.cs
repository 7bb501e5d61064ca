/*
 * Holds the client/server sessions that the Fusion lobby reports, for a browser UI to read, and
 * joins a picked one. When enabled, it asks FusionBootstrap to join the session lobby and then
 * registers itself for callbacks on the runner the bootstrap holds, so that later session list
 * updates reach it. Joining a listed room is handed back to FusionBootstrap.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Fusion;
using Fusion.Sockets;

namespace chronicle
{
	public class FusionLobbyBrowser : MonoBehaviour, INetworkRunnerCallbacks
	{
		[SerializeField] private FusionBootstrap fusionBootstrap;

		private readonly List<SessionInfo> sessions = new List<SessionInfo>();

		public IReadOnlyList<SessionInfo> Sessions => sessions;

		private async void OnEnable()
		{
			// Registration waits for JoinLobby, because the runner the callbacks go to is the one
			// that call creates.
			await fusionBootstrap.JoinLobby();
			fusionBootstrap.runner.AddCallbacks(this);
		}

		/// <summary>
		/// Join a room the player picked out of the browser.
		/// </summary>
		public async Task<bool> JoinByInfo(SessionInfo info)
		{
			// JoinServerByInfo creates a new runner, which first shuts down the current one, this
			// lobby runner included, so the list stops updating after a join.
			return await fusionBootstrap.JoinServerByInfo(info);
		}

		public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList)
		{
			// Each update is taken as the whole list, so old rows are dropped rather than merged.
			// Sessions exposes this same list, so readers see the change at once.
			sessions.Clear();
			sessions.AddRange(sessionList);
		}

		/// <summary>
		/// Every other callback is empty.
		/// </summary>
		public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) { }
		public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }
		public void OnInput(NetworkRunner runner, NetworkInput input) { }
		public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }
		public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }
		public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }
		public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason) { }
		public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }
		public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data) { }
		public void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress) { }
		public void OnSceneLoadDone(NetworkRunner runner) { }
		public void OnSceneLoadStart(NetworkRunner runner) { }
		public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }
		public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }
		public void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
		public void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
		public void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason) { }
		public void OnConnectedToServer(NetworkRunner runner) { }
	}
}
