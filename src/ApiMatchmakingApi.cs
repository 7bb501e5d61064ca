/*
 * Adapts each IMatchmakingApi call one to one onto the static API, awaiting the API's result and
 * returning it unchanged.
 */
namespace chronicle
{
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;

    /// <summary>The shipping adapter: MatchmakingClient's calls answered by the API.</summary>
    public sealed class ApiMatchmakingApi : IMatchmakingApi
    {
        /// <summary>
        /// Besides the queue choice's ruleset, mode and region, the request also carries the
        /// running build's version and scene-list hash.
        /// </summary>
        public async Task<ApiResult<MatchmakingCreatedData>> Create(QueueChoice _choice) =>
            await API.CreateMatchmaking(_choice.ruleset, _choice.mode, _choice.region, BuildVersion.Current(), SceneListHash.OfRunningBuild());

        public async Task<ApiResult<MatchmakingStatusData>> Get(string _requestId) =>
            await API.GetMatchmaking(_requestId);

        public async Task<ApiResult<JToken>> Cancel(string _requestId) =>
            await API.CancelMatchmaking(_requestId);

        public async Task<ApiResult<MatchmakingActiveData>> Active() =>
            await API.GetMatchmakingActive();
    }
}
