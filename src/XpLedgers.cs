using static chronicle.LedgerTag;

namespace chronicle
{
    // The XP formulas of the casts and actions as ledgers, paid into each
    // caster's wallet through XpPayout.
    public static class XpLedgers
    {
        // --- shared lines ------------------------------------------------

        // The caster's budget lines: spellcasting grows mana and
        // concentration.
        public static Ledger ManaLines( Ledger _xp )
        {
            // Mana pays the full base, Concentration half; every ledger that starts from ManaLines
            // carries both lines before its own.
            return _xp.AddPercent( Mana, 1f ).AddPercent( Concentration, 0.5f );
        }

        // The stamina lines of ManaLines - for the on-foot actions.
        public static Ledger StaminaLines( Ledger _xp )
        {
            // Same split as ManaLines on the stamina side: Stamina at the full base, Endurance at
            // half.
            return _xp.AddPercent( Stamina, 1f ).AddPercent( Endurance, 0.5f );
        }

        // --- shapes and walls --------------------------------------------

        // An orb pays per enemy hit.
        public static Ledger Orb( float _sizeUse, float _materialUse, float _forceUse, int _temperatureLevel, float _temperatureUse )
        {
            // Complexity 22 with shares 0.5 temperature, 0.3 material and 0.3 force; Thorn passes
            // the same numbers, so a change here does not carry over to it.
            return CreateShape( 22f, 0.5f, 0.3f, 0.3f, _sizeUse, _materialUse, _forceUse, _temperatureLevel, _temperatureUse );
        }

        // A thorn: the orb's shape and constants, paid per enemy hit.
        public static Ledger Thorn( float _sizeUse, float _materialUse, float _forceUse, int _temperatureLevel, float _temperatureUse )
        {
            return CreateShape( 22f, 0.5f, 0.3f, 0.3f, _sizeUse, _materialUse, _forceUse, _temperatureLevel, _temperatureUse );
        }

        // The lines a shape adds: intelligence over the averaged uses, the
        // temperature element when present and the material both scaled by
        // size, and force.
        static Ledger CreateShape( float _complexity, float _shareTemperature, float _shareMaterial, float _shareForce, float _sizeUse, float _materialUse, float _forceUse, int _temperatureLevel, float _temperatureUse )
        {
            // The budget lines sit on the raw complexity and are never scaled by size; only the
            // water and temperature lines are.
            var xp   = ManaLines( Ledger.Xp( _complexity ) );
            // Size 0 gives 1, size 0.5 gives 1.25, size 1 gives 1.5.
            var size = XpUse.SizeMultiplier( _sizeUse );

            // The intelligence average always counts the temperature use, even with no temperature
            // element. For example, uses 0, 1 and 0.5 average to 0.5.
            xp.AddPercent( Intelligence, 0.2f, XpUse.Average( _temperatureUse, _materialUse, _forceUse ) );

            // Level 0 means no element, so no temperature line is added at all; only the
            // intelligence average still reads its use.
            if( _temperatureLevel != 0 )
            {
                var temperature = LedgerTags.OfTemperature( _temperatureLevel );
                xp.AddPercent( temperature, _shareTemperature, _temperatureUse ).Multiply( temperature, size );
            }

            // Material always pays into Water and force into Earth; force is not scaled by size.
            xp.AddPercent( Water, _shareMaterial, _materialUse ).Multiply( Water, size );
            xp.AddPercent( Earth, _shareForce, _forceUse );

            // Shapes pay per enemy hit, so a missed orb or thorn earns nothing.
            return xp.On( XpTrigger.EnemyHit );
        }

        // A wall pays when cast: material and temperature scaled by size,
        // no intelligence line.
        public static Ledger Wall( float _sizeUse, float _materialUse, int _temperatureLevel, float _temperatureUse )
        {
            // A wall has half the orb's complexity and no force or intelligence line.
            var xp   = ManaLines( Ledger.Xp( 11f ) );
            var size = XpUse.SizeMultiplier( _sizeUse );

            // Unlike a shape, the wall adds the material line before the temperature line.
            xp.AddPercent( Water, 0.3f, _materialUse ).Multiply( Water, size );

            if( _temperatureLevel != 0 )
            {
                var temperature = LedgerTags.OfTemperature( _temperatureLevel );
                xp.AddPercent( temperature, 0.5f, _temperatureUse ).Multiply( temperature, size );
            }

            return xp.On( XpTrigger.Cast );
        }

        // The wall's lines without size, plus the intelligence average.
        public static Ledger WeaponBuff( float _materialUse, int _temperatureLevel, float _temperatureUse )
        {
            // No size multiplier here: the buff has no size use.
            var xp = ManaLines( Ledger.Xp( 11f ) );
            xp.AddPercent( Intelligence, 0.2f, XpUse.Average( _materialUse, _temperatureUse ) );
            xp.AddPercent( Water, 0.3f, _materialUse );

            if( _temperatureLevel != 0 )
                xp.AddPercent( LedgerTags.OfTemperature( _temperatureLevel ), 0.5f, _temperatureUse );

            return xp.On( XpTrigger.Cast );
        }

        // --- the skill-line actions ---------------------------------------

        // The ground dash works the legs - Stamina - the air dash the
        // Mana.
        public static Ledger Dash( float _dashUse )
        {
            // Complexity 10 with a 0.1 Dash share, paid once per cast.
            return StaminaLines( Ledger.Xp( 10f ) )
                .AddPercent( LedgerTag.Dash, 0.1f, _dashUse )
                .On( XpTrigger.Cast );
        }

        public static Ledger AirDash( float _airDashUse )
        {
            // Same numbers as Dash, but it pays into the Mana and Concentration lines instead of
            // Stamina.
            return ManaLines( Ledger.Xp( 10f ) )
                .AddPercent( LedgerTag.AirDash, 0.1f, _airDashUse )
                .On( XpTrigger.Cast );
        }

        // The swing's Dexterity, paid per enemy hit.
        public static Ledger WeaponAttack( float _dexterityUse )
        {
            // Dexterity share 0.25, paid only per enemy hit.
            return StaminaLines( Ledger.Xp( 10f ) )
                .AddPercent( Dexterity, 0.25f, _dexterityUse )
                .On( XpTrigger.EnemyHit );
        }

        // The telekinesis family: telekinesis and wind lines over the
        // moved mass.

        public static Ledger Levitate( float _massUse )
        {
            // Levitate, Pull and Orbit differ only in complexity; none adds intelligence.
            return Telekinesis( 5f, _intelligence: false, _massUse );
        }

        // Hunter and Marksman grow only when the push hits its mark.
        public static Ledger Push( float _massUse, bool _atMark = false )
        {
            // With _atMark false the Hunter and Marksman lines are added at 0 use, so they pay
            // nothing.
            return Telekinesis( 10f, _intelligence: true, _massUse )
                .AddPercent( Hunter, 0.4f, _atMark ? 1f : 0f )
                .AddPercent( Marksman, 0.4f, _atMark ? 1f : 0f );
        }

        public static Ledger Pull( float _massUse )
        {
            return Telekinesis( 3f, _intelligence: false, _massUse );
        }

        public static Ledger Gather( float _massUse )
        {
            // Gatherer reads the same mass use as the telekinesis lines.
            return Telekinesis( 3f, _intelligence: false, _massUse )
                .AddPercent( Gatherer, 0.3f, _massUse );
        }

        public static Ledger Orbit( float _massUse )
        {
            return Telekinesis( 3f, _intelligence: false, _massUse );
        }

        static Ledger Telekinesis( float _complexity, bool _intelligence, float _massUse )
        {
            var xp = ManaLines( Ledger.Xp( _complexity ) );

            // Intelligence is added here without a use, unlike the shapes, which scale it by an
            // average.
            if( _intelligence )
                xp.AddPercent( LedgerTag.Intelligence, 0.2f );

            // Paid on XpTrigger.Moved. Telekinesis takes the full mass use and Wind 0.3 of it.
            return xp
                .AddPercent( LedgerTag.Telekinesis, 1f, _massUse )
                .AddPercent( LedgerTag.Wind, 0.3f, _massUse )
                .On( XpTrigger.Moved );
        }

        public static Ledger ManaShield( float _manaPaid, float _shieldUse )
        {
            // The base is the mana paid, floored at 0, so a negative payment cannot make a
            // negative base. For example, 12 mana paid gives base 12.
            return ManaLines( Ledger.Xp( UnityEngine.Mathf.Max( 0f, _manaPaid ) * 1f ) )
                .AddPercent( LedgerTag.ManaShield, 0.5f, _shieldUse )
                .On( XpTrigger.Absorb );
        }
    }
}
