/*
 * Holds whether the match-stats input is held, and shows the stats only while it is held outside a
 * menu.
 */
namespace chronicle
{
    public static class MatchStatsInput
    {
        public const string ACTION = "UI/MatchStats";

        public static bool Held { get; set; }

        public static bool Decide(bool _held, bool _inMenu)
        {
            return _held && !_inMenu;
        }
    }
}
