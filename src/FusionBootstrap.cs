namespace chronicle
{
	using System;
	using System.IO;
	using System.Threading.Tasks;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.SceneManagement;
	using Fusion;
	using Fusion.Sockets;
	using Fusion.Photon.Realtime;

	/// <summary>
	/// Owns the single active NetworkRunner: each start shuts down the previous runner before
	/// making a new one.
	/// </summary>
	public class FusionBootstrap : MonoBehaviour
	{
		[Header("Runner")]
		[SerializeField] private NetworkRunner runnerPrefab;

		public NetworkRunner runner { get; private set; }

		/// <summary>
		/// Set only by JoinDedicated. It is null after a successful join or a start that threw.
		/// </summary>
		public ShutdownReason? LastJoinFailure { get; private set; }

		public async Task<bool> StartSingleplayer(string _scene)
		{
			StartGameResult result = await StartGame(Fusion.GameMode.Single, "Singleplayer", _scene, new Dictionary<string, SessionProperty>
			{
				{ "mode", 0 },
				{ "map", _scene }
			});

			if (result == null || !result.Ok)
			{
				UnityEngine.Debug.LogError("Singleplayer failed: " + FailureReason(result));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Join the client/server session lobby so the room list fills in. This starts no game and takes no seat -
		/// only joining a listed room does.
		/// </summary>
		public async Task<bool> JoinLobby()
		{
			UnityEngine.Debug.Log(EvraRex.Debug.Colorize("[Fusion]:", EvraRex.Debug.yellow) + " join Lobby");

			NetworkRunner runner = await CreateRunner();
			try
			{
				// Listing rooms needs a live runner, so a runner is created even though no game
				// starts.
				StartGameResult result = await runner.JoinSessionLobby(SessionLobby.ClientServer);
				if (result.Ok)
					return true;

				UnityEngine.Debug.LogError($"JoinLobby failed: {result.ShutdownReason}");
				await ShutdownRunner(runner);
				return false;
			}
			catch (Exception exception)
			{
				UnityEngine.Debug.LogError(exception);
				await ShutdownRunner(runner);
			}

			return false;
		}

		/// <summary>
		/// Open a player-hosted session. Game mode, map, ruleset and the ruleset's settings are put into the session properties,
		/// so a browser row can show them.
		/// </summary>
		public async Task<bool> HostServer(string _sessionName, string _scene, GameModeType _mode, MatchRulesetType _ruleset, IReadOnlyDictionary<string, int> _settings = null, byte[] _connectionToken = null)
		{
			StartGameResult result = await StartGame(Fusion.GameMode.Host, _sessionName, _scene, SessionPropertiesFor(_scene, _mode, _ruleset, _settings), _connectionToken);

			if (result == null || !result.Ok)
			{
				UnityEngine.Debug.LogError("HostServer failed: " + FailureReason(result));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Connect to a Host session already found in the lobby - _info comes from a FusionLobbyBrowser row.
		/// This joins existing games only: it never creates one.
		/// </summary>
		public async Task<bool> JoinServerByInfo(SessionInfo _info, byte[] _connectionToken = null)
		{
			StartGameResult result = await StartGame(Fusion.GameMode.Client, _info.Name, null, new Dictionary<string, SessionProperty>(_info.Properties), _connectionToken);

			if (result == null || !result.Ok)
			{
				UnityEngine.Debug.LogError("JoinServerByInfo failed: " + FailureReason(result));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Connect to a session by name - joins an existing game and never creates one.
		/// A listed game is joined with JoinServerByInfo instead, which takes the room's own properties.
		/// </summary>
		public async Task<bool> JoinServer(string _sessionName, Dictionary<string, SessionProperty> _properties, byte[] _connectionToken = null)
		{
			StartGameResult result = await StartGame(Fusion.GameMode.Client, _sessionName, null, new Dictionary<string, SessionProperty>(_properties), _connectionToken);

			if (result == null || !result.Ok)
			{
				UnityEngine.Debug.LogError("JoinServer failed: " + FailureReason(result));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Start a dedicated server on the session name, map, mode and ruleset of an API assignment.
		/// The session is hidden from the public lobby and bound to the process's port and region.
		/// </summary>
		public async Task<bool> StartDedicated(DedicatedStart _start, ServerAssignment _a)
		{
			if (_a == null)
			{
				UnityEngine.Debug.LogError("StartDedicated failed: no assignment");
				return false;
			}

			// Dedicated starts pass null settings, so each ruleset setting takes its default
			// value.
			StartGameResult result = await StartGame(Fusion.GameMode.Server, _a.sessionName, _a.map, SessionPropertiesFor(_a.map, _a.mode, _a.ruleset), null, args =>
			{
				// The runner binds on all interfaces at the given port; a public address is
				// advertised only when a public IP is set.
				args.Address = NetAddress.Any(_start.port);

				if (!string.IsNullOrEmpty(_start.publicIp))
					args.CustomPublicAddress = NetAddress.CreateFromIpPort(_start.publicIp, _start.publicPort);

				args.CustomLobbyName = "chronicle-dedicated";
				// Hidden sessions go into a separate custom lobby, so clients must name that same
				// lobby and region to find them.
				args.IsVisible = false;
				args.PlayerCount = _start.playerCount;

				// A copy is changed so the global Photon settings keep their region for later
				// runners.
				FusionAppSettings appSettings = PhotonAppSettings.Global.AppSettings.GetCopy();
				appSettings.FixedRegion = _start.region;
				args.CustomPhotonAppSettings = appSettings;

				return args;
			});

			if (result == null || !result.Ok)
			{
				UnityEngine.Debug.LogError("StartDedicated failed: " + FailureReason(result));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Join the dedicated server the API assigned - never create one: a room that is already gone fails this call.
		/// A dedicated room is not visible in the public lobby, so it is joined by name.
		/// </summary>
		public async Task<bool> JoinDedicated(string _sessionName, string _region, byte[] _connectionToken)
		{
			LastJoinFailure = null;

			// An empty property set means the join supplies nothing of its own and takes the
			// room's properties.
			StartGameResult result = await StartGame(Fusion.GameMode.Client, _sessionName, null, new Dictionary<string, SessionProperty>(), _connectionToken, args =>
			{
				FusionAppSettings appSettings = PhotonAppSettings.Global.AppSettings.GetCopy();
				appSettings.FixedRegion = _region;
				args.CustomLobbyName = "chronicle-dedicated";
				args.CustomPhotonAppSettings = appSettings;
				return args;
			});

			if (result == null || !result.Ok)
			{
				LastJoinFailure = result?.ShutdownReason;
				UnityEngine.Debug.LogError("JoinDedicated failed: " + FailureReason(result));
				return false;
			}

			return true;
		}

		public async Task Shutdown()
		{
			NetworkRunner _runner = runner;
			if (_runner == null)
				return;

			UnityEngine.Debug.Log(EvraRex.Debug.Colorize("[Fusion]:", EvraRex.Debug.yellow) + " shutdown");
			await ShutdownRunner(_runner);
		}

		public static string FailureReason(StartGameResult _result)
		{
			// A null result comes from StartGame returning early or catching an exception.
			return _result != null ? _result.ShutdownReason.ToString() : "no result (the scene is not in Build Settings, or the start threw)";
		}

		private async Task ShutdownRunner(NetworkRunner _runner)
		{
			if (_runner == null)
				return;

			// The field is cleared before the await so a new runner created meanwhile is not
			// cleared afterwards.
			if (runner == _runner)
				runner = null;

			await _runner.Shutdown();

			// Unity's null check: the runner object may already be destroyed after shutdown.
			if (_runner)
				Destroy(_runner.gameObject);
		}

		private async Task<NetworkRunner> CreateRunner(bool _provideInput = false)
		{
			if (runner != null)
				await Shutdown();

			UnityEngine.Debug.Log(EvraRex.Debug.Colorize("[Fusion]:", EvraRex.Debug.yellow) + " runner created");

			runner = runnerPrefab ? Instantiate(runnerPrefab) : new GameObject("NetworkRunner").AddComponent<NetworkRunner>();
			// Only client-side runners supply input; a dedicated server does not.
			runner.ProvideInput = _provideInput;

			// The runner has to survive the scene change that the start triggers.
			DontDestroyOnLoad(runner.gameObject);
			if (runner.GetComponent<FusionSceneManager>() == null)
				runner.gameObject.AddComponent<FusionSceneManager>();

			return runner;
		}

		/// <summary>The Build Settings index of a scene - the name is the base name of its asset, which is how a server's map is stored on the session.</summary>
		public static int SceneIndexOf(string _name)
		{
			for (int _i = 0; _i < UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings; _i++)
			{
				if (Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(_i)) == _name)
					return _i;
			}

			return -1;
		}

		private async Task<StartGameResult> StartGame(Fusion.GameMode _gameMode, string _sessionName,
			string _scene = null,
			Dictionary<string, SessionProperty> _sessionProperties = null,
			byte[] _connectionToken = null,
			Func<StartGameArgs, StartGameArgs> _configure = null
		)
		{
			string map = "";
			// Every caller passes properties: a null dictionary would throw here, before any
			// runner exists.
			if (_sessionProperties.TryGetValue("map", out SessionProperty prop))
				map = (string)prop.PropertyValue;

			int sceneIndex = -1;
			if (!string.IsNullOrEmpty(_scene))
			{
				sceneIndex = SceneIndexOf(_scene);
				// Fails before any runner is created or loading screen shown, so there is nothing
				// to clean up.
				if (sceneIndex < 0)
				{
					UnityEngine.Debug.LogError("Scene not found in Build Settings: " + _scene);
					return null;
				}
			}

			NetworkRunner _runner = null;
			NetworkRunner runnerBefore = runner;
			StartGameResult result;

			try
			{
				if (!ServerMode.IsActive)
					await LoadScreenManager.ShowLoadingScreen(map);

				_runner = await CreateRunner(_gameMode != Fusion.GameMode.Server);
				FusionSceneManager sceneManager = _runner.GetComponent<FusionSceneManager>();

				StartGameArgs args = new StartGameArgs()
				{
					GameMode = _gameMode,
					SessionName = _sessionName,
					SessionProperties = _sessionProperties,
					SceneManager = sceneManager,
					ConnectionToken = _connectionToken
				};

				if (sceneIndex >= 0)
				{
					NetworkSceneInfo sceneInfo = new NetworkSceneInfo();
					sceneInfo.AddSceneRef(SceneRef.FromIndex(sceneIndex), LoadSceneMode.Single, LocalPhysicsMode.None, false);
					args.Scene = sceneInfo;
				}

				if (_configure != null)
					args = _configure(args);

				UnityEngine.Debug.Log($"{EvraRex.Debug.Colorize("[Fusion]:", EvraRex.Debug.yellow)} try start [{_gameMode} @ {_sessionName}]");

				result = await _runner.StartGame(args);
			}
			catch (Exception exception)
			{
				UnityEngine.Debug.LogException(exception);

				try
				{
					// If CreateRunner threw after it assigned the field, _runner is still null;
					// comparing with runnerBefore finds that new runner without shutting down the
					// one that was there before.
					await ShutdownRunner(_runner ?? (runner != runnerBefore ? runner : null));
				}
				finally
				{
					if (LoadScreenManager.Exists)
						LoadScreenManager.HideLoadingScreen();
				}

				return null;
			}

			if (!result.Ok)
			{
				if (LoadScreenManager.Exists)
					LoadScreenManager.HideLoadingScreen();

				// A refused start must not leave a half-started runner as the active one.
				await ShutdownRunner(_runner);
			}

			return result;
		}

		/// <summary>
		/// Session properties for a server that is to exist: the fixed ones, then one per ruleset setting - the host's choice for an open setting, the ruleset's own value for a locked
		/// one. A value the setting does not list falls back to its default.
		/// </summary>
		public static Dictionary<string, SessionProperty> SessionPropertiesFor(string _scene, GameModeType _mode, MatchRulesetType _ruleset, IReadOnlyDictionary<string, int> _settings = null)
		{
			Dictionary<string, SessionProperty> properties = new Dictionary<string, SessionProperty>
			{
				{ "mode", (int)_mode },
				{ "map", _scene },
				{ "ruleset", (byte)_ruleset }
			};

			if (MatchRulesetDescription.rulesets.TryGetValue(_ruleset, out MatchRulesetDescription ruleset))
			{
				foreach (MatchRulesetSetting setting in ruleset.settings)
				{
					int value = setting.defaultValue;
					// A locked setting, a missing choice or a value the setting does not list all
					// fall back to its default.
					if (!setting.locked && _settings != null && _settings.TryGetValue(setting.id, out int wanted) && setting.valueLabels.ContainsKey(wanted))
						value = wanted;

					properties[setting.id] = value;
				}
			}

			return properties;
		}
	}
}
