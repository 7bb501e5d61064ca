/*
 * Holds per-dexterity speed and stamina factors and the experience complexity and share for weapon
 * attacks.
 */
namespace chronicle
{
    public static class WeaponAttackBalance
    {
        public const float SPEED_PER_DEXTERITY = 0.05f;
        public const float STAMINA_PER_DEXTERITY = 0.05f;
        public const float XP_COMPLEXITY = 10f;
        public const float XP_SHARE_DEXTERITY = 0.25f;
    }
}
