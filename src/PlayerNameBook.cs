using System.Collections.Generic;

namespace chronicle
{
/// <summary>
/// The <c>playerId</c> → name map, kept apart from the network player object
/// so the end-match panel can still name players whose objects are gone.
/// </summary>
public static class PlayerNameBook
{
    private static readonly Dictionary<int, string> names = new Dictionary<int, string>();

    /// <summary>
    /// Holds a player's validated network name and copies it into the book
    /// whenever the book's entry differs.
    /// </summary>
    public sealed class HeroNote
    {
        public string name { get; private set; } = string.Empty;

        /// <summary>
        /// An invalid name reads as empty, and an empty name is never copied into the book.
        /// </summary>
        public void Read(string _networkName) => name = PlayerNames.Valid(_networkName);

        public void Keep(int _playerId)
        {
            // Copies only on change, so calling each frame does no repeated writes.
            if (name.Length > 0 && NameOf(_playerId) != name) {
                Note(_playerId, name);
            }
        }
    }

    // Only valid names are stored; otherwise the id keeps its previous entry.
    public static void Note(int _playerId, string _name)
    {
        // Names are validated again here because callers may pass raw network names.
        string valid = PlayerNames.Valid(_name);
        if (valid.Length > 0) {
            names[_playerId] = valid;
        }
    }

    // Empty when unknown, so callers keep their existing fallback chain.
    public static string NameOf(int _playerId) => names.TryGetValue(_playerId, out var name) ? name : string.Empty;

    // Cleared so a recycled id never inherits an old name.
    public static void Clear() => names.Clear();
}
}
