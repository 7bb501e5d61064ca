// Stand-in for Fusion's NetworkObject: identity, authority and the behaviours of a spawned object.
using System.Collections.Generic;
using UnityEngine;

namespace Fusion
{
    /// <summary>The network identity of a GameObject. Spawned (or registered from a loaded scene) by a runner,
    /// which simulates it in this process; the server side holds state authority.</summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        internal readonly List<NetworkBehaviour> behaviours = new();
        internal bool attached;
        internal bool despawned;

        public NetworkId Id { get; internal set; }
        public NetworkRunner Runner { get; internal set; }
        public PlayerRef InputAuthority { get; private set; }
        public NetworkObjectTypeId NetworkTypeId { get; internal set; }

        public bool IsValid => attached && !despawned && Runner != null && Runner.IsRunning;
        public bool HasStateAuthority => IsValid && Runner.IsServer;
        public bool HasInputAuthority => IsValid && InputAuthority != PlayerRef.None && InputAuthority == Runner.LocalPlayer;
        public bool IsProxy => IsValid && !HasStateAuthority && !HasInputAuthority;

        /// <summary>The time this object is rendered at this frame.</summary>
        public float RenderTime => Runner != null ? Runner.LocalRenderTime : 0f;

        public void AssignInputAuthority(PlayerRef _player)
        {
            if (!HasStateAuthority) {
                Debug.LogError($"[Fusion] {name}: only the state authority assigns input authority");
                return;
            }
            SetInputAuthority(_player);
        }

        public void RemoveInputAuthority() => AssignInputAuthority(PlayerRef.None);

        internal void SetInputAuthority(PlayerRef _player)
        {
            PlayerRef old = InputAuthority;
            if (old == _player) return;
            InputAuthority = _player;
            if (!attached) return;
            PlayerRef local = Runner.LocalPlayer;
            if (local == PlayerRef.None) return;
            if (old == local)
                foreach (NetworkBehaviour b in behaviours.ToArray())
                    if (b is IInputAuthorityLost lost) Runner.Guard(lost.InputAuthorityLost);
            if (_player == local)
                foreach (NetworkBehaviour b in behaviours.ToArray())
                    if (b is IInputAuthorityGained gained) Runner.Guard(gained.InputAuthorityGained);
        }

        /// <summary>Finds this object's own behaviours: those below it that no nearer NetworkObject claims.</summary>
        internal void CollectBehaviours()
        {
            behaviours.Clear();
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) {
                NetworkObject owner = null;
                for (Transform t = b.transform; t != null && owner == null; t = t.parent) owner = t.GetComponent<NetworkObject>();
                if (owner == this) behaviours.Add(b);
            }
        }

        internal void DestroyedOutsideDespawn()
        {
            if (attached && !despawned && Runner != null) Runner.Detach(this, false, false);
        }

        private void OnDestroy()
        {
            DestroyedOutsideDespawn();
        }
    }
}
