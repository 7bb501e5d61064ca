// Stand-in for Fusion's value types: PlayerRef, NetworkId, Tick, NetworkBool, NetworkButtons, NetworkString, SceneRef, RpcInfo and the struct interfaces.
using System;

namespace Fusion
{
    /// <summary>A struct that can live in networked state.</summary>
    public interface INetworkStruct
    {
    }

    /// <summary>A struct a runner gathers in OnInput and hands to GetInput.</summary>
    public interface INetworkInput : INetworkStruct
    {
    }

    /// <summary>Reads and writes elements of a weaved struct in raw state memory (used by weaver output).</summary>
    public unsafe interface IElementReaderWriter<T>
    {
        T Read(byte* _data, int _index);
        void Write(byte* _data, int _index, T _value);
        int GetElementWordCount();
        int GetElementHashCode(T _value);
    }

    /// <summary>A player in a session. The default value is None.</summary>
    [Serializable]
    public struct PlayerRef : INetworkStruct, IEquatable<PlayerRef>
    {
        // Id + 1, so that default(PlayerRef) is None.
        int encoded;

        public static PlayerRef None => default;

        public int PlayerId => encoded - 1;

        internal static PlayerRef FromId(int _id) => new PlayerRef { encoded = _id + 1 };

        public bool Equals(PlayerRef _other) => encoded == _other.encoded;
        public override bool Equals(object _other) => _other is PlayerRef p && Equals(p);
        public override int GetHashCode() => encoded;
        public static bool operator ==(PlayerRef _a, PlayerRef _b) => _a.encoded == _b.encoded;
        public static bool operator !=(PlayerRef _a, PlayerRef _b) => _a.encoded != _b.encoded;
        public override string ToString() => encoded == 0 ? "[Player:None]" : $"[Player:{PlayerId}]";
    }

    /// <summary>The id of a spawned NetworkObject; 0 is no object.</summary>
    [Serializable]
    public struct NetworkId : INetworkStruct, IEquatable<NetworkId>
    {
        public uint Raw;

        public bool IsValid => Raw != 0;

        public bool Equals(NetworkId _other) => Raw == _other.Raw;
        public override bool Equals(object _other) => _other is NetworkId n && Equals(n);
        public override int GetHashCode() => (int)Raw;
        public static bool operator ==(NetworkId _a, NetworkId _b) => _a.Raw == _b.Raw;
        public static bool operator !=(NetworkId _a, NetworkId _b) => _a.Raw != _b.Raw;
        public override string ToString() => $"[Id:{Raw}]";
    }

    /// <summary>A simulation tick number.</summary>
    [Serializable]
    public struct Tick : IEquatable<Tick>, IComparable<Tick>
    {
        public int Raw;

        public static implicit operator int(Tick _tick) => _tick.Raw;
        public static explicit operator Tick(int _raw) => new Tick { Raw = _raw };

        public bool Equals(Tick _other) => Raw == _other.Raw;
        public int CompareTo(Tick _other) => Raw.CompareTo(_other.Raw);
        public override bool Equals(object _other) => _other is Tick t && Equals(t);
        public override int GetHashCode() => Raw;
        public static bool operator ==(Tick _a, Tick _b) => _a.Raw == _b.Raw;
        public static bool operator !=(Tick _a, Tick _b) => _a.Raw != _b.Raw;
        public override string ToString() => $"[Tick:{Raw}]";
    }

    /// <summary>A bool with a fixed 4-byte layout.</summary>
    [Serializable]
    public struct NetworkBool : INetworkStruct, IEquatable<NetworkBool>
    {
        int value;

        public NetworkBool(bool _value)
        {
            value = _value ? 1 : 0;
        }

        public static implicit operator bool(NetworkBool _b) => _b.value != 0;
        public static implicit operator NetworkBool(bool _b) => new NetworkBool(_b);

        public bool Equals(NetworkBool _other) => (value != 0) == (_other.value != 0);
        public override bool Equals(object _other) => _other is NetworkBool b && Equals(b);
        public override int GetHashCode() => value != 0 ? 1 : 0;
        public override string ToString() => (value != 0).ToString();
    }

    /// <summary>32 button bits, indexed by an enum's value.</summary>
    [Serializable]
    public struct NetworkButtons : INetworkStruct, IEquatable<NetworkButtons>
    {
        int bits;

        public NetworkButtons(int _bits)
        {
            bits = _bits;
        }

        public int Bits => bits;

        public bool IsSet<T>(T _button) where T : unmanaged, Enum => (bits & Mask(_button)) != 0;

        public void Set<T>(T _button, bool _state) where T : unmanaged, Enum
        {
            if (_state) bits |= Mask(_button);
            else bits &= ~Mask(_button);
        }

        /// <summary>Set now and not set in _previous: pressed since then.</summary>
        public bool WasPressed<T>(NetworkButtons _previous, T _button) where T : unmanaged, Enum => IsSet(_button) && !_previous.IsSet(_button);

        /// <summary>Not set now and set in _previous: released since then.</summary>
        public bool WasReleased<T>(NetworkButtons _previous, T _button) where T : unmanaged, Enum => !IsSet(_button) && _previous.IsSet(_button);

        static int Mask<T>(T _button) where T : unmanaged, Enum => 1 << Convert.ToInt32(_button);

        public bool Equals(NetworkButtons _other) => bits == _other.bits;
        public override bool Equals(object _other) => _other is NetworkButtons b && Equals(b);
        public override int GetHashCode() => bits;
    }

    /// <summary>The capacity marker of NetworkString&lt;_32&gt;: 32 characters.</summary>
    public struct _32 : IFixedStorage
    {
        public int Capacity => 32;
    }

    /// <summary>The capacity markers of fixed-size strings.</summary>
    public interface IFixedStorage
    {
        int Capacity { get; }
    }

    /// <summary>A string of at most TSize's capacity in characters.</summary>
    [Serializable]
    public struct NetworkString<TSize> : INetworkStruct, IEquatable<NetworkString<TSize>> where TSize : unmanaged, IFixedStorage
    {
        string value;

        public NetworkString(string _value)
        {
            int capacity = default(TSize).Capacity;
            value = _value != null && _value.Length > capacity ? _value.Substring(0, capacity) : _value;
        }

        public string Value
        {
            get => value ?? "";
            set => this = new NetworkString<TSize>(value);
        }

        public static implicit operator NetworkString<TSize>(string _value) => new NetworkString<TSize>(_value);
        public static implicit operator string(NetworkString<TSize> _value) => _value.Value;

        public bool Equals(NetworkString<TSize> _other) => Value == _other.Value;
        public override bool Equals(object _other) => _other is NetworkString<TSize> s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(NetworkString<TSize> _a, NetworkString<TSize> _b) => _a.Value == _b.Value;
        public static bool operator !=(NetworkString<TSize> _a, NetworkString<TSize> _b) => _a.Value != _b.Value;
        public override string ToString() => Value;
    }

    /// <summary>A scene by its build index.</summary>
    [Serializable]
    public struct SceneRef : IEquatable<SceneRef>
    {
        // Build index + 1, so that default(SceneRef) is None.
        int encoded;

        public static SceneRef None => default;
        public bool IsValid => encoded != 0;
        internal int AsIndex => encoded - 1;

        public static SceneRef FromIndex(int _index) => new SceneRef { encoded = _index + 1 };

        public bool Equals(SceneRef _other) => encoded == _other.encoded;
        public override bool Equals(object _other) => _other is SceneRef s && Equals(s);
        public override int GetHashCode() => encoded;
        public static bool operator ==(SceneRef _a, SceneRef _b) => _a.encoded == _b.encoded;
        public static bool operator !=(SceneRef _a, SceneRef _b) => _a.encoded != _b.encoded;
        public override string ToString() => IsValid ? $"[Scene:{AsIndex}]" : "[Scene:None]";
    }

    /// <summary>Where an object came from: a scene of the build, or a spawned prefab.</summary>
    public struct NetworkObjectTypeId
    {
        public bool IsSceneObject { get; internal set; }
    }

    /// <summary>Who sent an RPC. A direct local call leaves it default: Source is None.</summary>
    public struct RpcInfo
    {
        public PlayerRef Source;
    }
}

namespace Fusion
{
    /// <summary>The networked transform state of an object (position) at a tick.</summary>
    [Serializable]
    public struct NetworkTRSPData : INetworkStruct
    {
        public UnityEngine.Vector3 Position;
    }
}
