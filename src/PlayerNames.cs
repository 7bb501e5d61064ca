using System.Text.RegularExpressions;

namespace chronicle
{
    // The one gate every player name passes before it is used.
    public static class PlayerNames
    {
        public const int MIN_LENGTH = 3;
        public const int MAX_LENGTH = 20;

        /// <summary>
        /// Separate from MAX_LENGTH; a 20-character name of these ASCII characters fits within it.
        /// </summary>
        public const int NETWORK_CAPACITY = 32;

        /// <summary>
        /// Builds ^[A-Za-z0-9_-]{3,20}$; the doubled braces are literal braces inside
        /// string.Format.
        /// </summary>
        private static readonly Regex SHAPE = new Regex(string.Format("^[A-Za-z0-9_-]{{{0},{1}}}$", MIN_LENGTH, MAX_LENGTH));

        // Trimmed, then checked whole; empty when the name is rejected.
        public static string Valid(string _name)
        {
            if (_name == null) return string.Empty;
            string name = _name.Trim();
            // The trimmed name is what gets returned, so "  bob " yields "bob".
            return SHAPE.IsMatch(name) ? name : string.Empty;
        }

        // LabelManager key for the numbered fallback name.
        public const string LBL_PLAYER = "gameMode.match.stats.player";

        // The valid name, or the localized "Player" followed by the player id.
        public static string Display(string _name, int _playerId)
        {
            string name = Valid(_name);
            // With a rejected name and id 7, the result is the translated label followed by " 7",
            // with "Player" as the fallback text.
            return name.Length > 0 ? name : LabelManager.Translate(LBL_PLAYER, "Player") + " " + _playerId;
        }
    }
}
