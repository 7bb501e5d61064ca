// Stand-in for Fusion's sessions: SessionInfo, SessionProperty and the sessions this process hosts (the "cloud" here is this process).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Fusion
{
    /// <summary>A session property value: an int or a string.</summary>
    public class SessionProperty
    {
        public object PropertyValue { get; }

        SessionProperty(object _value)
        {
            PropertyValue = _value;
        }

        public static implicit operator SessionProperty(int _value) => new SessionProperty(_value);
        public static implicit operator SessionProperty(string _value) => new SessionProperty(_value);
        public static explicit operator int(SessionProperty _p) => (int)_p.PropertyValue;

        public override string ToString() => PropertyValue?.ToString() ?? "null";
    }

    /// <summary>A session as a runner or a lobby list sees it. The runner's own is live; lobby lists hold copies.</summary>
    public class SessionInfo
    {
        readonly Session live;
        readonly string name;
        readonly int playerCount, maxPlayers;
        readonly bool isOpen, isVisible;
        readonly ReadOnlyDictionary<string, SessionProperty> properties;

        internal SessionInfo(Session _live)
        {
            live = _live;
        }

        /// <summary>The session info of a runner that is in no session.</summary>
        internal static SessionInfo None() => new SessionInfo(null, 0, 0, false, false, new Dictionary<string, SessionProperty>());

        internal static SessionInfo CopyOf(Session _s) => new SessionInfo(_s.name, _s.PlayerCount, _s.maxPlayers, _s.isOpen, _s.isVisible, _s.properties);

        SessionInfo(string _name, int _playerCount, int _maxPlayers, bool _isOpen, bool _isVisible, Dictionary<string, SessionProperty> _properties)
        {
            name = _name;
            playerCount = _playerCount;
            maxPlayers = _maxPlayers;
            isOpen = _isOpen;
            isVisible = _isVisible;
            properties = new ReadOnlyDictionary<string, SessionProperty>(new Dictionary<string, SessionProperty>(_properties));
        }

        public bool IsValid => live != null ? !live.closed : name != null;
        public string Name => live != null ? live.name : name;
        public int PlayerCount => live != null ? live.PlayerCount : playerCount;
        public int MaxPlayers => live != null ? live.maxPlayers : maxPlayers;
        public bool IsOpen => live != null ? live.isOpen : isOpen;
        public bool IsVisible => live != null ? live.isVisible : isVisible;
        public ReadOnlyDictionary<string, SessionProperty> Properties =>
            live != null ? new ReadOnlyDictionary<string, SessionProperty>(live.properties) : properties;

        /// <summary>Adds or replaces the given properties; only the session's server may.</summary>
        public bool UpdateCustomProperties(Dictionary<string, SessionProperty> _properties)
        {
            if (live == null || live.closed) return false;
            foreach (var kv in _properties) live.properties[kv.Key] = kv.Value;
            Session.Changed();
            return true;
        }

        public static implicit operator bool(SessionInfo _info) => _info != null && _info.IsValid;

        public override string ToString() => $"[Session {Name} {PlayerCount}/{MaxPlayers}]";
    }

    /// <summary>A session a runner in this process serves: its players, properties and connected client runners.</summary>
    internal sealed class Session
    {
        internal static readonly List<Session> all = new();
        /// <summary>Bumped on every change a lobby list shows.</summary>
        internal static int version;

        public string name;
        public string lobby;
        public NetworkRunner server;
        public GameMode mode;
        public int maxPlayers;
        public bool isVisible = true;
        public readonly bool isOpen = true;
        public bool closed;
        public Dictionary<string, SessionProperty> properties = new();
        public readonly List<PlayerRef> players = new();
        public readonly Dictionary<PlayerRef, byte[]> tokens = new();
        public readonly List<NetworkRunner> clients = new();
        int nextPlayerId;

        public int PlayerCount => players.Count;

        /// <summary>Single-player sessions are offline: never listed, never joinable.</summary>
        public bool Public => mode != GameMode.Single;

        public PlayerRef NewPlayer() => PlayerRef.FromId(++nextPlayerId);

        public static Session Find(string _name) => all.FirstOrDefault(_s => !_s.closed && _s.Public && _s.name == _name);

        public static void Changed() => version++;

        public static List<SessionInfo> ListFor(string _lobby) =>
            all.Where(_s => !_s.closed && _s.Public && _s.isVisible && _s.lobby == _lobby).Select(SessionInfo.CopyOf).ToList();
    }
}
