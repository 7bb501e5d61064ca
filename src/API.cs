/*
 * Wraps each game-service HTTP call as a typed, awaitable result. Each public endpoint method
 * builds a path and, when needed, a JSON body, then calls Send. Send joins the path to the
 * configured base URL under /api/v1 and picks headers from its flags. It hands the request to the
 * swappable Transport and parses the reply through ApiEnvelope into an ApiResult. SessionToken is
 * shared static state read by every authenticated call; Login returns a token but does not store
 * it here, so the caller must assign SessionToken before those calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	public static class API
	{
		/// <summary>
		/// Handlers are dropped by ResetStatics, so they must be subscribed again after each domain
		/// reload.
		/// </summary>
		public static event Action onUnauthorized;

		public const int TIMEOUT_SECONDS = 10;

		/// <summary>
		/// Send falls back to UnityWebRequestTransport.Instance when this is null, so assigning
		/// null restores the default.
		/// </summary>
		public static IApiTransport Transport { get; set; } = UnityWebRequestTransport.Instance;

		public static string SessionToken { get; set; }

		/// <summary>
		/// Runs at subsystem registration so the statics start fresh even when editor domain reload
		/// is disabled; without it a token, handlers or a swapped transport from the previous play
		/// session would carry over.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			SessionToken = null;
			onUnauthorized = null;
			Transport = UnityWebRequestTransport.Instance;
		}

		// True when this build may record matches: it either ships the
		// match-record key or holds a server credential.
		public static bool CanRecordMatches
		{
			get { return CanRecordMatchesWith(ApiConfig.Current.MatchRecordKey, HasServerCredential); }
		}

		/// <summary>
		/// Example: ("", true) gives true, (null, false) gives false, and any non-empty key gives
		/// true whatever the credential flag.
		/// </summary>
		public static bool CanRecordMatchesWith(string _matchRecordKey, bool _serverCredential)
		{
			return !string.IsNullOrEmpty(_matchRecordKey) || _serverCredential;
		}

		/// <summary>
		/// Returns false as shown, so CanRecordMatches turns on the match-record key alone.
		/// </summary>
		private static bool HasServerCredential
		{
			get { return false; }
		}

		// Whether a match of this ruleset gets recorded. Only a ranked ruleset
		// under the server switch, hosted off a server, goes unrecorded.
		public static bool RecordsRuleset(MatchRulesetType _ruleset, bool _onServer, RankedSwitch _switch)
		{
			// Example: a ranked ruleset hosted off a server with the Server switch gives false ||
			// false || false = false; hosting on a server or any other switch value makes it true.
			return _onServer || !RankedHostPolicy.IsRanked(_ruleset) || _switch != RankedSwitch.Server;
		}

		public static Awaitable<ApiResult<PublicUser>> CreateAccount(string _name, string _email, string _password)
		{
			// Sends the client key and no session token, since the account does not exist yet.
			return Send<PublicUser>("POST", "/user/create", new JObject { ["name"] = _name, ["email"] = _email, ["password"] = _password }, _clientKey: true, _auth: false);
		}

		public static Awaitable<ApiResult<LoginData>> Login(string _login, string _password, bool _remember)
		{
			// The device field is built from the OS-reported device name and the platform enum
			// name; the sessionToken in the returned LoginData is what callers put into
			// SessionToken.
			return Send<LoginData>("POST", "/user/login", new JObject { ["login"] = _login, ["password"] = _password, ["remember"] = _remember, ["device"] = ApiDevice.Build(SystemInfo.deviceName, Application.platform.ToString()) }, _clientKey: false, _auth: false);
		}

		public static Awaitable<ApiResult<JToken>> Logout()
		{
			// An empty object rather than null keeps a body on the POST, and with it the
			// Content-Type header that Send sets only when a body exists.
			return Send<JToken>("POST", "/user/logout", new JObject());
		}

		public static Awaitable<ApiResult<PublicUser>> Me()
		{
			return Send<PublicUser>("GET", "/user/me", null);
		}

		public static Awaitable<ApiResult<JToken>> ChangePassword(string _passwordOld, string _passwordNew)
		{
			return Send<JToken>("POST", "/user/change-password", new JObject { ["passwordOld"] = _passwordOld, ["passwordNew"] = _passwordNew });
		}

		public static Awaitable<ApiResult<JToken>> RequestPasswordReset(string _email)
		{
			return Send<JToken>("POST", "/user/password-reset/request", new JObject { ["email"] = _email }, _clientKey: false, _auth: false);
		}

		// --- Profile progression ------------------------------------------------

		public static Awaitable<ApiResult<ProfileData>> GetProfile()
		{
			return Send<ProfileData>("GET", "/me/profile", null);
		}

		public static Awaitable<ApiResult<RaceLooksData>> SaveSlot(CustomizableRace _race, int _slot, JObject _look)
		{
			// _race is written with its enum name and _slot as a plain number, e.g. slot 2 gives
			// /me/looks/<race>/slots/2; the slot is not range-checked here.
			return Send<RaceLooksData>("POST", $"/me/looks/{_race}/slots/{_slot}", new JObject { ["look"] = _look });
		}

		public static Awaitable<ApiResult<RaceLooksData>> DeleteSlot(CustomizableRace _race, int _slot)
		{
			// Deletion is a POST to a /delete subpath with an empty body, and the reply is parsed
			// as the race's RaceLooksData like SaveSlot.
			return Send<RaceLooksData>("POST", $"/me/looks/{_race}/slots/{_slot}/delete", new JObject());
		}

		public static Awaitable<ApiResult<SelectionData>> SaveSelection(JObject _body)
		{
			return Send<SelectionData>("POST", "/me/looks/selection", _body);
		}

		public static Awaitable<ApiResult<LoadoutsData>> GetLoadouts()
		{
			return Send<LoadoutsData>("GET", "/me/loadouts", null);
		}

		public static Awaitable<ApiResult<LoadoutSavedData>> SaveLoadout(string _scope, JObject _loadout)
		{
			return Send<LoadoutSavedData>("PUT", "/me/loadouts/" + _scope, _loadout);
		}

		public static Awaitable<ApiResult<MatchTicketData>> IssueMatchTicket(string _session, string _ruleset = null)
		{
			JObject _body = new JObject { ["session"] = _session };
			// A null ruleset leaves the key out of the body entirely; the same pattern holds in
			// ResolveMatchPlayer.
			if (_ruleset != null) _body["ruleset"] = _ruleset;
			return Send<MatchTicketData>("POST", "/me/match-ticket", _body);
		}

		public static Awaitable<ApiResult<MatchPlayerData>> ResolveMatchPlayer(string _userId, string _ticket, string _session, string _ruleset = null)
		{
			JObject _body = new JObject { ["userId"] = _userId, ["ticket"] = _ticket, ["session"] = _session };
			if (_ruleset != null) _body["ruleset"] = _ruleset;
			// Takes the userId and ticket that IssueMatchTicket returned for the same session, and
			// authenticates with the client key instead of a session token.
			return Send<MatchPlayerData>("POST", "/matches/player", _body, _clientKey: true, _auth: false);
		}

		public static Awaitable<ApiResult<IdentityTicketData>> IssueIdentityTicket(string _session)
		{
			return Send<IdentityTicketData>("POST", "/me/identity-ticket", new JObject { ["session"] = _session });
		}

		public static Awaitable<ApiResult<IdentityData>> ResolveIdentity(string _userId, string _ticket, string _session)
		{
			// Counterpart of IssueIdentityTicket: the ticket and session it was issued for are
			// sent back with the client key and no session token.
			return Send<IdentityData>("POST", "/matches/identity", new JObject { ["userId"] = _userId, ["ticket"] = _ticket, ["session"] = _session }, _clientKey: true, _auth: false);
		}

		public static Awaitable<ApiResult<MatchProgressData>> RedeemMatchProgress(string _xpToken, MatchProgressPayload _payload)
		{
			// The xp token travels as the X-Match-Xp-Token header rather than in the body; a null
			// payload sends an empty object.
			return Send<MatchProgressData>("POST", "/matches/progress", _payload?.ToJson() ?? new JObject(), _clientKey: true, _auth: false, _matchXpToken: _xpToken);
		}

		public static Awaitable<ApiResult<MatchRecordData>> RecordMatch(string _matchId, MatchRecordPayload _payload)
		{
			// The match-record key is asked for only when ServerMode is not active, and Send adds
			// it only if the configured key is non-empty; a null match id becomes an empty
			// segment, giving /matches//record.
			return Send<MatchRecordData>("PUT", "/matches/" + Uri.EscapeDataString(_matchId ?? string.Empty) + "/record", _payload?.ToJson() ?? new JObject(), _clientKey: false, _auth: false, _matchRecordKey: !ServerMode.IsActive);
		}

		// --- Player profiles ----------------------------------------------------

		public static Awaitable<ApiResult<PlayerProfileData>> GetPlayer(string _name)
		{
			// The name is escaped so spaces or slashes stay in one segment, e.g. "a b" becomes
			// /players/a%20b.
			return Send<PlayerProfileData>("GET", "/players/" + Uri.EscapeDataString(_name ?? string.Empty), null);
		}

		// --- Seasons (read-only) ------------------------------------------------

		public static Awaitable<ApiResult<List<SeasonListItemData>>> GetSeasons()
		{
			return Send<List<SeasonListItemData>>("GET", "/seasons", null, _clientKey: false, _auth: false);
		}

		// --- Builds & pools -----------------------------------------------------

		public static Awaitable<ApiResult<InfoData>> GetInfo()
		{
			return Send<InfoData>("GET", "/info", null, _clientKey: false, _auth: false);
		}

		// Without both build keys the plain playlist catalog is asked for.
		public static Awaitable<ApiResult<PlaylistsData>> GetPlaylists()
		{
			return Send<PlaylistsData>("GET", "/matchmaking/playlists", null, _clientKey: false, _auth: false);
		}

		public static Awaitable<ApiResult<PlaylistsData>> GetPlaylists(string _buildVersion, string _sceneHash)
		{
			// Either value null or empty falls back to the plain catalog, so a half-set pair never
			// reaches the query string.
			if (string.IsNullOrEmpty(_buildVersion) || string.IsNullOrEmpty(_sceneHash)) return GetPlaylists();
			// Both values are escaped, e.g. buildVersion "1 b" is sent as buildVersion=1%20b.
			string _query = "?buildVersion=" + Uri.EscapeDataString(_buildVersion) + "&sceneHash=" + Uri.EscapeDataString(_sceneHash);
			return Send<PlaylistsData>("GET", "/matchmaking/playlists" + _query, null, _clientKey: false, _auth: false);
		}

		public static Awaitable<ApiResult<PoolStatusData>> GetPoolStatus()
		{
			return Send<PoolStatusData>("GET", "/pool/status", null, _clientKey: false, _auth: false);
		}

		public static Awaitable<ApiResult<SeasonDetailData>> GetSeason(string _seasonId)
		{
			return Send<SeasonDetailData>("GET", "/seasons/" + Uri.EscapeDataString(_seasonId ?? string.Empty), null, _clientKey: false, _auth: false);
		}

		// --- Matchmaking --------------------------------------------------------

		public static Awaitable<ApiResult<MatchmakingCreatedData>> CreateMatchmaking(string _ruleset, string _mode, string _region, string _buildVersion, string _sceneHash, string _pool = null)
		{
			JObject _body = new JObject { ["ruleset"] = _ruleset, ["mode"] = _mode, ["buildVersion"] = _buildVersion, ["sceneHash"] = _sceneHash };
			// Region and pool are left out when null or empty, while the other four fields are
			// always written.
			if (!string.IsNullOrEmpty(_region)) _body["region"] = _region;
			if (!string.IsNullOrEmpty(_pool)) _body["pool"] = _pool;
			return Send<MatchmakingCreatedData>("POST", "/matchmaking", _body);
		}

		public static Awaitable<ApiResult<MatchmakingStatusData>> GetMatchmaking(string _requestId)
		{
			return Send<MatchmakingStatusData>("GET", "/matchmaking/" + Uri.EscapeDataString(_requestId ?? string.Empty), null);
		}

		public static Awaitable<ApiResult<JToken>> CancelMatchmaking(string _requestId)
		{
			// DELETE with no body, so no Content-Type header goes out.
			return Send<JToken>("DELETE", "/matchmaking/" + Uri.EscapeDataString(_requestId ?? string.Empty), null);
		}

		public static Awaitable<ApiResult<MatchmakingActiveData>> GetMatchmakingActive()
		{
			return Send<MatchmakingActiveData>("GET", "/matchmaking/active", null);
		}

		public static Awaitable<ApiResult<Assigned>> Rejoin(bool _accept)
		{
			return Send<Assigned>("POST", "/matchmaking/rejoin", new JObject { ["accept"] = _accept });
		}

		/// <summary>Shared request path. Account endpoints send the session token; account-creation sends the client key; the match-record route sends a match-record credential only.</summary>
		internal static async Awaitable<ApiResult<T>> Send<T>(string _method, string _path, JToken _body, bool _clientKey = false, bool _auth = true, string _matchXpToken = null, bool _matchRecordKey = false)
		{
			// ApiConfig.Current throws when the config asset is missing, so the call faults before
			// any request is built.
			ApiConfig _config = ApiConfig.Current;
			// The token is captured once so the unauthorized check below compares against the
			// token actually sent, even if SessionToken changes during the await.
			string _token = _auth ? SessionToken : null;

			// Example: path /user/me becomes ApiUrl + /api/v1/user/me; ApiUrl has no trailing
			// slash, so no double slash appears. A null body leaves Body null.
			ApiRequest _request = new ApiRequest { Method = _method, Url = _config.ApiUrl + "/api/v1" + _path, Body = _body?.ToString(Formatting.None) };
			if (_request.Body != null) _request.Headers["Content-Type"] = "application/json";
			_request.Headers["Accept"] = "application/json";
			// A null or empty token adds no Authorization header, so an authenticated call made
			// before login goes out without one.
			if (!string.IsNullOrEmpty(_token)) _request.Headers["Authorization"] = "Bearer " + _token;
			// ClientKey is never null from ApiConfig but may be empty, and an empty key is still
			// sent.
			if (_clientKey) _request.Headers["X-Client-Key"] = _config.ClientKey;
			if (_matchXpToken != null) _request.Headers["X-Match-Xp-Token"] = _matchXpToken;
			// Both the caller's flag and a non-empty configured key are needed for this header.
			if (_matchRecordKey && !string.IsNullOrEmpty(_config.MatchRecordKey)) _request.Headers["X-Match-Record-Key"] = _config.MatchRecordKey;

			ApiResponse _response = await (Transport ?? UnityWebRequestTransport.Instance).Send(_request);
			// Status, body and transport error are all handed to ApiEnvelope.Parse, which builds
			// the ApiResult for both success and failure.
			ApiResult<T> _result = ApiEnvelope.Parse<T>(_response.Status, _response.Body, _response.TransportError);

			// A dead token only means anything for the token that earned it:
			// ignore a 401 that arrives after the session was replaced or logged out.
			if (!string.IsNullOrEmpty(_token) && _token == SessionToken && ApiEnvelope.EndsSession<T>(_result)) onUnauthorized?.Invoke();
			return _result;
		}


	}
}
