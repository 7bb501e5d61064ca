using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The pure weapon buff formulas: the axis constants and the buff arithmetic.
    /// </summary>
    public static class WeaponBuffMath
    {
        /// <summary>
        /// The lowest step on the weapon axis.
        /// </summary>
        public const int AXIS_MIN = -6;

        /// <summary>
        /// The highest step on the weapon axis.
        /// </summary>
        public const int AXIS_MAX = 6;

        /// <summary>
        /// AXIS_MAX - AXIS_MIN + 1.
        /// </summary>
        public const int RECORD_SIZE = 13;

        /// <summary>
        /// The buff's base mana.
        /// </summary>
        public const float MANA_BASE = 10.0f;

        /// <summary>
        /// Axis step -> record index, 0..12, or -1 out of range.
        /// </summary>
        public static int Index( int _axisStep )
        {
            if ( _axisStep < AXIS_MIN || _axisStep > AXIS_MAX ) { return -1; }

            // Example: step -6 gives 0, 0 gives 6 and 6 gives 12, so it fits a 13-slot record.
            return _axisStep - AXIS_MIN;
        }

        /// <summary>
        /// The mana an unenchanted weapon buff costs at the given element and temperature
        /// levels.
        /// </summary>
        public static float ManaCost( int _elementLevel, int _temperatureLevel )
        {
            // Always priced with ElementType.None, whatever element the buff will have.
            return SkillLedgers.WeaponBuffMana( _elementLevel, _temperatureLevel, ElementType.None ).rawTotal;
        }

        /// <summary>
        /// The element's melee bonus applied to a damage value; without element properties the
        /// damage is unchanged.
        /// </summary>
        public static float ApplyBonus( float _damage, ElementType _element )
        {
            ElementProperties process = ElementProperties.GetElement( _element );

            // Example: 10 damage with a meleeBonus of 0.25 gives 12.5.
            if ( process != null ) { return _damage * ( 1.0f + process.meleeBonus ); }

            return _damage;
        }

        /// <summary>
        /// The multiplicative factor of the element's melee bonus: 1 + the bonus, or 1 without
        /// element properties.
        /// </summary>
        public static float BonusFactor( ElementType _element )
        {
            ElementProperties process = ElementProperties.GetElement( _element );

            if ( process != null ) { return 1.0f + process.meleeBonus; }

            return 1.0f;
        }
    }
}
