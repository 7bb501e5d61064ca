/*
 * Names the error code strings that the API's failure envelope carries in its code field; each
 * value is spelled exactly as its name. ApiEnvelope.Parse copies that string into ApiResult.Code,
 * and AccountErrors and ApiEnvelope.EndsSession compare it against these constants with ordinary
 * string equality, so a value must match the server's text exactly, case included. Within the
 * account screen only a handful of codes get their own wording, and the action being performed
 * decides which one.
 */
namespace chronicle
{
    /// <summary>
    /// Stable, machine-readable error codes returned by the API contract.
    /// UI copy is keyed off these codes - never localize server strings.
    /// </summary>
    public static class ApiErrorCodes
    {
        /// <summary>
        /// The account wording reads this together with the action. On login it shares the
        /// invalid-login message, and on create it picks a message from ApiResult.Field: name,
        /// email or password, while any other field yields no key. On forgot it means the email,
        /// and on a password change it means the new password.
        /// </summary>
        public const string VALIDATION_FAILED      = "VALIDATION_FAILED";
        public const string INVALID_JSON           = "INVALID_JSON";
        public const string INVALID_BODY           = "INVALID_BODY";
        public const string BODY_TOO_LARGE         = "BODY_TOO_LARGE";
        /// <summary>
        /// Codes with no entry in AccountErrors.KeyFor, such as this one, make ProblemFor show the
        /// server's own error text, or the generic failure message when that text is empty.
        /// </summary>
        public const string AUTH_MISSING           = "AUTH_MISSING";
        public const string AUTH_INVALID           = "AUTH_INVALID";
        /// <summary>
        /// ApiEnvelope.EndsSession keys on the 401 status, not on this code, when deciding whether
        /// the saved session is dropped.
        /// </summary>
        public const string SESSION_EXPIRED        = "SESSION_EXPIRED";
        /// <summary>
        /// On login it shares one message with VALIDATION_FAILED, so the form never says which of
        /// the two happened.
        /// </summary>
        public const string INVALID_CREDENTIALS    = "INVALID_CREDENTIALS";
        /// <summary>
        /// Arrives with a 401, but it is the only code that EndsSession lets keep the session; a
        /// password change turns it into the wrong-old-password message.
        /// </summary>
        public const string INVALID_OLD_PASSWORD   = "INVALID_OLD_PASSWORD";
        public const string RESET_TOKEN_INVALID    = "RESET_TOKEN_INVALID";
        /// <summary>
        /// During account creation it shows the same creation-disabled message as
        /// ACCOUNT_CREATION_DISABLED.
        /// </summary>
        public const string CLIENT_KEY_INVALID     = "CLIENT_KEY_INVALID";
        public const string ACCOUNT_CREATION_DISABLED = "ACCOUNT_CREATION_DISABLED";
        public const string SERVER_KEY_INVALID     = "SERVER_KEY_INVALID";
        public const string SERVER_KEY_MISSING     = "SERVER_KEY_MISSING";
        /// <summary>
        /// Checked before the action is looked at, so every account action shows the rate-limited
        /// message for it.
        /// </summary>
        public const string RATE_LIMITED           = "RATE_LIMITED";
        /// <summary>
        /// Mapped only for account creation; on any other action it falls through to the server's
        /// text, as EMAIL_TAKEN does.
        /// </summary>
        public const string NAME_TAKEN             = "NAME_TAKEN";
        public const string EMAIL_TAKEN            = "EMAIL_TAKEN";
        public const string USER_NOT_FOUND         = "USER_NOT_FOUND";
        public const string SESSION_NOT_FOUND      = "SESSION_NOT_FOUND";
        public const string MATCH_TICKET_INVALID   = "MATCH_TICKET_INVALID";
        public const string PROFILE_NOT_FOUND      = "PROFILE_NOT_FOUND";
        public const string RACE_LOCKED            = "RACE_LOCKED";
        public const string TEMPLATE_EMPTY         = "TEMPLATE_EMPTY";
        public const string PLAYER_NOT_FOUND       = "PLAYER_NOT_FOUND";
        public const string MATCH_NOT_FOUND        = "MATCH_NOT_FOUND";
        public const string MATCH_CONFLICT         = "MATCH_CONFLICT";
        public const string UNKNOWN_USERS          = "UNKNOWN_USERS";
        public const string SEASON_NOT_FOUND       = "SEASON_NOT_FOUND";
        public const string SEASON_EXISTS          = "SEASON_EXISTS";
        public const string SEASON_OVERLAP         = "SEASON_OVERLAP";
        public const string SEASON_NOT_RUNNING     = "SEASON_NOT_RUNNING";
        public const string MATCH_XP_TOKEN_INVALID = "MATCH_XP_TOKEN_INVALID";
        public const string MATCH_XP_TOKEN_USED    = "MATCH_XP_TOKEN_USED";
        public const string MATCH_PROGRESS_REJECTED = "MATCH_PROGRESS_REJECTED";
        public const string IDENTITY_TICKET_INVALID = "IDENTITY_TICKET_INVALID";
        public const string MATCH_RECORD_KEY_INVALID  = "MATCH_RECORD_KEY_INVALID";
        public const string MATCH_RECORD_KEY_MISSING  = "MATCH_RECORD_KEY_MISSING";
        public const string MATCH_RECORD_CONFLICT     = "MATCH_RECORD_CONFLICT";
        public const string MATCH_RECORD_CLOSED       = "MATCH_RECORD_CLOSED";
        public const string DISCORD_UNAVAILABLE       = "DISCORD_UNAVAILABLE";
        public const string DISCORD_LINK_INVALID      = "DISCORD_LINK_INVALID";
        public const string DISCORD_ALREADY_LINKED    = "DISCORD_ALREADY_LINKED";
        public const string DISCORD_LINK_CONFLICT     = "DISCORD_LINK_CONFLICT";
        public const string GAME_SERVER_KEY_MISSING   = "GAME_SERVER_KEY_MISSING";
        public const string GAME_SERVER_KEY_INVALID   = "GAME_SERVER_KEY_INVALID";
        public const string GAME_SERVER_DISABLED      = "GAME_SERVER_DISABLED";
        public const string GAME_SERVER_NOT_OWNER     = "GAME_SERVER_NOT_OWNER";
        public const string GAME_SERVER_STATE         = "GAME_SERVER_STATE";
        public const string GAME_SERVER_REQUIRED      = "GAME_SERVER_REQUIRED";
        public const string MATCH_TICKET_MATCHMAKING_ONLY = "MATCH_TICKET_MATCHMAKING_ONLY";
        public const string MATCHMAKING_OFF              = "MATCHMAKING_OFF";
        public const string MATCHMAKING_NO_SEASON        = "MATCHMAKING_NO_SEASON";
        public const string MATCHMAKING_NOT_IN_PLAYLIST  = "MATCHMAKING_NOT_IN_PLAYLIST";
        public const string MATCHMAKING_REQUEST_OPEN     = "MATCHMAKING_REQUEST_OPEN";
        public const string MATCHMAKING_SEAT_HELD        = "MATCHMAKING_SEAT_HELD";
        public const string MATCHMAKING_NOT_FOUND        = "MATCHMAKING_NOT_FOUND";
        public const string MATCHMAKING_NOT_CANCELLABLE  = "MATCHMAKING_NOT_CANCELLABLE";
        public const string MATCHMAKING_NO_SEAT          = "MATCHMAKING_NO_SEAT";
        public const string PLAYLIST_INVALID             = "PLAYLIST_INVALID";
        public const string PLAYLIST_LOCKED              = "PLAYLIST_LOCKED";
        public const string MATCHMAKING_BUILD_UNSERVED   = "MATCHMAKING_BUILD_UNSERVED";
        /// <summary>
        /// A code is only read when the body's code is a JSON string. A non-object body, such as a
        /// proxy page, yields a failure with no code, which ProblemFor shows as unreachable at
        /// status 500 and above and as the generic failure below it.
        /// </summary>
        public const string NOT_FOUND              = "NOT_FOUND";
        /// <summary>
        /// Checked before the action, like RATE_LIMITED, and mapped to the generic failure message,
        /// so the server's text for it never reaches the account screen.
        /// </summary>
        public const string INTERNAL               = "INTERNAL";

        /// <summary>All codes, for tests / diagnostics.</summary>
        public static readonly string[] All = new[]
        {
            VALIDATION_FAILED, INVALID_JSON, INVALID_BODY, BODY_TOO_LARGE,
            AUTH_MISSING, AUTH_INVALID, SESSION_EXPIRED,
            INVALID_CREDENTIALS, INVALID_OLD_PASSWORD, RESET_TOKEN_INVALID,
            CLIENT_KEY_INVALID, ACCOUNT_CREATION_DISABLED, SERVER_KEY_INVALID, SERVER_KEY_MISSING,
            RATE_LIMITED, NAME_TAKEN, EMAIL_TAKEN,
            USER_NOT_FOUND, SESSION_NOT_FOUND, MATCH_TICKET_INVALID, PROFILE_NOT_FOUND,
            RACE_LOCKED, TEMPLATE_EMPTY, PLAYER_NOT_FOUND, MATCH_NOT_FOUND, MATCH_CONFLICT,
            UNKNOWN_USERS,
            SEASON_NOT_FOUND, SEASON_EXISTS, SEASON_OVERLAP, SEASON_NOT_RUNNING,
            MATCH_XP_TOKEN_INVALID, MATCH_XP_TOKEN_USED, MATCH_PROGRESS_REJECTED,
            IDENTITY_TICKET_INVALID,
            MATCH_RECORD_KEY_INVALID, MATCH_RECORD_KEY_MISSING,
            MATCH_RECORD_CONFLICT, MATCH_RECORD_CLOSED,
            DISCORD_UNAVAILABLE, DISCORD_LINK_INVALID, DISCORD_ALREADY_LINKED, DISCORD_LINK_CONFLICT,
            GAME_SERVER_KEY_MISSING, GAME_SERVER_KEY_INVALID, GAME_SERVER_DISABLED,
            GAME_SERVER_NOT_OWNER, GAME_SERVER_STATE, GAME_SERVER_REQUIRED,
            MATCH_TICKET_MATCHMAKING_ONLY,
            MATCHMAKING_OFF, MATCHMAKING_NO_SEASON, MATCHMAKING_NOT_IN_PLAYLIST,
            MATCHMAKING_REQUEST_OPEN, MATCHMAKING_SEAT_HELD, MATCHMAKING_NOT_FOUND,
            MATCHMAKING_NOT_CANCELLABLE, MATCHMAKING_NO_SEAT,
            PLAYLIST_INVALID, PLAYLIST_LOCKED, MATCHMAKING_BUILD_UNSERVED,
            NOT_FOUND, INTERNAL,
        };
    }
}
