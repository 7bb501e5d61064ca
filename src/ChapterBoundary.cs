using System;
using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// How the game stands at a chapter boundary: the act, the XP multiplier and the perk caps
    /// accumulated from the first chapter up to and including this one.
    /// </summary>
    public class ChapterBoundary
    {
        /// <summary>
        /// The multiplier used while no chapter has set one.
        /// </summary>
        public const float DEFAULT_XP_MULTIPLIER = 1.0f;

        /// <summary>
        /// The boundary's index in the list of chapters.
        /// </summary>
        public int chapter { get; }

        /// <summary>
        /// The act the boundary lies in.
        /// </summary>
        public Act act { get; }

        /// <summary>
        /// The factor every XP gain is multiplied by.
        /// </summary>
        public float xpMultiplier { get; }

        /// <summary>
        /// The perk caps set at this boundary or carried over from earlier chapters.
        /// </summary>
        public IReadOnlyDictionary<int,int> perkCaps { get; }

        private ChapterBoundary( int _chapter, Act _act, float _xpMultiplier, Dictionary<int,int> _perkCaps )
        {
            chapter = _chapter;
            act = _act;
            xpMultiplier = _xpMultiplier;
            perkCaps = _perkCaps;
        }

        /// <summary>
        /// The state after every chapter up to and including the given one has been applied
        /// in order; later chapters override what earlier ones set.
        /// </summary>
        public static ChapterBoundary FastForward( IReadOnlyList<ChapterDefinition> _chapters, int _chapter )
        {
            // Index 0 is the start definition, so an empty list has no state to return.
            if ( _chapters == null || _chapters.Count == 0 )
            {
                throw new ArgumentException( "a chapter list needs a start definition", nameof( _chapters ) );
            }

            if ( _chapter < 0 || _chapter >= _chapters.Count )
            {
                throw new ArgumentOutOfRangeException( nameof( _chapter ), _chapter, $"chapters are 0-{_chapters.Count - 1}" );
            }

            // These start values stand until some chapter sets its own.
            Act act = Act.I;
            float xpMultiplier = DEFAULT_XP_MULTIPLIER;
            Dictionary<int,int> perkCaps = new Dictionary<int,int>();

            // Inclusive bound: the chapter asked for is applied too.
            for ( int index = 0; index <= _chapter; index++ )
            {
                ChapterDefinition definition = _chapters[ index ];

                if ( definition.act.HasValue )
                {
                    act = definition.act.Value;
                }

                if ( definition.xpMultiplier.HasValue )
                {
                    xpMultiplier = definition.xpMultiplier.Value;
                }

                // Caps merge key by key, so a perk keeps an earlier cap until a later chapter sets
                // that same perk again.
                foreach ( KeyValuePair<int,int> cap in definition.perkCaps )
                {
                    perkCaps[ cap.Key ] = cap.Value;
                }
            }

            return new ChapterBoundary( _chapter, act, xpMultiplier, perkCaps );
        }

        /// <summary>
        /// A perk's cap at this boundary - 0 unless one was set.
        /// </summary>
        public int CapOf( int _perkID )
        {
            // 0 is what AdjustXP reads as no cap.
            return perkCaps.TryGetValue( _perkID, out int cap ) ? cap : 0;
        }
    }
}
