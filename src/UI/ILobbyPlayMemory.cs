/*
 * Loads and saves a lobby play choice, keyed by a family string.
 */
namespace chronicle.UI
{
    public interface ILobbyPlayMemory
    {
        LobbyPlayChoice Load(string _family);
        void Save(string _family, LobbyPlayChoice _choice);
    }
}
