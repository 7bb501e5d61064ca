using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// the pure transition function behind UnitEnemy
    /// it reads only its arguments -- no time, no rng, no statics -- which keeps it deterministic and testable
    /// without Unity objects
    /// </summary>
    public static class EnemyFsm
    {
        public const float SPAWN_SECONDS = 1f;
        // engage holds until the target is a quarter past engage range, so a boundary straddle cannot flicker
        // between chase and engage
        public const float DISENGAGE_FACTOR = 1.25f;

        /// <summary>
        /// the next state given the current one and one tick of inputs
        /// priority order within a tick: death, then gate, then spawn and evade finishing their own course, and
        /// only then the evade request
        /// </summary>
        public static EnemyState Next(in FsmInput _i)
        {
            // a death input wins over every other input, gating included.
            if (_i.dead) { return EnemyState.Dead; }
            if (_i.state == EnemyState.Dead) { return EnemyState.Dead; } // terminal
            if (_i.gated) { return EnemyState.Gated; }
            // leaving Gated returns to the remembered state only when it is Chase, Engage or
            // Acquire, and otherwise to Acquire.
            if (_i.state == EnemyState.Gated) { return Resume(_i.resumeState); }

            switch (_i.state)
            {
                case EnemyState.Spawn:
                    // never hostile right after spawning
                    return _i.stateElapsed >= SPAWN_SECONDS ? EnemyState.Acquire : EnemyState.Spawn;
                case EnemyState.Evade:
                    return _i.evadeDone ? Resume(_i.resumeState) : EnemyState.Evade;
            }

            // evade requests are honoured only from Chase or Engage. Acquire ignores them.
            if ((_i.state == EnemyState.Chase || _i.state == EnemyState.Engage) && _i.evadeRequested)
            { return EnemyState.Evade; }

            switch (_i.state)
            {
                case EnemyState.Acquire:
                    return _i.hasTarget ? EnemyState.Chase : EnemyState.Acquire;
                case EnemyState.Chase:
                    return !_i.hasTarget ? EnemyState.Acquire
                        : (_i.distance <= _i.engageRange && _i.lineOfSight ? EnemyState.Engage : EnemyState.Chase);
                case EnemyState.Engage:
                    return !_i.hasTarget ? EnemyState.Acquire
                        : (_i.distance > _i.engageRange * DISENGAGE_FACTOR || !_i.lineOfSight ? EnemyState.Chase : EnemyState.Engage);
                default: // any other state holds
                    return _i.state;
            }
        }

        /// <summary>
        /// these three states are resumable, and anything else restarts target acquisition.
        /// </summary>
        private static EnemyState Resume(EnemyState _s)
        {
            switch (_s)
            {
                case EnemyState.Chase:
                case EnemyState.Engage:
                case EnemyState.Acquire:
                    return _s;
                default:
                    return EnemyState.Acquire;
            }
        }
    }
}
