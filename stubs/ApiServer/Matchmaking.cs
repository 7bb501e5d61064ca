// Stand-in for the game's web API: the matchmaking queue. A request waits in the queue of its
// playlist (ruleset, mode and region); the requests of one queue are counted together against the
// players its mode's rules need. A full group is seated on a free game server of the pool; no game
// server registers with this stand-in yet, so a full group keeps waiting.
namespace ApiServer
{
    public class MatchRequest
    {
        public string Id, Ruleset, Mode, Region, SeasonId, Status = "queued";
        public Account Account;
        public long CreatedAt;
        public int Needed;

        public bool SameQueue(MatchRequest _other) => _other.Ruleset == Ruleset && _other.Mode == Mode && _other.Region == Region;
    }

    public class Matchmaking
    {
        readonly object gate = new();
        readonly Dictionary<string, MatchRequest> requests = new();

        /// <summary>The account's request still in a queue, or null.</summary>
        public MatchRequest Open(Account _account) { lock (gate) return requests.Values.FirstOrDefault(r => r.Account == _account && r.Status == "queued"); }

        /// <summary>The account's own request of that id, or null.</summary>
        public MatchRequest Of(Account _account, string _id) { lock (gate) return requests.TryGetValue(_id, out MatchRequest r) && r.Account == _account ? r : null; }

        public MatchRequest Add(MatchRequest _request)
        {
            lock (gate)
            {
                _request.Id = Guid.NewGuid().ToString("D");
                _request.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                requests[_request.Id] = _request;
                return _request;
            }
        }

        /// <summary>The requests waiting in the request's queue, itself included.</summary>
        public int Found(MatchRequest _request) { lock (gate) return requests.Values.Count(r => r.Status == "queued" && r.SameQueue(_request)); }

        /// <summary>Takes a queued request out of its queue; false when it was not waiting any more.</summary>
        public bool Cancel(MatchRequest _request)
        {
            lock (gate)
            {
                if (_request.Status != "queued") return false;
                _request.Status = "cancelled";
                return true;
            }
        }
    }
}
