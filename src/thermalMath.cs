using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Pure thermal math: how an item's heat activation produces a collision
    /// status, and the effect magnitudes as power ramps.
    /// </summary>
    public static class ThermalMath
    {
        /// <summary>Shape heat ratios; &lt;1 lowers effective heat.</summary>
        public const float SHAPE_HEAT_ORB = 2.0f;
        /// <summary>
        /// A thorn carries about two thirds of the temperature as power.
        /// </summary>
        public const float SHAPE_HEAT_THORN = 0.67f;
        public const float SHAPE_HEAT_WALL = 1.00f;
        public const float SHAPE_HEAT_WEAPON = 1.00f;
        /// <summary>The reference size the weapon path is pinned to.</summary>
        const float SIZE_REFERENCE = 35f;

        // Duration buckets: 1 second = 60 ticks
        public const int TICKS_PER_SECOND = 60;
        public const int BURN_DURATION_TICKS = 240;
        public const int CHILL_DURATION_TICKS = 180;
        public const int HOTMETAL_DURATION_TICKS = 300;

        public const float DOT_PULSE_SECONDS = 3f;

        // Burn total damage ramps 4 -> 40 over power [0, 2857.1428]
        public const float BURN_TOTAL_MIN = 4;
        public const float BURN_TOTAL_MAX = 40;

        // HotMetal totals; the stun cadence ramps 120 -> 36 ticks
        public const float HOTMETAL_TOTAL_MIN = 4;
        public const float HOTMETAL_TOTAL_MAX = 40;
        /// <summary>
        /// Power at or above this gives maximum magnitudes; the clamp in Build caps it.
        /// </summary>
        const float POWER_MAX = 2857.1428f;

        // Chill: speed share per power point, capped at 0.5
        const float CHILL_SHARE_PER_POWER = 0.05f;
        public const float CHILL_SHARE_CAP = 0.5f;

        public const int HOTMETAL_CADENCE_FLOOR_TICKS = 36;
        const int HOTMETAL_CADENCE_BASE_TICKS = 120;
        const int HOTMETAL_STUN_TICKS = 15;

		/// <summary>
		/// Size/shape-modified heat power: |temperature| x (size / reference size) x shape ratio.
		/// At the reference size and ratio 1.0, power == |temperature|.
		/// </summary>
		public static float ThermalPower(float _temperature, float _size, float _shapeHeatRatio)
			=> Mathf.Abs(_temperature) * (_size / SIZE_REFERENCE) * _shapeHeatRatio;

        /// <summary>
        /// Which effect a heat activation produces: level 0 yields nothing, a
        /// negative level yields Chill, a positive level yields Burn — or Hot Metal
        /// for the Metal group.
        /// </summary>
        public static StatusID SelectEffect(int _temperatureLevel, ElementGroup _group)
        {
            if (_temperatureLevel == 0)
                return StatusID.None;

            if (_temperatureLevel < 0)
                return StatusID.Chill;

            return _group == ElementGroup.Metal ? StatusID.HotMetal : StatusID.Burn;
        }

        /// <summary>
        /// Builds the collision status for a temperature level, element group
        /// and heat power.
        /// </summary>
        public static StatusApplication Build(int _temperatureLevel, ElementGroup _group, float _power)
        {
            var _id = SelectEffect(_temperatureLevel, _group);
            var _app = new StatusApplication { defId = (byte)_id };

            switch (_id)
            {
                case StatusID.Burn:
                {
                    _app.durationTicks = BURN_DURATION_TICKS;
                    float _total = Mathf.Lerp(BURN_TOTAL_MIN, BURN_TOTAL_MAX,
                        Mathf.Clamp01(_power / POWER_MAX));
                    // v0: per-pulse damage = total / (240 / 60) = total / 4
                    _app.v0 = _total / (BURN_DURATION_TICKS / TICKS_PER_SECOND);
                    break;
                }
                case StatusID.Chill:
                {
                    // v0: speed share 0.05 per power point, capped 0.5
                    _app.durationTicks = CHILL_DURATION_TICKS;
                    // The cap is reached at power 10, far below POWER_MAX, so chill saturates
                    // early.
                    _app.v0 = Mathf.Clamp(_power * CHILL_SHARE_PER_POWER, 0f, CHILL_SHARE_CAP);
                    break;
                }
                case StatusID.HotMetal:
                {
                    _app.durationTicks = HOTMETAL_DURATION_TICKS;
                    float _norm = Mathf.Clamp01(_power / POWER_MAX);
                    float _total = Mathf.Lerp(HOTMETAL_TOTAL_MIN, HOTMETAL_TOTAL_MAX, _norm);
                    // v0: DoT total / (300 / 60) = total / 5; v1: cadence 120 -> 36
                    // ticks; v2: stun duration
                    _app.v0 = _total / (HOTMETAL_DURATION_TICKS / TICKS_PER_SECOND);
                    // Higher power shortens the cadence: half power gives 120 + (36-120)*0.5 = 78
                    // ticks between stuns.
                    _app.v1 = Mathf.Lerp(HOTMETAL_CADENCE_BASE_TICKS, HOTMETAL_CADENCE_FLOOR_TICKS, _norm);
                    _app.v2 = HOTMETAL_STUN_TICKS;
                    break;
                }
            }

            // For level 0 this carries StatusID.None with no duration or values.
            return _app;
        }

        /// <summary>
        /// Weapon-collision convenience: size is pinned to SIZE_REFERENCE and shape
        /// to 1.0, so power == |temperature|.
        /// </summary>
        public static StatusApplication BuildWeapon(int _temperatureLevel, ElementGroup _group, float _temperature)
            => Build(_temperatureLevel, _group, ThermalPower(_temperature, SIZE_REFERENCE, 1f));
    }
}
