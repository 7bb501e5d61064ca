using System;

namespace chronicle
{
    /// <summary>
    /// The dedicated match in this process: its host, its status view and its reservation inbox.
    /// </summary>
    public static class DedicatedMatch
    {
        /// <summary>The dedicated match host in this process, or null away from one.</summary>
        public static IDedicatedMatchHost Host { get; set; }
        /// <summary>True where a dedicated match is running here.</summary>
        public static bool Active => Host != null;
        /// <summary>Named status reads for the current match; null while no match is running or the view is not ready.</summary>
        public static IDedicatedMatchView View { get; set; }
        /// <summary>The runtime's monotonic clock in seconds.</summary>
        public static double Clock => UnityEngine.Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Who the pool says is due here.
        /// </summary>
        public static ReservationInbox Inbox { get; private set; } = new ReservationInbox();

        /// <summary>
        /// Clears the statics when play mode starts without a domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetHost() { Host = null; View = null; Inbox = new ReservationInbox(); }
    }

    /// <summary>The start parameters of a dedicated match.</summary>
    public readonly struct DedicatedStart
    {
        public const string LOBBY = "chronicle-dedicated";

        public readonly string sessionName;
        public readonly string region;
        /// <summary>The public address of this server.</summary>
        public readonly string publicIp;
        public readonly string lobby;
        /// <summary>The bind port.</summary>
        public readonly ushort port;
        /// <summary>
        /// The public port, where something in front of this server forwards it.
        /// </summary>
        public readonly ushort publicPort;
        /// <summary>Whether the session is visible; a dedicated match starts hidden.</summary>
        public readonly bool visible;
        public readonly int playerCount;

        /// <summary>
        /// The lobby is always LOBBY and the session always starts hidden; callers cannot choose
        /// either.
        /// </summary>
        private DedicatedStart(string _sessionName, string _region, string _publicIp, ushort _port, ushort _publicPort, int _playerCount)
        {
            sessionName = _sessionName;
            region = _region;
            publicIp = _publicIp;
            lobby = LOBBY;
            port = _port;
            publicPort = _publicPort;
            visible = false;
            playerCount = _playerCount;
        }

        /// <summary>Build the start from accepted server settings.</summary>
        public static DedicatedStart For(ServerSettings _s)
        {
            // Null settings or a missing assignment throw here, so a start is never built without
            // a session name and capacity.
            if (_s == null) throw new ArgumentException("no server settings", nameof(_s));
            if (_s.assignment == null) throw new ArgumentException("the server settings hold no assignment", nameof(_s));
            // The player count is the assignment's capacity, not the count of players present.
            return new DedicatedStart(_s.assignment.sessionName, _s.region, _s.publicIp, _s.port, _s.publicPort, _s.assignment.capacity);
        }
    }
}
