// Stand-in for the game's web API: the server pool - the dedicated game servers registered with it,
// what each last reported on its heartbeat, and the group of matchmaking requests it was given.
namespace ApiServer
{
    /// <summary>A group's seat on a server, as the server's heartbeat answer carries it.</summary>
    public record Seating(string sessionName, string ruleset, string seasonId, string mode, string map, string queueKey, Rules rules);

    public class PoolServer
    {
        public string Region, BuildVersion, SceneHash, State = "idle", Phase, Session;
        public List<string> Maps, Declined = new();
        // Each held player's id and when (unix seconds) the last beat said the seat lapses.
        public Dictionary<string, long> Held = new();
        public long BeatAt;
        // The group given to the server, repeated on each beat with its reservations until the server reports ready.
        public Seating Assignment;
        public List<object> Reserved = new();
        public bool Ready, Drain;
        public bool? Reregister;
    }
}
