/*
 * Pairs a network object id with a one-byte destination as a struct that Fusion can replicate.
 */
using Fusion;

namespace chronicle
{
    public struct TelekinesisFlight : INetworkStruct
    {
        public NetworkId target;
        public byte destination;
    }
}
