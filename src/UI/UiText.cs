using System;

namespace chronicle.UI
{
    /// <summary>
    /// Text the <see cref="Label"/> renders either as a translated label
    /// <see cref="ForKey"/> or verbatim <see cref="FromServer"/>.
    /// </summary>
    public readonly struct UiText : IEquatable<UiText>
    {
        /// <summary>
        /// The translation key, or null for a verbatim string.
        /// </summary>
        public string Key { get; }
        
        /// <summary>
        /// The verbatim string, or null for a translation key.
        /// </summary>
        public string Verbatim { get; }
        
        /// <summary>
        /// Whether both halves are null.
        /// </summary>
        public bool IsEmpty => Key == null && Verbatim == null;
        
        /// <summary>
        /// An empty instance.
        /// </summary>
        public static UiText None => default;

        private UiText(string _key, string _verbatim)
        {
            Key      = _key;
            Verbatim = _verbatim;
        }

        public static UiText ForKey(string _key)      => new(_key, null);
        public static UiText FromServer(string _text) => new(null, _text);
        /// <summary>
        /// Null for an empty instance.
        /// </summary>
        public override string ToString()             => Key ?? Verbatim;

        /// <summary>
        /// Ordinal string comparison on both halves, so ForKey("a") and FromServer("a") differ.
        /// </summary>
        public bool Equals(UiText _other) => Key == _other.Key && Verbatim == _other.Verbatim;

        public override bool Equals(object _obj) => _obj is UiText other && Equals(other);

        /// <summary>
        /// Matches Equals: both halves feed the hash, keeping key and verbatim instances with the
        /// same text apart.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Key, Verbatim);
    }
}
