/*
 * Holds fixed tuning numbers for the thorn ability, covering cooldown per level and experience
 * complexity and shares.
 */
namespace chronicle
{
    public static class ThornBalance
    {
        public const float GLOBAL_COOLDOWN_PER_LEVEL = 0.025f;
        public const float XP_COMPLEXITY = 22f;
        public const float XP_SHARE_TEMPERATURE = 0.5f;
        public const float XP_SHARE_MATERIAL = 0.3f;
        public const float XP_SHARE_FORCE = 0.3f;
    }
}
