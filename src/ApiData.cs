/*
 * Declares the shapes that API calls parse game-service replies into, with camelCase field names
 * matching the request and reply keys. Collections and nested blocks start out empty rather than
 * null, so code reading a reply that omits them can iterate without null checks. Several reply
 * types share ProgressBlockData or SeasonData through inheritance. ApiRuleset turns the client
 * ruleset enum into the ruleset strings sent in match calls.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	public class PublicUser
	{
		public string id;
		public string name;
		public string email;
	}

	public class LoginData : PublicUser
	{
		public long createdAt;
		public long updatedAt;
		/// <summary>
		/// LoginData extends PublicUser, so one login reply carries the user fields plus the
		/// session token.
		/// </summary>
		public string sessionToken;
	}

	public class RaceLooksData
	{
		/// <summary>
		/// Nullable, so a race with no active slot is told apart from slot 0.
		/// </summary>
		public int? activeSlot;
		public JObject active;
		/// <summary>
		/// Starts as three null entries, not three empty looks.
		/// </summary>
		public JObject[] templates = new JObject[3];
	}

	public class UnlockedData
	{
		public List<string> races = new List<string>();
		public List<string> cosmetics = new List<string>();
	}

	public class ProgressData
	{
		public float xp;
		public int level;
	}

	public class ProgressBlockData
	{
		public Dictionary<string, ProgressData> perks = new Dictionary<string, ProgressData>();
		public Dictionary<string, ProgressData> races = new Dictionary<string, ProgressData>();
	}

	public class ProfileData
	{
		public string selectedRace;
		public UnlockedData unlocked = new UnlockedData();
		public Dictionary<string, RaceLooksData> looks = new Dictionary<string, RaceLooksData>();
		public ProgressBlockData progression = new ProgressBlockData();
		public Dictionary<string, double> counters = new Dictionary<string, double>();
	}

	public class SelectionData
	{
		public string selectedRace;
		/// <summary>
		/// The int? values let a race map to no active slot.
		/// </summary>
		public Dictionary<string, int?> activeSlots = new Dictionary<string, int?>();
	}

	public class LoadoutsData
	{
		public Dictionary<string, JObject> scopes = new Dictionary<string, JObject>();
	}

	public class LoadoutSavedData
	{
		public string scope;
		public long updatedAt;
	}

	public class MatchTicketData
	{
		public string userId;
		public string ticket;
		public long expiresAt;
		public string xpToken;
	}

	public static class ApiRuleset
	{
		public const string PROGRESSION = "progression";
		public const string SEASON = "season";

		/// <summary>
		/// Any value other than the two listed, including null, maps to null; passed on as a
		/// ruleset, that leaves the field out of the request body.
		/// </summary>
		public static string Of(MatchRulesetType? _ruleset)
		{
			switch (_ruleset)
			{
				case MatchRulesetType.Progression: return PROGRESSION;
				case MatchRulesetType.Season: return SEASON;
				default: return null;
			}
		}
	}

	public class MatchPlayerData
	{
		public string userId;
		public string name;
		public string seasonId;
		public string ruleset;
		public ProgressBlockData progression = new ProgressBlockData();
		public Dictionary<string, double> counters = new Dictionary<string, double>();
		public double xpFactor = 1.0;
	}

	public class IdentityTicketData
	{
		public string userId;
		public string ticket;
		public long expiresAt;
	}

	public class IdentityData
	{
		public string userId;
		public string name;
	}

	/// <summary>
	/// Adds counters to the perks and races maps inherited from ProgressBlockData.
	/// </summary>
	public class MatchProgressAppliedData : ProgressBlockData
	{
		public Dictionary<string, double> counters = new Dictionary<string, double>();
	}

	public class MatchProgressData
	{
		public string userId;
		public string session;
		public bool seasonDropped;
		public MatchProgressAppliedData applied = new MatchProgressAppliedData();
	}

	public class MatchRecordData
	{
		public string matchId;
		public int seq;
		public bool final;
		public bool applied;
	}

	public class SeasonData
	{
		public string seasonId;
		public string name;
		public long startsAt;
		public long endsAt;
	}

	public class SeasonListItemData : SeasonData
	{
		/// <summary>
		/// Set on the season the server flags as current in the /seasons list.
		/// </summary>
		public bool current;
	}

	public class SeasonProgressData : SeasonData
	{
		/// <summary>
		/// Holds perks and races directly rather than through a ProgressBlockData, unlike
		/// progression on the profile.
		/// </summary>
		public Dictionary<string, ProgressData> perks = new Dictionary<string, ProgressData>();
		public Dictionary<string, ProgressData> races = new Dictionary<string, ProgressData>();
	}

	public class PlayerProfileData
	{
		public string name;
		/// <summary>
		/// Unlike progression, season has no initial value and stays null when a reply omits it.
		/// </summary>
		public SeasonProgressData season;
		public ProgressBlockData progression = new ProgressBlockData();
	}
}
