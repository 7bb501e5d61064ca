/*
 * Holds a per-point speed factor and a base value for wisdom.
 */
namespace chronicle
{
    public static class WisdomBalance
    {
        public const float SPEED_PER_POINT = 0.0025f;
        public const float BASE_VALUE = 10f;
    }
}
