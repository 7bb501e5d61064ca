// Stand-in for Fusion.Sockets: addresses and the reasons a connection ends or fails. Nothing here opens a socket.
namespace Fusion.Sockets
{
    /// <summary>An address a runner binds or advertises.</summary>
    public struct NetAddress
    {
        string ip;
        ushort port;

        /// <summary>Every interface, at the given port.</summary>
        public static NetAddress Any(ushort _port = 0) => new NetAddress { ip = "0.0.0.0", port = _port };

        public static NetAddress CreateFromIpPort(string _ip, ushort _port) => new NetAddress { ip = _ip, port = _port };

        public override string ToString() => $"{ip ?? "0.0.0.0"}:{port}";
    }

    public enum NetDisconnectReason
    {
        Requested = 1,
        Timeout = 2,
        TransportFailed = 3,
        ConnectionFailed = 4,
    }

    public enum NetConnectFailedReason
    {
        Timeout = 1,
        ServerFull = 2,
        ServerRefused = 3,
    }

    /// <summary>The key of a reliable data transfer (none are sent in this process).</summary>
    public struct ReliableKey
    {
    }
}
