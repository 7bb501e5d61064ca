using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// A chapter as the campaign table describes it: the act it opens, its XP multiplier and
    /// its perk caps, each optional.
    /// </summary>
    public class ChapterDefinition
    {
        /// <summary>
        /// Sets the game's chapters; null stands for none.
        /// </summary>
        public static void SetGameChapters( List<ChapterDefinition> _chapters )
        {
            // Kept as given, not copied, so later changes to the caller's list are seen here.
            gameChapters = _chapters ?? new List<ChapterDefinition>();
        }

        /// <summary>
        /// The game's chapters in play order - empty until they have been set.
        /// </summary>
        public static IReadOnlyList<ChapterDefinition> gameChapters { get; private set; } = new List<ChapterDefinition>();

        /// <summary>
        /// The act the chapter opens, when the chapter opens one
        /// </summary>
        public Act? act { get; }

        /// <summary>
        /// The XP multiplier the chapter sets, if any
        /// </summary>
        public float? xpMultiplier { get; }

        /// <summary>
        /// The chapter's perk caps, if any
        /// </summary>
        public IReadOnlyDictionary<int,int> perkCaps { get; }

        public ChapterDefinition( Act? _act = null, float? _xpMultiplier = null, Dictionary<int,int> _perkCaps = null )
        {
            act = _act;
            xpMultiplier = _xpMultiplier;
            // Copied, so changing the table's dictionary afterwards does not change the chapter.
            perkCaps = new Dictionary<int,int>( _perkCaps ?? new Dictionary<int,int>() );
        }
    }

    /// <summary>
    /// Rules applied while playing chapters in order.
    /// </summary>
    public static class ChapterRules
    {
        /// <summary>
        /// An XP grant held to a boundary: a perk at or above its cap, where a cap is set,
        /// gets nothing, any other gain is multiplied by the boundary's multiplier. Without a
        /// boundary the grant is unchanged.
        /// </summary>
        public static float AdjustXP( PerkState _perk, float _xp, ChapterBoundary _boundary )
        {
            if ( _boundary == null )
            {
                return _xp;
            }

            int cap = _boundary.CapOf( _perk.id );

            // A cap of 0 or below never blocks. Example: cap 5 gives level 5 no XP, while level 4
            // still gets XP × multiplier.
            if ( cap > 0 && _perk.level >= cap )
            {
                return 0.0f;
            }

            // Example: 40 XP at a multiplier of 0.5 gives 20.
            return _xp * _boundary.xpMultiplier;
        }
    }
}
