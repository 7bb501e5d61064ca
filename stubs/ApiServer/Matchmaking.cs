// Stand-in for the game's web API: the matchmaking queue. A request waits in the queue of its
// playlist (ruleset, mode and region), a request for any mode in the queue of each of its playlist's
// modes; the requests of one queue are counted together against the players its mode's rules need.
// A full group is seated on a free game server of the pool (Pool.cs); while none fits, it keeps waiting.
namespace ApiServer
{
    public class MatchRequest
    {
        public string Id, Ruleset, Mode, Region, SeasonId, BuildVersion, SceneHash, Session, Status = "queued";
        public Account Account;
        // The seat GET /matchmaking/{id} hands out once the request is assigned.
        public object Assignment;
        public long CreatedAt;
        public int Needed;

        public bool SameQueue(MatchRequest _other) => _other.Ruleset == Ruleset && _other.Region == Region && (_other.Mode == Mode || _other.Mode == Matchmaking.ANY || Mode == Matchmaking.ANY);
    }

    public class Matchmaking
    {
        /// <summary>The mode a quick join asks for: any mode of the playlist.</summary>
        public const string ANY = "any";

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

        /// <summary>The requests waiting in any queue, oldest first.</summary>
        public List<MatchRequest> Waiting() { lock (gate) return requests.Values.Where(r => r.Status == "queued").OrderBy(r => r.CreatedAt).ToList(); }

        /// <summary>Seats the group in a session, each request given the seat _seat makes; false when one stopped waiting meanwhile.</summary>
        public bool Seat(List<MatchRequest> _group, string _session, Func<MatchRequest, object> _seat)
        {
            lock (gate)
            {
                if (_group.Any(r => r.Status != "queued")) return false;
                foreach (MatchRequest r in _group) { r.Status = "assigned"; r.Session = _session; r.Assignment = _seat(r); }
                return true;
            }
        }

        /// <summary>The requests seated in the session are done with: a client still polling one reads it failed.</summary>
        public void End(string _session) { lock (gate) foreach (MatchRequest r in requests.Values.Where(r => r.Session == _session)) r.Status = "failed"; }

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
