using System;
using Fusion;

namespace chronicle
{
	/// <summary>
	/// A progression joiner the lobby refused leaves through the lobby's exit
	/// instead of the bare connection server's.
	/// </summary>
	public static class ProgressionRejection
	{
		public const string TITLE = "general.multiplayer.refused.title";
		public const string TEXT = "general.multiplayer.refused.text";
		public const string SEASON_TEXT = "general.multiplayer.refused.season";
		public const string NO_SEASON_TEXT = "general.multiplayer.refused.noSeason";

		/// <summary>The progression line, or the two season lines when the ruleset named says the refusal
		/// was this mode's and not the account's.</summary>
		public static string TextKeyFor( MatchRulesetType? _ruleset, string _code )
			=> _ruleset == MatchRulesetType.Season
				? ( _code == "SEASON_NOT_RUNNING" ? NO_SEASON_TEXT : SEASON_TEXT )
				: TEXT;

		/// <summary>Catalog reads fall back to the key itself, so _notify always
		/// gets human text. The local player is notified and sent to the lobby;
		/// any other player is disconnected.</summary>
		public static void Reject( PlayerRef _rejected, PlayerRef _local, Action< PlayerRef > _disconnect, Action _leaveToLobby, Action< string, string > _notify,
			MatchRulesetType? _ruleset = null, string _code = null )
		{
			// The refused local player sees the notice before being sent to the lobby; other
			// players are only disconnected.
			if ( _rejected == _local )
			{
				Notify( _notify, _ruleset, _code );
				_leaveToLobby?.Invoke( );
			}
			else
				_disconnect?.Invoke( _rejected );
		}

		/// <summary>
		/// The joiner's one route into its own rejection: a connection to a room
		/// that admits through the API, which never saw its hero and is not
		/// closing, was refused on join.
		/// </summary>
		public static bool WasRefusedOnJoin( MatchRulesetType? _ruleset, bool _heroSeen, bool _closing )
			=> MatchRulesetDescription.AdmitsThroughApi( _ruleset ) && !_heroSeen && !_closing;

		public static void Notify( Action< string, string > _notify, MatchRulesetType? _ruleset = null, string _code = null )
		{
			string text = TextKeyFor( _ruleset, _code );
			// Each key doubles as its own fallback text.
			_notify?.Invoke( LabelManager.Translate( TITLE, TITLE ), LabelManager.Translate( text, text ) );
		}
	}
}
