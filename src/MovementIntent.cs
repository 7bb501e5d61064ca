using UnityEngine;

namespace chronicle
{
    // The per-tick movement intention: whether to run (optional), whether to jump, and the
    // direction of movement.
    public readonly struct MovementIntent
    {
        /// <summary>
        /// Null means the intent makes no claim about running, unlike an explicit false.
        /// </summary>
        public readonly bool? run;
        public readonly bool jump;
        public readonly Vector2 direction;
        public MovementIntent(bool? _run, bool _jump, Vector2 _direction) { run = _run; jump = _jump; direction = _direction; }
    }
}
