using System.Collections.Generic;

namespace chronicle
{
    /// <summary>Pure target choice. Entries may arrive in any order; one per player.</summary>
    public static class TargetSelection
    {
        public const float SWITCH_RATIO = 0.7f;
        public const float AGGRO_SECONDS = 3f;

        /// <summary>Returns a player id, or -1 when none is alive. A recent attacker
        /// wins; otherwise a current target must be beaten by 30% by the nearest.</summary>
        public static int Pick(IReadOnlyList<TargetCandidate> _candidates, int _currentId,
                               int _lastAttackerId, float _secondsSinceHit)
        {
            if (_candidates == null) return -1;

            bool _anyAlive = false;
            TargetCandidate _nearestAlive = default;
            bool _currentAlive = false;
            TargetCandidate _current = default;
            bool _attackerAlive = false;

            for (int _i = 0; _i < _candidates.Count; _i++)
            {
                TargetCandidate _c = _candidates[_i];
                if (!_c.alive) continue;
                // Strict comparison means the first entry wins a tie in distance, so the result
                // depends on input order in that case.
                if (!_anyAlive || _c.distance < _nearestAlive.distance)
                {
                    _nearestAlive = _c;
                    _anyAlive = true;
                }
                if (_c.id == _currentId)
                {
                    _current = _c;
                    _currentAlive = true;
                }
                if (_c.id == _lastAttackerId)
                {
                    _attackerAlive = true;
                }
            }

            if (!_anyAlive) return -1;

            // Retaliate before chasing: the attacker holds aim for AGGRO_SECONDS.
            if (_attackerAlive && _secondsSinceHit < AGGRO_SECONDS)
            {
                // A recent attacker is returned only if it is alive and in the list; otherwise the
                // current and nearest checks apply.
                return _lastAttackerId;
            }
            // The current target is kept unless the nearest is closer than 70% of its distance.
            // For example, a current target at 10 m is kept until someone is nearer than 7 m.
            if (_currentAlive && _nearestAlive.distance >= _current.distance * SWITCH_RATIO)
            {
                return _current.id;
            }
            return _nearestAlive.id;
        }
    }
}
