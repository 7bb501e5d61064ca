/*
 * Forwards match ticket requests for a session and ruleset to the API.
 */
using UnityEngine;

namespace chronicle
{
    public sealed class ApiMatchTicketService : IMatchTicketService
    {
        public Awaitable<ApiResult<MatchTicketData>> Issue(string _session, string _ruleset) { return API.IssueMatchTicket(_session, _ruleset); }
    }
}
