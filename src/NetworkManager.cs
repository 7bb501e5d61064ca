using System.Threading.Tasks;
using Fusion;
using EvraRex;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    public class NetworkManager : MonoBehaviour
    {
        private static NetworkManager _instance;
        private FusionBootstrap fusionBootstrap;

        public static NetworkManager Instance
        {
            get
            {
                if (_instance == null) {
                    Debug.LogError("NetworkManager instance is null!");
                }
                return _instance;
            }
        }
        /// <summary>
        /// Throws if FusionBootstrap was not found on this object in Awake.
        /// </summary>
        public NetworkRunner runner => fusionBootstrap.runner; // Access the NetworkRunner from FusionBootstrap

        private void Init()
        {
            fusionBootstrap = GetComponent<FusionBootstrap>();
        }

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[NetworkManager]", EvraRex.Debug.blue) + " loaded");
            if (_instance != null && _instance != this) {
                Destroy(gameObject);
            } else {
                _instance = this;
                // Only the kept instance looks up FusionBootstrap; everything below depends on it.
                Init();
            }
        }

        private void OnDestroy()
        {
            if (_instance == this) {
                _instance = null;
            }
        }



        // ============ RUNNER METHODS ============
        public static bool IsServer()
        {
            return Instance?.fusionBootstrap?.runner?.IsServer ?? false;
        }

        /// <summary>The NetworkRunner if it exists and hasn't shut down yet - otherwise null.</summary>
        public static NetworkRunner ActiveRunner()
        {
            // Reads _instance directly so a missing manager returns null without logging an error.
            NetworkRunner _runner = _instance != null ? _instance.fusionBootstrap?.runner : null;
            return _runner != null && !_runner.IsShutdown ? _runner : null;
        }

        /// <summary>How the last join failed, or null.</summary>
        public static ShutdownReason? LastJoinFailure
        {
            get
            {
                FusionBootstrap _bootstrap = _instance != null ? _instance.fusionBootstrap : null;
                return _bootstrap != null ? _bootstrap.LastJoinFailure : null;
            }
        }

        public static float GetPing()
        {
            NetworkRunner _runner = Instance?.fusionBootstrap?.runner;
            if (_runner == null || _runner.IsShutdown) {
                return -1f;
            }
            // RTT is in seconds; 0.045 gives 45 ms. -1 above means no live runner.
            return (float)(_runner.GetPlayerRtt(_runner.LocalPlayer) * 1000d);
        }

        public static GameObject Spawn(GameObject _prefab, Vector3? _pos = null, Quaternion? _rot = null, PlayerRef? _ref = null, NetworkRunner.OnBeforeSpawned _onBeforeSpawned = null)
        {
            return Instance?.runner.Spawn(_prefab, _pos, _rot, _ref, _onBeforeSpawned)?.gameObject;
        }

        public static async Task LeaveServer()
        {
            // With no instance, the null-conditional yields a null task and awaiting it throws
            // NullReferenceException.
            await Instance?.fusionBootstrap.Shutdown();
        }

        public static async Task<bool> JoinLobby()
        {
            return await Instance?.fusionBootstrap.JoinLobby();
        }

        public static Task<bool> JoinMultiplayer(SessionInfo _sessionInfo)
        {
            // Make sure a loadout is picked and the selection is committed before joining.
            AccountManager.Instance?.EnsureLoadouts();
            // Loadouts are ensured and committed before the manager check, so they happen even
            // when the join is refused.
            AccountManager.Instance?.CommitSelectionInBackground();

            var _manager = Instance;
            if (_manager?.fusionBootstrap == null || _sessionInfo == null) {
                return Task.FromResult(false);
            }

            // A session without a ruleset is not joined
            MatchRulesetType? _ruleset = SessionFilter.RulesetOf(_sessionInfo.Properties);
            // Sessions lacking a readable ruleset are refused before any ticket is requested.
            if (_ruleset == null) {
                return Task.FromResult(false);
            }

            // Only this path passes an identity service, so only a browsed session join can use
            // the identity proof.
            return StartMultiplayerWithAuthority(_sessionInfo.Name, _ruleset.Value, new ApiMatchTicketService(), _token => _manager.fusionBootstrap.JoinServerByInfo(_sessionInfo, _token), new ApiIdentityTicketService());
        }

        /// <summary>
        /// Goes back into a session that sent us home after a refused attempt.
        /// </summary>
        public static Task<bool> RejoinMultiplayer(string _session, MatchRulesetType? _ruleset, System.Collections.Generic.Dictionary<string, SessionProperty> _properties, System.Action _failed)
        {
            var _manager = Instance;
            // _failed is invoked on every early refusal here so the caller can react.
            if (_manager?.fusionBootstrap == null || _properties == null) {
                _failed?.Invoke();
                return Task.FromResult(false);
            }

            return SessionRejoin.Run(_session, _ruleset, new ApiMatchTicketService(), _token => _manager.fusionBootstrap.JoinServer(_session, _properties, _token), _failed, new ApiIdentityTicketService());
        }

        public static Task<bool> JoinDedicated(string _sessionName, string _region, MatchRulesetType _ruleset)
        {
            // Make sure a loadout is picked and the selection is committed before joining.
            AccountManager.Instance?.EnsureLoadouts();
            AccountManager.Instance?.CommitSelectionInBackground();

            var _manager = Instance;
            if (_manager?.fusionBootstrap == null || string.IsNullOrEmpty(_sessionName)) {
                return Task.FromResult(false);
            }

            return StartMultiplayerWithAuthority(_sessionName, _ruleset, new ApiMatchTicketService(), _token => _manager.fusionBootstrap.JoinDedicated(_sessionName, _region, _token));
        }

        /// <summary>
        /// Joins the match the matchmaking API assigned, proving the join with the assignment's ticket.
        /// </summary>
        public static Task<bool> JoinAssigned(Assigned _assigned, MatchRulesetType _ruleset)
        {
            // Make sure a loadout is picked and the selection is committed before joining.
            AccountManager.Instance?.EnsureLoadouts();
            AccountManager.Instance?.CommitSelectionInBackground();

            var _manager = Instance;
            if (_manager?.fusionBootstrap == null || _assigned == null) {
                return Task.FromResult(false);
            }

            // User id may be null when no account is loaded; it is passed on unchanged.
            return JoinAssignedWith(_assigned, _ruleset, AccountManager.Instance?.User?.id, _token => _manager.fusionBootstrap.JoinDedicated(_assigned.sessionName, _assigned.region, _token));
        }

        /// <summary>JoinAssigned with the user and the join supplied.</summary>
        public static Task<bool> JoinAssignedWith(Assigned _assigned, MatchRulesetType _ruleset, string _userId, System.Func<byte[], Task<bool>> _start)
        {
            if (_assigned == null || string.IsNullOrEmpty(_assigned.sessionName)) {
                return Task.FromResult(false);
            }

            // The assignment already carries its ticket, so no API issue call is made.
            return StartMultiplayerWithAuthority(_assigned.sessionName, _ruleset, new PresetTicketService(_userId, _assigned), _start);
        }

        public static Task<bool> HostMultiplayer(string _sessionName, string _scene, GameModeType _mode, MatchRulesetType _ruleset, System.Collections.Generic.IReadOnlyDictionary<string, int> _settings = null)
        {
            // Hosting a ruleset the API's switch does not allow is refused.
            if (!RankedHostPolicy.Current.CanHost(_ruleset)) {
                // The policy check runs before loadouts are committed, so a refused host changes
                // nothing.
                return RefuseRankedHost(_ruleset);
            }

            // Make sure a loadout is picked and the selection is committed before hosting.
            AccountManager.Instance?.EnsureLoadouts();
            AccountManager.Instance?.CommitSelectionInBackground();

            var _manager = Instance;
            if (_manager?.fusionBootstrap == null) {
                return Task.FromResult(false);
            }

            return StartMultiplayerWithAuthority(_sessionName, _ruleset, new ApiMatchTicketService(), _token => _manager.fusionBootstrap.HostServer(_sessionName, _scene, _mode, _ruleset, _settings, _token));
        }

        private static Task<bool> RefuseRankedHost(MatchRulesetType _ruleset)
        {
            Debug.LogWarning($"NetworkManager: hosting {_ruleset} refused - the API's switch reads {RankedHostPolicy.Current.Switch}");
            return Task.FromResult(false);
        }

        /// <summary>Starts the join with the proof the joiner needs: the look, a signed identity ticket, or a signed match ticket for this ruleset.</summary>
        public static async Task<bool> StartMultiplayerWithAuthority(string _session, MatchRulesetType _ruleset, IMatchTicketService _tickets, System.Func<byte[], Task<bool>> _start, IIdentityTicketService _identities = null)
        {
            if (_start == null) {
                return false;
            }

            // The ruleset and login state choose the proof; Look and Identity never request a
            // match ticket.
            JoinProof _proof = JoinIdentity.ForJoiner(_ruleset, _identities?.LoggedIn ?? false);
            if (_proof == JoinProof.Look) {
                return await _start(HeroLooks.MultiplayerToken());
            }
            if (_proof == JoinProof.Identity) {
                return await _start(await IdentityJoin(_session, _identities));
            }

            if (_tickets == null) {
                return false;
            }

            ApiResult<MatchTicketData> _issued = await _tickets.Issue(_session, ApiRuleset.Of(_ruleset));
            // A failed or empty answer is treated as no ticket, and the join is not started.
            MatchTicketData _ticket = _issued?.Ok == true ? _issued.Data : null;
            if (_ticket == null) {
                // Without a signed ticket the join does not start
                return false;
            }

            bool _joined;
            try {
                // An ArgumentException from encoding, other than a bad XP token, ends the join as
                // false rather than throwing.
                _joined = await _start(EncodeJoin(_ticket.userId, _ticket.ticket, _ticket.xpToken));
            } catch (System.ArgumentException) {
                _joined = false;
            }

            return _joined;
        }

        /// <summary>
        /// The join body signed with the account's identity ticket, or the look alone when no usable ticket can be had.
        /// </summary>
        private static async Task<byte[]> IdentityJoin(string _session, IIdentityTicketService _identities)
        {
            IdentityTicketData _identity = null;
            try {
                // Any failure here falls back to the look-only body; the join still proceeds, with
                // a generic hero name.
                ApiResult<IdentityTicketData> _issued = await _identities.Issue(_session);
                _identity = _issued?.Ok == true ? _issued.Data : null;
                if (_identity == null) {
                    Debug.LogWarning($"{EvraRex.Debug.Api} No identity ticket ({_issued?.Code ?? "no answer"}): joining with the look only, the hero shows \"Player N\"");
                }
            } catch (System.Exception _exception) {
                Debug.LogWarning($"{EvraRex.Debug.Api} The identity ticket request threw: joining with the look only - {_exception.GetBaseException().Message}");
            }

            if (_identity != null) {
                try {
                    // Identity joins never carry an XP token.
                    return EncodeJoin(_identity.userId, _identity.ticket, null);
                } catch (System.ArgumentException) {
                    Debug.LogWarning($"{EvraRex.Debug.Api} The identity ticket is malformed: joining with the look only, the hero shows \"Player N\"");
                }
            }

            return HeroLooks.MultiplayerToken();
        }

        /// <summary>The proven join body, without an XP token when the one that came with the ticket cannot be carried.</summary>
        private static byte[] EncodeJoin(string _userId, string _ticket, string _xpToken)
        {
            try {
                // Only an XP token fault is retried, once, with a null token, so this recursion
                // cannot repeat; other ArgumentExceptions reach the caller.
                return ProgressionJoinWire.Encode(CustomizableCatalog.Default, _userId, _ticket, HeroLooks.ForMultiplayer(), _xpToken);
            } catch (System.ArgumentException _exception) when (_xpToken != null && _exception.ParamName == "_xpToken") {
                // A malformed XP token does not turn away the ticket: the join proceeds without it.
                Debug.LogWarning($"{EvraRex.Debug.Api} The match ticket's XP token is malformed: joining without it, this match's XP is not saved");
                return EncodeJoin(_userId, _ticket, null);
            }
        }

        /// <summary>Starts singleplayer.</summary>
        public static Task<bool> StartSingleplayer(string _map)
        {
            // A missing manager or bootstrap yields false instead of throwing.
            return Instance?.fusionBootstrap?.StartSingleplayer(_map) ?? Task.FromResult(false);
        }
    }
}
