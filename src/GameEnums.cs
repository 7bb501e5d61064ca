/*
 * Declares the game-wide enumerations for skill tree visibility, unit stat kinds, unlock kinds,
 * version check results, weapon damage kinds and the actions that trigger experience.
 */
namespace chronicle
{

    public enum TreeVisibility
    {
        Hidden,
        Next,
        All,
    }

    public enum UnitBaseStatType
    {
        Unknowns,
        Health,
        HealthReg,
        Mana,
        ManaReg,
        Stamina,
        StaminaReg,
        Speed_Walk,
        Speed_Run,
        Speed_Rotate,
        Element_FirePlus,
        Element_FireMinus,
        Element_Earth,
        Element_Wind,
        Element_Water,
        Resistance_Physical,
        Resistance_Heat,
        Resistance_Cold,
    }

    public enum UnlockKind
    {
        Perk,
        Skill,
        Slot,
    }

    /// <summary>
    /// The byte backing keeps each value to a single byte wherever it is stored.
    /// </summary>
    public enum VersionChange : byte
    {
        None,
        BecameWrong,
        Recovered,
    }

    public enum VersionVerdict : byte
    {
        Checking,
        Ok,
        Outdated,
    }

    /// <summary>
    /// Numbering starts at 2, so default(WeaponDamageType) is 0 and matches none of the named
    /// members.
    /// </summary>
    public enum WeaponDamageType
    {
        Piercing = 2,
        Slashing = 3,
        Blunt = 4,
    }

    public enum XpTrigger
    {
        None,
        Cast,
        EnemyHit,
        Moved,
        Absorb,
    }
}
