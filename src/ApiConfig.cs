/*
 * Holds the game-service base URLs and the build-shipped keys in a ScriptableObject, loaded from
 * Resources on first access and cached in a static. ApiUrl and WebsiteUrl use the editor values in
 * the editor and in development builds, and the release values otherwise. Both are trimmed of
 * whitespace and trailing slashes, so callers can append paths that start with '/'. The cache is
 * cleared at subsystem registration so each play session loads the asset again.
 */
using System;
using UnityEngine;

namespace chronicle
{
	[CreateAssetMenu(fileName = "ApiConfig", menuName = "EvraRex/ApiConfig")]
	public class ApiConfig : ScriptableObject
	{
		public const string RESOURCE_PATH = "Config/ApiConfig";

		private static ApiConfig current;
		public static ApiConfig Current
		{
			get
			{
				// A failed load leaves current null, so every later access tries Resources again
				// before throwing.
				if (current == null) current = Resources.Load<ApiConfig>(RESOURCE_PATH);
				if (current == null) throw new InvalidOperationException("ApiConfig: no asset at Resources/" + RESOURCE_PATH);
				return current;
			}
		}

		[Header("Editor and development builds")]
		[SerializeField] private string editorApiUrl = "http://localhost:3001";
		[SerializeField] private string editorWebsiteUrl = "http://localhost:3000";
		[Header("Release builds")]
		[SerializeField] private string releaseApiUrl = "https://api.game-service.example";
		[SerializeField] private string releaseWebsiteUrl = "https://game-service.example";
		[Header("Account creation")]
		[Tooltip("The same value as CLIENT_KEY in the API's env. Ships in the build: a speed bump, not a secret.")]
		[SerializeField] private string clientKey = "";
		[Header("Match records")]
		[Tooltip("MATCH_RECORD_KEY from the API's env. Ships in the build and unlocks only the match record route; never SERVER_KEY (D-chronicle-146).")]
		[SerializeField] private string matchRecordKey = "";

		/// <summary>
		/// The editor URLs are read in the editor and in development builds, the release URLs
		/// otherwise.
		/// </summary>
		public string ApiUrl => Trim(Application.isEditor || Debug.isDebugBuild ? editorApiUrl : releaseApiUrl);
		public string WebsiteUrl => Trim(Application.isEditor || Debug.isDebugBuild ? editorWebsiteUrl : releaseWebsiteUrl);
		/// <summary>
		/// Null-coalesced so API.Send can test or send the key without null checks; an empty string
		/// means no key is configured.
		/// </summary>
		public string ClientKey => clientKey ?? "";
		public string MatchRecordKey => matchRecordKey ?? "";

		public string PrivacyUrl => WebsiteUrl + "/privacy";
		/// <summary>
		/// The name is escaped, and a null name gives an empty final segment.
		/// </summary>
		public string PlayerUrl(string _name) => WebsiteUrl + "/players/" + Uri.EscapeDataString(_name ?? "");

		/// <summary>
		/// Example: " base// " becomes "base", since TrimEnd removes every trailing slash; null
		/// becomes "".
		/// </summary>
		private static string Trim(string _url) => (_url ?? "").Trim().TrimEnd('/');

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics() => current = null;
	}
}
