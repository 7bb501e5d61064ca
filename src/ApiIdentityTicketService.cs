namespace chronicle
{
    using UnityEngine;

    /// <summary>The shipping ticket source: the remembered session, and the API answering.</summary>
    public sealed class ApiIdentityTicketService : IIdentityTicketService
    {
        /// <summary>
        /// Logged in means only that a session token is held locally; it is not checked with the
        /// API.
        /// </summary>
        public bool LoggedIn => !string.IsNullOrEmpty(API.SessionToken);

        public Awaitable<ApiResult<IdentityTicketData>> Issue(string _session) =>
            API.IssueIdentityTicket(_session);
    }
}
