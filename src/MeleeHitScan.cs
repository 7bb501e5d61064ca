/*
 * Each tick, walks every unit with a swing, closes swings past their window, and otherwise
 * overlaps each weapon's impact volumes to collect touched units. The swing admits each eligible
 * unit once, a hit effect is queued per victim, then the attack skill grants XP and pays for the
 * hit. The overlap buffer and touched list are static and reused by every scan, so one scan must
 * finish before the next starts.
 */
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Who a swinging weapon touches, tick by tick. The scan only queues skill effects.
    /// </summary>
    public static class MeleeHitScan
    {
        /// <summary>
        /// The size of the overlap query's buffer.
        /// </summary>
        private const int BUFFER_SIZE = 32;

        /// <summary>
        /// An overlap query reports at most 32 colliders; any beyond that in one shape are dropped
        /// for that query.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[ BUFFER_SIZE ];
        /// <summary>
        /// The same unit can be added several times through several colliders or volumes; Admit
        /// drops the repeats.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnitBase> touched = new System.Collections.Generic.List<UnitBase>();

        /// <summary>
        /// Scans every unit in the world with an open swing.
        /// </summary>
        public static void Tick( int _tick )
        {
            var units = UnitBase.AllUnits;

            for ( int index = 0; index < units.Count; index += 1 )
            {
                UnitBase unit = units[ index ];

                if ( unit != null && unit.InWorld && unit.activeSwing != null )
                {
                    Scan( unit, _tick );
                }
            }
        }

        private static void Scan( UnitBase _caster, int _tick )
        {
            MeleeSwing swing = _caster.activeSwing;

            // Only the end tick is checked, so scans run through endTick inclusive; the tick
            // after, XP is expired and the swing closed instead.
            if ( !swing.IsOpen( _tick ) )
            {
                ( swing.skill as SkillDefintion_WeaponAttack.Skill_WeaponAttack )?.ExpireSwingXp();
                _caster.CloseSwing();
                return;
            }

            // Every unit inside any impact volume of any of the caster's weapons.
            touched.Clear();

            foreach ( Weapon weapon in _caster.GetWeaponInstances() )
            {
                if ( weapon == null )
                {
                    continue;
                }

                foreach ( Collider collider in weapon.impactVolumes )
                {
                    if ( !ImpactShape.TryFromCollider( collider, out ImpactShape shape ) )
                    {
                        continue;
                    }

                    int hits = shape.Overlap( buffer, Physics.AllLayers );

                    for ( int index = 0; index < hits; index += 1 )
                    {
                        // A collider on a child object resolves to the unit above it; colliders
                        // with no unit are ignored.
                        UnitBase unit = buffer[ index ].GetComponentInParent<UnitBase>();

                        if ( unit != null )
                        {
                            touched.Add( unit );
                        }
                    }
                }
            }

            if ( touched.Count == 0 )
            {
                return;
            }

            // Admit excludes the caster, units out of world or dead, and anyone struck earlier in
            // this swing, then sorts by raw network id.
            var victims = swing.Admit( touched, _unit => _unit.Object.Id.Raw,
                _unit => _unit != _caster && _unit.InWorld && _unit.IsAlive() );

            if ( victims.Count == 0 )
            {
                return;
            }

            // XP is granted once for the batch as totalDamage times victim count: 20 per hit and 3
            // victims gives 60.
            foreach ( UnitBase victim in victims )
            {
                GameMode.QueueTickAction( victim, SkillEffect.OfHit( _caster, swing.damage, swing.statuses ), _caster.Object.InputAuthority, 1 );
            }

            ( swing.skill as SkillDefintion_WeaponAttack.Skill_WeaponAttack )?.GrantHitXP( _caster, swing.weapon, swing.totalDamage * victims.Count );

            ( swing.skill as SkillDefintion_WeaponAttack.Skill_WeaponAttack )?.PaySwingHit( _caster );
        }
    }
}
