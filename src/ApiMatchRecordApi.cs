using UnityEngine;

namespace chronicle {
  // The runtime match-record call, through the client's request stack.
  public sealed class ApiMatchRecordApi : IMatchRecordApi {
    public Awaitable<ApiResult<MatchRecordData>> Record(string _matchId, MatchRecordPayload _payload) {
      // Errors come back in the ApiResult the request stack builds.
      return API.RecordMatch(_matchId, _payload);
    }
  }
}
