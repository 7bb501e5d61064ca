// Stand-in for the Fusion Physics add-on's NetworkRigidbody3D and NetworkRBData: records its rigidbody's state each tick as networked state.
using UnityEngine;

namespace Fusion.Addons.Physics
{
    /// <summary>The networked state of a rigidbody at a tick.</summary>
    public struct NetworkRBData : INetworkStruct
    {
        public NetworkTRSPData TRSPData;
    }

    /// <summary>
    /// Networks a Rigidbody. The body is simulated in this process, so there is nothing to send: each tick
    /// its position is written to the networked RBData, which the tick snapshots (TryGetSnapshotsBuffers) hold.
    /// </summary>
    public class NetworkRigidbody3D : NetworkBehaviour
    {
        [Networked] public NetworkRBData RBData { get; set; }

        public override void Spawned()
        {
            Record();
        }

        public override void FixedUpdateNetwork()
        {
            Record();
        }

        void Record()
        {
            Rigidbody body = GetComponent<Rigidbody>();
            RBData = new NetworkRBData { TRSPData = new NetworkTRSPData { Position = body != null ? body.position : transform.position } };
        }
    }
}
