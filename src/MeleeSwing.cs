using System;
using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// One melee swing in flight: opened by the skill at cast, left open for its tick window,
    /// read by the hit scan.
    /// </summary>
    public class MeleeSwing
    {
        /// <summary>
        /// The skill that opened the swing.
        /// </summary>
        public readonly Skill skill;
        /// <summary>
        /// The weapon in hand.
        /// </summary>
        public readonly WeaponInfo weapon;
        /// <summary>
        /// The first tick of the swing.
        /// </summary>
        public readonly int startTick;
        /// <summary>
        /// The last tick whose scan counts.
        /// </summary>
        public readonly int endTick;
        /// <summary>
        /// The damage each hit deals.
        /// </summary>
        public readonly LedgerResult damage;
        /// <summary>
        /// Statuses the swing applies, the same ones on every victim.
        /// </summary>
        public readonly List<StatusApplication> statuses;
        /// <summary>
        /// What one struck unit's hit is worth in XP.
        /// </summary>
        public readonly float totalDamage;

        /// <summary>
        /// Ids struck so far; they live as long as the swing, not for one tick.
        /// </summary>
        private readonly HashSet<uint> struck = new HashSet<uint>();

        public MeleeSwing( Skill _skill, WeaponInfo _weapon, int _startTick, int _endTick, LedgerResult _damage,
            List<StatusApplication> _statuses, float _totalDamage )
        {
            skill = _skill;
            weapon = _weapon;
            startTick = _startTick;
            endTick = _endTick;
            damage = _damage;
            statuses = _statuses ?? new List<StatusApplication>();
            totalDamage = _totalDamage;
        }

        /// <summary>
        /// Whether the window is still open.
        /// </summary>
        public bool IsOpen( int _tick )
        {
            // endTick is inclusive; no lower bound is checked, so a tick before startTick also
            // counts as open.
            return _tick <= endTick;
        }

        /// <summary>
        /// The eligible candidates not struck yet by this swing, each admitted once for the
        /// whole swing, sorted by id.
        /// </summary>
        public List<T> Admit<T>( IEnumerable<T> _candidates, Func<T,uint> _id, Func<T,bool> _eligible )
        {
            List<T> admitted = new List<T>();

            foreach ( T candidate in _candidates )
            {
                // Eligibility is checked first, so an ineligible unit does not use up its id and
                // can still be struck later in the swing.
                if ( _eligible( candidate ) && struck.Add( _id( candidate ) ) )
                {
                    admitted.Add( candidate );
                }
            }

            // Sorted by id so that later steps run in the same order whatever order the physics
            // query returned.
            admitted.Sort( ( a, b ) => _id( a ).CompareTo( _id( b ) ) );
            return admitted;
        }
    }
}
