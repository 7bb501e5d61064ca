using chronicle.UI;

namespace chronicle
{
    /// <summary>
    /// The account screen's failure wording. The codes are a contract
    /// (ApiErrorCodes) and every screen maps them through here so a code keeps
    /// one meaning however it is spent; the server's own string is shown only
    /// when no code maps to a message.
    /// </summary>
    public static class AccountErrors
    {
        /// <summary>No usable answer came back - offline, DNS, timeout, or a
        /// server error without a code. Tells those apart from a clean server
        /// answer.</summary>
        public static bool IsUnreachable<T>(ApiResult<T> _result)
            => _result.Ok is false
               && (_result.Status == 0 || (_result.Code is null && _result.Status >= 500));

        /// <summary>The message to show for this failure. An offline answer
        /// and a real server answer point at opposite things - retry versus
        /// rethink - so the two are always different sentences.</summary>
        public static UiText ProblemFor<T>(ApiResult<T> _result, AccountAction _action)
        {
            // Checked first, so a timeout is never shown as a wrong-input message even when other
            // fields are set.
            if (IsUnreachable(_result))
                return UiText.ForKey("menu.multiplayer.account.problem.unreachable");

            // A 4xx without a code reaches here; it gets the generic message rather than raw
            // server text.
            if (_result.Code is null)
                return UiText.ForKey("menu.multiplayer.account.problem.failed");

            // Field matters only for a VALIDATION_FAILED answer to account creation.
            string key = KeyFor(_result.Code, _result.Field, _action);
            if (key is not null)
                return UiText.ForKey(key);

            // The server's string is the last resort, used only for a code with no mapping.
            return string.IsNullOrEmpty(_result.Error)
                ? UiText.ForKey("menu.multiplayer.account.problem.failed")
                : UiText.FromServer(_result.Error);
        }

        /// <summary>
        /// A login maps <c>VALIDATION_FAILED</c> to the same message as
        /// <c>INVALID_CREDENTIALS</c>, so the login form does not tell the two
        /// apart.
        /// </summary>
        private static string KeyFor(string _code, string _field, AccountAction _action)
        {
            // These codes mean the same thing for every action, so they are checked before the
            // per-action switch.
            switch (_code)
            {
                case ApiErrorCodes.RATE_LIMITED:           return "menu.multiplayer.account.problem.rateLimited";
                case ApiErrorCodes.INTERNAL:               return "menu.multiplayer.account.problem.failed";
            }

            switch (_action)
            {
                case AccountAction.Login:
                    // Mapping validation errors to the invalid-login message means a malformed
                    // entry and a wrong password read alike.
                    if (_code is ApiErrorCodes.INVALID_CREDENTIALS or ApiErrorCodes.VALIDATION_FAILED)
                        return "menu.multiplayer.account.problem.invalidLogin";
                    break;

                case AccountAction.Create:
                    switch (_code)
                    {
                        case ApiErrorCodes.NAME_TAKEN: return "menu.multiplayer.account.problem.nameTaken";
                        case ApiErrorCodes.EMAIL_TAKEN: return "menu.multiplayer.account.problem.emailTaken";
                        case ApiErrorCodes.ACCOUNT_CREATION_DISABLED:
                        case ApiErrorCodes.CLIENT_KEY_INVALID:
                            return "menu.multiplayer.account.problem.creationDisabled";
                        case ApiErrorCodes.VALIDATION_FAILED:
                        {
                            switch (_field)
                            {
                                case "name":     return "menu.multiplayer.account.problem.name";
                                case "email":    return "menu.multiplayer.account.problem.email";
                                case "password": return "menu.multiplayer.account.problem.password";
                                // An unknown field returns null so the server's own message is
                                // shown instead.
                                default:         return null;
                            }
                        }
                    }
                    break;

                case AccountAction.Forgot:
                    if (_code == ApiErrorCodes.VALIDATION_FAILED)
                        return "menu.multiplayer.account.problem.email";
                    break;

                case AccountAction.ChangePassword:
                    if (_code == ApiErrorCodes.INVALID_OLD_PASSWORD)
                        return "menu.multiplayer.account.problem.wrongOld";
                    if (_code == ApiErrorCodes.VALIDATION_FAILED)
                        return "menu.multiplayer.account.problem.password";
                    break;
            }

            return null;
        }
    }
}
