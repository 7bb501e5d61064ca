namespace chronicle
{
    /// <summary>
    /// Resolves a networked weapon buff into its element, temperature and status through the
    /// skill parameters; while the perk definitions are not loaded every buff resolves to none.
    /// </summary>
    public static class WeaponBuffResolver
    {
        private static bool Ready() {
            return PerkDefinition.gamePerkDefinitionsDict != null && PerkDefinition.gamePerkDefinitionsDict.Count > 0;
        }

        /// <summary>
        /// The buff's element at the recorded level - None for an empty buff or while not ready.
        /// </summary>
        public static ElementType Element(WeaponBuffNetworked _buff)
        {
            // The element is computed from the level through a skill parameter; the stored level
            // is not the element itself.
            if (!Ready() || _buff.IsEmpty) { return ElementType.None; }

            return (ElementType) (int) GameMode_withChronicle.makeSkillParam_Water( 1 )
                .CalculateValue( _buff.elementLevel );
        }

        /// <summary>
        /// The buff's temperature at the recorded level - negative cold, positive hot,
        /// zero for none or while not ready.
        /// </summary>
        public static float Temperature( WeaponBuffNetworked _buff )
        {
            // Level 0 returns 0 without evaluating the parameter.
            if ( !Ready() || _buff.IsEmpty || _buff.temperatureLevel == 0 ) { return 0.0f; }

            return GameMode_withChronicle.makeSkillParam_Fire( 2 )
                .CalculateValue( _buff.temperatureLevel );
        }

        /// <summary>
        /// The status the buff applies, built from the temperature level, the element's group
        /// and the temperature; the empty application when there is none.
        /// </summary>
        public static StatusApplication Status(WeaponBuffNetworked _buff)
        {
            if (!Ready()) { return new StatusApplication(); }

            ElementProperties element = ElementProperties.GetElement( Element( _buff ) );

            // A buff with an element but temperature level 0 applies no status.
            if ( element == null || _buff.temperatureLevel == 0 ) { return new StatusApplication(); }

            return ThermalMath.BuildWeapon( _buff.temperatureLevel, element.group, Temperature( _buff ) );
        }
    }
}
