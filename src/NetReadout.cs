using Fusion;

namespace chronicle
{
    /// <summary>
    /// Which of the two readouts the match network panel shows. Both are properties of the link to the server;
    /// a solo match has no link.
    /// </summary>
    public readonly struct NetReadoutView
    {
        /// <summary>The ping of a client's link to its server.</summary>
        public readonly bool PingRow;
        /// <summary>The traffic on the link to the server.</summary>
        public readonly bool Traffic;

        public bool Visible => PingRow || Traffic;

        public NetReadoutView(bool _pingRow, bool _traffic)
        {
            PingRow = _pingRow;
            Traffic = _traffic;
        }
    }

    /// <summary>
    /// What one peer may show: a client its ping and traffic, a host its traffic, nothing at all away from a network.
    /// </summary>
    public static class NetReadout
    {
        /// <summary>Which peer in what is there to read.</summary>
        public static NetPeer PeerOf(bool _hasRunner, bool _singleplayer, bool _isServer)
        {
            // Without a runner, or in single player, there is no link to read, whatever the peer
            // flags say.
            if (!_hasRunner || _singleplayer)
            {
                return NetPeer.Offline;
            }
            return _isServer ? NetPeer.Host : NetPeer.Client;
        }

        /// <summary>
        /// One of them, or neither, by the player's display choices and what the peer has to read.
        /// </summary>
        /// <param name="_showPing">Whether the player chose to show the ping.</param>
        /// <param name="_showBandwidth">Whether the player chose to show the traffic.</param>
        /// <param name="_hasStatistics">Whether there are traffic statistics to read.</param>
        public static NetReadoutView Resolve(NetPeer _peer, bool _showPing, bool _showBandwidth, bool _hasStatistics)
        {
            if (_peer == NetPeer.Offline)
            {
                return new NetReadoutView(false, false);
            }
            // Only a client has a ping to its server. Traffic needs both the player's choice and
            // statistics to read.
            return new NetReadoutView(_showPing && _peer == NetPeer.Client, _showBandwidth && _hasStatistics);
        }
    }
}
