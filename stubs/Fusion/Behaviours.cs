// Stand-in for Fusion's behaviours: SimulationBehaviour, NetworkBehaviour (networked storage sized at spawn, input, snapshots) and the per-behaviour callback interfaces.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Fusion
{
    /// <summary>Called each frame before the runner simulates.</summary>
    public interface IBeforeUpdate
    {
        void BeforeUpdate();
    }

    /// <summary>Called on spawned behaviours when a player joins the session.</summary>
    public interface IPlayerJoined
    {
        void PlayerJoined(PlayerRef player);
    }

    /// <summary>Called on spawned behaviours when a player leaves the session.</summary>
    public interface IPlayerLeft
    {
        void PlayerLeft(PlayerRef player);
    }

    /// <summary>Called when this peer's player becomes the object's input authority.</summary>
    public interface IInputAuthorityGained
    {
        void InputAuthorityGained();
    }

    /// <summary>Called when this peer's player stops being the object's input authority.</summary>
    public interface IInputAuthorityLost
    {
        void InputAuthorityLost();
    }

    /// <summary>A behaviour the runner simulates: FixedUpdateNetwork each tick, Render each frame.</summary>
    public class SimulationBehaviour : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }

        public virtual void FixedUpdateNetwork()
        {
        }

        public virtual void Render()
        {
        }
    }

    /// <summary>A behaviour of a NetworkObject. Its [Networked] auto-properties are plain storage; networked
    /// collections are created at spawn with the length their [Capacity] names.</summary>
    public abstract class NetworkBehaviour : SimulationBehaviour
    {
        public NetworkObject Object { get; internal set; }

        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;

        public virtual void Spawned()
        {
        }

        public virtual void Despawned(NetworkRunner runner, bool hasState)
        {
        }

        /// <summary>The input this tick of the object's input authority, where the runner has it.</summary>
        public bool GetInput<T>(out T _input) where T : struct, INetworkInput
        {
            if (Object != null && Object.IsValid && Runner.TryGetInputOf(Object.InputAuthority, out object value) && value is T typed) {
                _input = typed;
                return true;
            }
            _input = default;
            return false;
        }

        // ---- networked storage ----

        static readonly Dictionary<Type, List<PropertyInfo>> networkedProperties = new();
        static readonly HashSet<(Type, string)> warnedNoStorage = new();

        static List<PropertyInfo> NetworkedProperties(Type _type)
        {
            if (networkedProperties.TryGetValue(_type, out var found)) return found;
            var list = new List<PropertyInfo>();
            for (Type t = _type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (p.GetCustomAttribute<NetworkedAttribute>() != null) list.Add(p);
            return networkedProperties[_type] = list;
        }

        /// <summary>Gives each networked collection property its storage, sized from [Capacity].</summary>
        internal void InitNetworkedCollections()
        {
            foreach (PropertyInfo p in NetworkedProperties(GetType())) {
                Type type = p.PropertyType;
                if (!type.IsGenericType) continue;
                Type def = type.GetGenericTypeDefinition();
                if (def != typeof(NetworkArray<>) && def != typeof(NetworkDictionary<,>)) continue;
                int capacity = p.GetCustomAttribute<CapacityAttribute>()?.Length ?? 1;
                object value = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { capacity }, null);
                if (p.SetMethod != null) {
                    p.SetValue(this, value);
                    continue;
                }
                FieldInfo backing = p.DeclaringType.GetField($"<{p.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (backing != null) backing.SetValue(this, value);
                else if (warnedNoStorage.Add((p.DeclaringType, p.Name)))
                    Debug.LogWarning($"[Fusion] {p.DeclaringType.Name}.{p.Name} is not an auto-property: without the weaver it has no storage and stays empty");
            }
        }

        // ---- snapshots (the last two ticks' values of the plain [Networked] properties) ----

        internal bool snapshotsWanted;
        internal Snapshot fromSnapshot, toSnapshot;

        internal sealed class Snapshot
        {
            public readonly Dictionary<string, object> values = new();
        }

        internal void CaptureSnapshot()
        {
            var snap = new Snapshot();
            foreach (PropertyInfo p in NetworkedProperties(GetType())) {
                Type type = p.PropertyType;
                if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(NetworkArray<>) || type.GetGenericTypeDefinition() == typeof(NetworkDictionary<,>))) continue;
                snap.values[p.Name] = p.GetValue(this);
            }
            fromSnapshot = toSnapshot;
            toSnapshot = snap;
        }

        /// <summary>Reads one networked property out of a snapshot buffer.</summary>
        public struct PropertyReader<T>
        {
            internal string name;
        }

        public PropertyReader<T> GetPropertyReader<T>(string _property)
        {
            PropertyInfo p = NetworkedProperties(GetType()).Find(_p => _p.Name == _property);
            if (p == null) throw new ArgumentException($"{GetType().Name} has no [Networked] property '{_property}'");
            if (p.PropertyType != typeof(T)) throw new ArgumentException($"{GetType().Name}.{_property} is a {p.PropertyType.Name}, not a {typeof(T).Name}");
            snapshotsWanted = true;
            return new PropertyReader<T> { name = _property };
        }

        /// <summary>The state of the previous and of the latest tick, and how far the frame is between them.</summary>
        public bool TryGetSnapshotsBuffers(out NetworkBehaviourBuffer _from, out NetworkBehaviourBuffer _to, out float _alpha)
        {
            snapshotsWanted = true;
            _from = default;
            _to = default;
            _alpha = 0f;
            if (Object == null || !Object.IsValid || fromSnapshot == null || toSnapshot == null) return false;
            _from = new NetworkBehaviourBuffer(fromSnapshot);
            _to = new NetworkBehaviourBuffer(toSnapshot);
            _alpha = Runner.RenderAlpha;
            return true;
        }

        // ---- destruction without Despawn ----

        private void OnDestroy()
        {
            NetworkBehaviourUtils.InternalOnDestroy(this);
        }
    }

    /// <summary>One tick's state of a behaviour, as TryGetSnapshotsBuffers hands it out.</summary>
    public struct NetworkBehaviourBuffer
    {
        readonly NetworkBehaviour.Snapshot snapshot;

        internal NetworkBehaviourBuffer(NetworkBehaviour.Snapshot _snapshot)
        {
            snapshot = _snapshot;
        }

        public T Read<T>(NetworkBehaviour.PropertyReader<T> _reader)
        {
            return snapshot != null && snapshot.values.TryGetValue(_reader.name, out object v) && v is T t ? t : default;
        }

        /// <summary>The behaviour's state read as a T: its first [Networked] property of that type.</summary>
        public T ReinterpretState<T>() where T : struct
        {
            if (snapshot != null)
                foreach (object v in snapshot.values.Values)
                    if (v is T t) return t;
            return default;
        }
    }

    public static class NetworkBehaviourUtils
    {
        /// <summary>What NetworkBehaviour.OnDestroy does, for behaviours that declare their own OnDestroy:
        /// an object destroyed without Despawn leaves its runner.</summary>
        public static void InternalOnDestroy(NetworkBehaviour _behaviour)
        {
            if (_behaviour.Object is { } obj) obj.DestroyedOutsideDespawn();
        }
    }
}
