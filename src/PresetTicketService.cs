/*
 * Answers ticket requests from a ticket already assigned for this session rather than asking a
 * service. Issue runs Answer synchronously and hands back an awaitable whose result is set before
 * it returns. Answer fails with status 0 when the user id, the assigned record or its ticket is
 * missing, or when the session or ruleset differs; otherwise it succeeds with status 200 and the
 * stored ticket, XP token and expiry.
 */
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Answers with the ticket already assigned for this session instead of minting a new one.
    /// </summary>
    public sealed class PresetTicketService : IMatchTicketService
    {
        private readonly string userId;
        private readonly Assigned assigned;

        public PresetTicketService(string _userId, Assigned _assigned)
        {
            userId = _userId;
            assigned = _assigned;
        }

        public Awaitable<ApiResult<MatchTicketData>> Issue(string _session, string _ruleset)
        {
            AwaitableCompletionSource<ApiResult<MatchTicketData>> completion = new AwaitableCompletionSource<ApiResult<MatchTicketData>>();
            // Answer never awaits anything, so the result is ready here.
            ApiResult<MatchTicketData> result = Answer(_session, _ruleset);
            completion.SetResult(result);
            return completion.Awaitable;
        }

        private ApiResult<MatchTicketData> Answer(string _session, string _ruleset)
        {
            if (assigned == null || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(assigned.ticket))
            {
                return ApiResult<MatchTicketData>.Fail(0L, "No matchmaking ticket");
            }
            if (_session != assigned.sessionName)
            {
                return ApiResult<MatchTicketData>.Fail(0L, "The matchmaking ticket is for another session");
            }
            // An empty assigned ruleset accepts any requested one; a set one must equal the
            // request exactly, case included.
            if (!string.IsNullOrEmpty(assigned.ruleset) && _ruleset != assigned.ruleset)
            {
                return ApiResult<MatchTicketData>.Fail(0L, "The matchmaking ticket is for another ruleset");
            }
            MatchTicketData data = new MatchTicketData
            {
                userId = userId,
                ticket = assigned.ticket,
                xpToken = assigned.xpToken,
                expiresAt = (long)assigned.expiresAt,
            };
            return ApiResult<MatchTicketData>.Success(200L, data);
        }
    }
}
