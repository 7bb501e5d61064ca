/*
 * Builds each account-screen locale key as a compile-time constant by appending a section and item
 * name to one shared prefix. The sections cover the login, create, forgot, busy, unreachable,
 * logged-out and password-changed screens plus a common problem section.
 */
namespace chronicle
{
    /// <summary>
    /// Locale keys for the account forms and for the problem each request can hit. Kept here so the
    /// row labels, the retry buttons and the step a problem leads to all name their text once.
    /// </summary>
    public static class AccountLabels
    {
        /// <summary>
        /// ROOT has no access modifier, so it is private and callers see only the finished keys.
        /// Each key is a plain concatenation with no separator added, so the trailing dot in ROOT
        /// is what splits the prefix from the section: LOGIN_TITLE becomes
        /// menu.multiplayer.account.login.title.
        /// </summary>
        const string ROOT = "menu.multiplayer.account.";

        /// <summary>
        /// Because these are const, the joining happens at compile time and every assembly that
        /// uses a key embeds the resulting string, so a change to ROOT or a suffix reaches such an
        /// assembly only when it is rebuilt.
        /// </summary>
        public const string LOGIN_TITLE = ROOT + "login.title";
        public const string LOGIN_IDENTIFIER = ROOT + "login.identifier";
        public const string LOGIN_EMAIL = ROOT + "login.email";
        public const string LOGIN_PASSWORD = ROOT + "login.password";
        public const string LOGIN_REMEMBER = ROOT + "login.remember";
        public const string LOGIN_SUBMIT = ROOT + "login.submit";
        public const string LOGIN_BACK = ROOT + "login.back";
        public const string LOGIN_FORGOT = ROOT + "login.forgot";
        public const string LOGIN_CREATE = ROOT + "login.create";

        public const string CREATE_TITLE = ROOT + "create.title";
        public const string CREATE_NAME = ROOT + "create.name";
        public const string CREATE_REPEAT = ROOT + "create.repeat";
        public const string CREATE_SUBMIT = ROOT + "create.submit";
        public const string CREATE_BACK = ROOT + "create.back";
        public const string CREATE_PRIVACY = ROOT + "create.privacy";
        public const string CREATE_PRIVACY_LINK = ROOT + "create.privacyLink";

        public const string FORGOT_TITLE = ROOT + "forgot.title";
        public const string FORGOT_SUBMIT = ROOT + "forgot.submit";
        public const string FORGOT_SENT = ROOT + "forgot.sent";
        public const string FORGOT_BACK = ROOT + "forgot.back";

        public const string BUSY_LOGGING_IN = ROOT + "busy.loggingIn";

        public const string UNREACHABLE_TITLE = ROOT + "unreachable.title";
        public const string UNREACHABLE_TEXT = ROOT + "unreachable.text";
        public const string UNREACHABLE_RETRY = ROOT + "unreachable.retry";
        public const string UNREACHABLE_BACK = ROOT + "unreachable.back";

        public const string LOGGED_OUT_TITLE = ROOT + "loggedOut.title";
        public const string LOGGED_OUT_TEXT = ROOT + "loggedOut.text";
        public const string PASSWORD_CHANGED_TITLE = ROOT + "passwordChanged.title";
        public const string PASSWORD_CHANGED_TEXT = ROOT + "passwordChanged.text";

        /// <summary>
        /// The problem keys sit under their own problem section rather than under the form that
        /// shows them. For example, PROBLEM_NAME_TAKEN is
        /// menu.multiplayer.account.problem.nameTaken.
        /// </summary>
        public const string PROBLEM_REQUIRED = ROOT + "problem.required";
        public const string PROBLEM_NAME = ROOT + "problem.name";
        public const string PROBLEM_EMAIL = ROOT + "problem.email";
        public const string PROBLEM_PASSWORD = ROOT + "problem.password";
        public const string PROBLEM_MISMATCH = ROOT + "problem.mismatch";
        public const string PROBLEM_INVALID_LOGIN = ROOT + "problem.invalidLogin";
        public const string PROBLEM_NAME_TAKEN = ROOT + "problem.nameTaken";
        public const string PROBLEM_EMAIL_TAKEN = ROOT + "problem.emailTaken";
        public const string PROBLEM_WRONG_OLD = ROOT + "problem.wrongOld";
        public const string PROBLEM_RATE_LIMITED = ROOT + "problem.rateLimited";
        public const string PROBLEM_CREATION_DISABLED = ROOT + "problem.creationDisabled";
        public const string PROBLEM_UNREACHABLE = ROOT + "problem.unreachable";
        public const string PROBLEM_FAILED = ROOT + "problem.failed";
    }
}
