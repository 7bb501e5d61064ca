namespace chronicle
{
    using UnityEngine;

    /// <summary>The shipping resolver: the API resolves a joiner's ticket.</summary>
    public sealed class ApiIdentityResolver : IIdentityResolver
    {
        /// <summary>
        /// Passes the call straight to the API; the caller checks the answer.
        /// </summary>
        public Awaitable<ApiResult<IdentityData>> Resolve(string _userId, string _ticket, string _session) =>
            API.ResolveIdentity(_userId, _ticket, _session);
    }
}
