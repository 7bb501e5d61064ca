using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The pure weapon-attack formulas: every input is a plain value, so they can be tested as
    /// pure functions. The results are ledgers; the float variants return their raw total.
    /// </summary>
    public static class WeaponAttackMath {
        /// <summary>
        /// Swings get faster with dexterity: +5% per point above 1.
        /// </summary>
        public const float SPEED_PER_DEXTERITY = 0.05f;

        /// <summary>
        /// The stamina percentage added per point of dexterity above 1.
        /// </summary>
        public const float STAMINA_PER_DEXTERITY = 0.05f;

        /// <summary>
        /// The speed factor: 1.0 at dexterity 1 or less, 1.05 at 2, … , 1.5 at 11.
        /// </summary>
        public static float DexterityFactor( int _dexterity )
        {
            // Example: dexterity 5 gives 1 + 0.05 × 4 = 1.2.
            return 1.0f + SPEED_PER_DEXTERITY * Mathf.Max( 0, _dexterity - 1 );
        }

        /// <summary>
        /// The stamina factor: 1.0 at dexterity 1 or less, 1.05 at 2, … , 1.5 at 11.
        /// </summary>
        public static float StaminaFactor( int _dexterity )
        {
            return 1.0f + STAMINA_PER_DEXTERITY * Mathf.Max( 0, _dexterity - 1 );
        }

        /// <summary>
        /// Attack duration: the weapon's base duration, shortened by dexterity.
        /// </summary>
        public static float Duration( WeaponInfo _weapon, bool _heavy, int _dexterity )
        {
            return DurationLedger( _weapon, _heavy, _dexterity ).rawTotal;
        }

        /// <summary>
        /// Stamina cost: the weapon's base cost, adjusted for dexterity.
        /// </summary>
        public static float Stamina( WeaponInfo _weapon, bool _heavy, int _dexterity )
        {
            return StaminaLedger( _weapon, _heavy, _dexterity ).rawTotal;
        }

        /// <summary>
        /// The animator's playback speed for an attack: clip length / duration, or 1 when the
        /// duration is (nearly) zero.
        /// </summary>
        public static float AttackSpeed( float _clipLength, float _duration )
        {
            // Keeps a near-zero duration from giving an enormous or infinite playback speed.
            // Example: clip 1.0 over duration 0.5 plays at 2.0.
            if ( _duration <= 0.0001f ) { return 1.0f; }

            return _clipLength / _duration;
        }

        /// <summary>
        /// How long the hands stay busy after an attack, derived from its duration.
        /// </summary>
        public static float GlobalCooldown( WeaponInfo _weapon, bool _heavy, int _dexterity )
        {
            return GlobalCooldownLedger( DurationLedger( _weapon, _heavy, _dexterity ) ).rawTotal;
        }

        /// <summary>
        /// The duration of one attack as a ledger: the weapon's base duration divided by the
        /// dexterity factor.
        /// </summary>
        public static Ledger DurationLedger( WeaponInfo _weapon, bool _heavy, int _dexterity )
        {
            // The duration is divided by the dexterity factor. Example: 0.91 heavy at dexterity 11
            // gives 0.91 / 1.5 ≈ 0.607.
            return Ledger.Duration( _heavy ? _weapon.heavyDuration : _weapon.lightDuration )
                .AddPercent( LedgerTag.Swing, 1.0f )
                .Multiply( 1.0f / DexterityFactor( _dexterity ) );
        }

        /// <summary>
        /// The stamina one attack costs as a ledger: the weapon's base cost plus a percentage
        /// for each point of dexterity above 1.
        /// </summary>
        public static Ledger StaminaLedger( WeaponInfo _weapon, bool _heavy, int _dexterity )
        {
            Ledger ledger = Ledger.Stamina( _heavy ? _weapon.heavyStamina : _weapon.lightStamina )
                .AddPercent( LedgerTag.Weight, 1.0f );

            // Dexterity 1 or below adds no entry. The percent entry matches StaminaFactor, so
            // dexterity 5 on a 5-stamina light attack adds 20%.
            if ( _dexterity > 1 )
            {
                ledger.AddPercent( LedgerTag.Swing, STAMINA_PER_DEXTERITY * ( _dexterity - 1 ) );
            }

            return ledger;
        }

        /// <summary>
        /// The global cooldown as a ledger, built from the duration's raw total.
        /// </summary>
        public static Ledger GlobalCooldownLedger( Ledger _duration )
        {
            // Only the duration's raw total carries over, not its entries.
            return Ledger.GlobalCooldown( _duration.rawTotal )
                .AddPercent( LedgerTag.Swing, 1.0f );
        }

        /// <summary>
        /// The weapon's base damage for a light or heavy attack, before mitigation.
        /// </summary>
        public static float Damage( WeaponInfo _weapon, bool _heavy )
        {
            return _heavy ? _weapon.heavyDamage : _weapon.lightDamage;
        }

        /// <summary>
        /// <see cref="Damage"/> as a ledger, tagged by the weapon's damage type and multiplied by
        /// the buff element's melee bonus.
        /// </summary>
        public static Ledger DamageLedger( WeaponInfo _weapon, bool _heavy, ElementType _buffElement = ElementType.None )
        {
            // The bonus multiplies under the same tag as the base, so the damage ledger keeps it
            // by damage type.
            LedgerTag tag = DamageLedgers.TagOf( _weapon.damageType );

            return Ledger.Damage( Damage( _weapon, _heavy ) )
                .AddPercent( tag, 1.0f )
                .Multiply( tag, WeaponBuffMath.BonusFactor( _buffElement ) );
        }
    }
}
