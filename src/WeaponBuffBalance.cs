/*
 * Holds the weapon buff's base mana and experience figures. These are the same four values as the
 * wall's, but declared separately so each can change alone.
 */
namespace chronicle
{
    public static class WeaponBuffBalance
    {
        public const float MANA_BASE = 10f;
        public const float XP_COMPLEXITY = 11f;
        public const float XP_SHARE_MATERIAL = 0.3f;
        public const float XP_SHARE_TEMPERATURE = 0.5f;
    }
}
