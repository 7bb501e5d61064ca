/*
 * Maps matchmaking failure codes to localization keys. The codes are the client's own ones, which
 * MatchmakingClient sets as FailureCode, and codes the API returns. KeyFor returns null for any
 * code it does not map, so callers must choose their own fallback text.
 */
namespace chronicle
{
    /// <summary>
    /// The shared language for matchmaking player text. This maps the API's error codes to Localization
    /// keys, so every caller explains the same refusal the same way.
    /// </summary>
    public static class MatchmakingLabels
    {
        /// <summary>
        /// Prefix that every key constant below begins with.
        /// </summary>
        public const string ROOT = "general.matchmaking.";
        /// <summary>
        /// This is a text key, not the client's code of the same name. KeyFor returns it for both
        /// MatchmakingClient.TICKET_LOST and MatchmakingClient.JOIN_FAILED, so a lost ticket and a
        /// failed join read the same to the player.
        /// </summary>
        public const string JOIN_FAILED = "general.matchmaking.joinFailed";
        public const string ERROR_OFF = "general.matchmaking.error.off";
        public const string ERROR_NO_SEASON = "general.matchmaking.error.noSeason";
        public const string ERROR_NOT_IN_PLAYLIST = "general.matchmaking.error.notInPlaylist";
        /// <summary>
        /// The client only fails with this code when it cannot adopt the open request. That happens
        /// when the Active lookup yields no id and its failure is not transient.
        /// </summary>
        public const string ERROR_REQUEST_OPEN = "general.matchmaking.error.requestOpen";
        public const string ERROR_SEAT_HELD = "general.matchmaking.error.seatHeld";
        public const string ERROR_NOT_FOUND = "general.matchmaking.error.notFound";
        public const string ERROR_NOT_CANCELLABLE = "general.matchmaking.error.notCancellable";
        public const string ERROR_NO_SEAT = "general.matchmaking.error.noSeat";
        public const string ERROR_PLAYLIST_INVALID = "general.matchmaking.error.playlistInvalid";
        public const string ERROR_PLAYLIST_LOCKED = "general.matchmaking.error.playlistLocked";
        /// <summary>
        /// Returned for the client's EXPIRED code, which it sets when a poll reports "expired".
        /// </summary>
        public const string ERROR_EXPIRED = "general.matchmaking.error.expired";
        /// <summary>
        /// Also covers the client's FAILED fallback, used when a refusal carries no code of its
        /// own.
        /// </summary>
        public const string ERROR_FAILED = "general.matchmaking.error.failed";
        public const string ERROR_BUILD_UNSERVED = "general.matchmaking.error.buildUnserved";
        public const string ERROR_GAME_SERVER_REQUIRED = "general.matchmaking.error.gameServerRequired";
        public const string ERROR_MATCHMAKING_ONLY = "general.matchmaking.error.matchmakingOnly";

        /// <summary>
        /// The player-readable text key for an API error <paramref name="_code"/>, or null when the code is
        /// unfamiliar and the caller must fall back.
        /// </summary>
        public static string KeyFor(string _code) => _code switch
        {
            MatchmakingClient.TICKET_LOST
                 or MatchmakingClient.JOIN_FAILED => JOIN_FAILED,
            MatchmakingClient.EXPIRED => ERROR_EXPIRED,
            MatchmakingClient.FAILED => ERROR_FAILED,
            "MATCHMAKING_OFF" => ERROR_OFF,
            "MATCHMAKING_NO_SEASON" => ERROR_NO_SEASON,
            "MATCHMAKING_NOT_IN_PLAYLIST" => ERROR_NOT_IN_PLAYLIST,
            "MATCHMAKING_REQUEST_OPEN" => ERROR_REQUEST_OPEN,
            "MATCHMAKING_SEAT_HELD" => ERROR_SEAT_HELD,
            "MATCHMAKING_NOT_FOUND" => ERROR_NOT_FOUND,
            "MATCHMAKING_NOT_CANCELLABLE" => ERROR_NOT_CANCELLABLE,
            "MATCHMAKING_NO_SEAT" => ERROR_NO_SEAT,
            "PLAYLIST_INVALID" => ERROR_PLAYLIST_INVALID,
            "PLAYLIST_LOCKED" => ERROR_PLAYLIST_LOCKED,
            "MATCHMAKING_BUILD_UNSERVED" => ERROR_BUILD_UNSERVED,
            "GAME_SERVER_REQUIRED" => ERROR_GAME_SERVER_REQUIRED,
            "MATCH_TICKET_MATCHMAKING_ONLY" => ERROR_MATCHMAKING_ONLY,
            _ => null,
        };
    }
}
