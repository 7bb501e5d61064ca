namespace chronicle
{
    /// <summary>
    /// Where the account screen goes at startup and after a saved session
    /// has been checked.
    /// </summary>
    public enum AccountStep
    {
        /// <summary>Already signed in this session.</summary>
        Lobby,
        /// <summary>Nothing saved - straight to the two choices.</summary>
        Login,
        /// <summary>A session is saved and must be proven before the lobby.</summary>
        ResumeStored,
        /// <summary>A saved session could not be checked because the server
        /// did not answer - NOT a failed check, so nothing was let go.</summary>
        Unreachable,
    }

    /// <summary>
    /// The startup decision, pure so a test can run it without a scene.
    /// </summary>
    public static class AccountFlow
    {
        /// <summary>
        /// A live sign-in wins over a saved token, so the saved token is not checked again this
        /// session.
        /// </summary>
        public static AccountStep Entry(bool _loggedIn, bool _hasStoredToken)
        {
            if (_loggedIn)
                return AccountStep.Lobby;

            return _hasStoredToken ? AccountStep.ResumeStored : AccountStep.Login;
        }

        /// <summary>
        /// What the check of a saved session decided. Only an unreachable
        /// server keeps the remembered session - every other failure is a real
        /// answer, and keeping a session the server refused would just fail
        /// again on every later request.
        /// </summary>
        public static AccountStep AfterResume<T>(ApiResult<T> _me)
        {
            // Any successful check goes to the lobby, whatever the data holds.
            if (_me.Ok)
                return AccountStep.Lobby;

            // A 4xx, or a 5xx that carries a code, counts as a real refusal and drops back to
            // login.
            return AccountErrors.IsUnreachable(_me) ? AccountStep.Unreachable : AccountStep.Login;
        }
    }
}
