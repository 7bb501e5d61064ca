namespace chronicle
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The targeting and state rules of the Telekinesis skill.
    /// </summary>
    public static class TelekinesisRules
    {
        /// <summary>States in which a thing is not free.</summary>
        public const InteractableState NOT_FREE = InteractableState.Held | InteractableState.Orbiting | InteractableState.InFlight;

        /// <summary>States in which a thing cannot be taken.</summary>
        public const InteractableState NOT_TAKEABLE = InteractableState.Force | InteractableState.Held | InteractableState.Orbiting | InteractableState.InFlight;

        /// <summary>Whether a thing is neither held, orbiting nor in flight.</summary>
        public static bool IsFree(InteractableState _state)
        {
            // Levitate and Force do not affect freedom; only Held, Orbiting and InFlight do.
            return (_state & NOT_FREE) == 0;
        }

        /// <summary>Whether a thing is free and not under a force.</summary>
        public static bool IsTakeable(InteractableState _state)
        {
            // This is stricter than IsFree: a thing under Force is free but cannot be taken.
            return (_state & NOT_TAKEABLE) == 0;
        }

        /// <summary>Whether a thing is levitating or held, so a push can fire it.</summary>
        public static bool IsFireable(InteractableState _state)
        {
            // Either flag is enough, and orbiting things are not counted as fireable here.
            return (_state & (InteractableState.Levitate | InteractableState.Held)) != 0;
        }

        /// <summary>Whether a thing's colliders stay on — off while orbiting or in flight.</summary>
        public static bool CollidersEnabled(InteractableState _state)
        {
            // Held and levitating things keep their colliders.
            return (_state & (InteractableState.Orbiting | InteractableState.InFlight)) == 0;
        }

        /// <summary>
        /// Whether a candidate can be pulled: interactable, allowing pulls, takeable, in range and
        /// within the mass bounds.
        /// </summary>
        public static bool IsPullable(in TelekinesisCandidate _c, float _range, float _maxMass, float _minMass = 0f)
        {
            // Both mass bounds are inclusive, and so is the range.
            return _c.isInteractable
                && _c.allowsPull
                && IsTakeable(_c.state)
                && _c.distance <= _range
                && _minMass <= _c.mass
                && _c.mass <= _maxMass;
        }

        /// <summary>Whether a free, not yet levitating thing light enough can be levitated.</summary>
        public static bool CanLevitate(bool _allowsLevitate, InteractableState _state, float _mass, float _maxMass)
        {
            // A thing already levitating cannot be levitated again, even when it is otherwise
            // free.
            return _allowsLevitate && (_state & InteractableState.Levitate) == 0 && IsFree(_state) && _mass <= _maxMass;
        }

        /// <summary>
        /// The first candidate along the ray, by distance — its index when pullable, otherwise -1.
        /// The caster and things that cannot be taken are looked through.
        /// </summary>
        public static int PickAlongRay(IReadOnlyList<TelekinesisCandidate> _byDistance, float _range, float _maxMass)
        {
            for (var i = 0; i < _byDistance.Count; i++)
            {
                var candidate = _byDistance[i];
                // The caster's own hit is skipped so that it never blocks the ray.
                if (candidate.isSelf)
                {
                    continue;
                }

                // Interactable things that are busy are looked through. A non-interactable hit is
                // not skipped here, so it stops the search below as a blocker.
                if (candidate.isInteractable && !IsTakeable(candidate.state))
                {
                    continue;
                }

                // Only the first remaining hit is judged. If it is not pullable, nothing behind it
                // is tried.
                return IsPullable(in candidate, _range, _maxMass) ? i : -1;
            }

            return -1;
        }

        /// <summary>
        /// The best pullable candidate within <paramref name="_radius"/> of the ray — the smallest
        /// offset, then the nearest. A candidate <paramref name="_visible"/> rejects hands over to the next.
        /// </summary>
        public static int PickNearRay(
            IReadOnlyList<TelekinesisCandidate> _candidates,
            float _radius,
            float _range,
            float _maxMass,
            Predicate<int> _visible
        )
        {
            // The candidate last refused by _visible. Each pass only looks at candidates ranked
            // after it.
            var rejected = -1;
            while (true)
            {
                var best = -1;
                for (var i = 0; i < _candidates.Count; i++)
                {
                    var candidate = _candidates[i];
                    if (candidate.isSelf || candidate.offset > _radius || !IsPullable(in candidate, _range, _maxMass))
                    {
                        continue;
                    }

                    if (rejected >= 0)
                    {
                        var last = _candidates[rejected];
                        // RanksBefore is a strict total order because of the index tiebreak. Each
                        // pass therefore moves strictly down the ranking, and the loop ends after
                        // at most one pass per candidate.
                        if (!RanksBefore(in last, rejected, in candidate, i))
                        {
                            continue;
                        }
                    }

                    if (best >= 0)
                    {
                        var current = _candidates[best];
                        if (!RanksBefore(in candidate, i, in current, best))
                        {
                            continue;
                        }
                    }

                    best = i;
                }

                if (best < 0)
                {
                    return -1;
                }

                // A null predicate accepts the first-ranked candidate without a visibility check.
                if (_visible == null || _visible(best))
                {
                    return best;
                }

                rejected = best;
            }
        }

        /// <summary>
        /// The first candidate along the ray when it lies past <paramref name="_range"/> and is
        /// pullable within <paramref name="_probe"/>; otherwise -1.
        /// </summary>
        public static int PickBeyondReach(IReadOnlyList<TelekinesisCandidate> _byDistance, float _range, float _probe, float _maxMass)
        {
            for (var i = 0; i < _byDistance.Count; i++)
            {
                var candidate = _byDistance[i];
                if (candidate.isSelf)
                {
                    continue;
                }

                if (candidate.isInteractable && !IsTakeable(candidate.state))
                {
                    continue;
                }

                // The range test is strict here, while IsPullable checks against _probe. Something
                // within reach therefore returns -1, and PickAlongRay handles that case instead.
                return candidate.distance > _range && IsPullable(in candidate, _probe, _maxMass) ? i : -1;
            }

            return -1;
        }

        /// <summary>
        /// The ordering is smallest offset, then nearest distance, then lowest index, so equal
        /// candidates still have a fixed order.
        /// </summary>
        private static bool RanksBefore(in TelekinesisCandidate _a, int _ia, in TelekinesisCandidate _b, int _ib)
        {
            if (_a.offset != _b.offset)
            {
                return _a.offset < _b.offset;
            }

            if (_a.distance != _b.distance)
            {
                return _a.distance < _b.distance;
            }

            return _ia < _ib;
        }

        /// <summary>
        /// The first unit along the ray within <paramref name="_range"/>; -1 when a takeable thing or
        /// a blocker comes first.
        /// </summary>
        public static int PickUnitAlongRay(IReadOnlyList<TelekinesisCandidate> _byDistance, float _range)
        {
            for (var i = 0; i < _byDistance.Count; i++)
            {
                var candidate = _byDistance[i];
                if (candidate.isSelf)
                {
                    continue;
                }

                // The first unit decides the result: a unit beyond range gives -1 and is not
                // skipped past.
                if (candidate.isUnit)
                {
                    return candidate.distance <= _range ? i : -1;
                }

                // A non-interactable hit or a takeable thing stands in front and blocks. Busy
                // things are looked through.
                if (!candidate.isInteractable || IsTakeable(candidate.state))
                {
                    return -1;
                }
            }

            return -1;
        }

        /// <summary>Whether a mark is still set, not yet due and in range.</summary>
        public static bool MarkHolds(float _distance, float _range, int _untilTick, int _tick)
        {
            // An _untilTick of 0 or below means no mark is set.
            return _untilTick > 0 && !IsDue(_untilTick, _tick) && _distance <= _range;
        }

        /// <summary>Whether a marked target is alive and in the world.</summary>
        public static bool MarkTargetHolds(bool _alive, bool _inWorld)
        {
            return _alive && _inWorld;
        }

        /// <summary>Whether a steer target holds — anything but a unit, or a unit still in the world.</summary>
        public static bool SteerTargetHolds(bool _isUnit, bool _inWorld)
        {
            return !_isUnit || _inWorld;
        }

        /// <summary>Whether the next mark attempt is allowed at <paramref name="_tick"/>.</summary>
        public static bool MarkAttemptAllowed(int _nextAttemptTick, int _tick)
        {
            // The attempt is allowed on the tick itself.
            return _tick >= _nextAttemptTick;
        }

        /// <summary>
        /// The nearest pullable candidate in line of sight, or -1.
        /// </summary>
        public static int PickNearest(IReadOnlyList<TelekinesisCandidate> _candidates, float _range, float _maxMass, float _minMass = 0f)
        {
            var nearest = -1;
            for (var i = 0; i < _candidates.Count; i++)
            {
                var candidate = _candidates[i];
                // Only candidates with line of sight count, and the mass bounds are inclusive at
                // both ends.
                if (!candidate.lineOfSight || !IsPullable(in candidate, _range, _maxMass, _minMass))
                {
                    continue;
                }

                // A strict less-than keeps the earlier index on equal distances.
                if (nearest < 0 || candidate.distance < _candidates[nearest].distance)
                {
                    nearest = i;
                }
            }

            return nearest;
        }

        /// <summary>Whether the orbit, with the flights bound for it, has room left.</summary>
        public static bool HasOrbitRoom(int _orbitCount, int _orbitBoundFlights, int _magazine)
        {
            // Flights already bound for the orbit hold their slots, so launching more than the
            // magazine holds is refused before they arrive.
            return _orbitCount + _orbitBoundFlights < _magazine;
        }

        /// <summary>
        /// Where an arriving thing goes — the orbit when it is on, has room and the thing is light
        /// enough; otherwise the hand.
        /// </summary>
        public static ArrivalRoute RouteArrival(bool _orbitOn, bool _hasRoom, float _mass, float _maxMass)
        {
            // Any failed condition sends the thing to the hand, including a thing too heavy for
            // the orbit.
            return _orbitOn && _hasRoom && _mass <= _maxMass ? ArrivalRoute.Orbit : ArrivalRoute.Hold;
        }

        /// <summary>Whether the gatherer runs — the orbit on, with room and something to pull.</summary>
        public static bool GatherActive(bool _orbitOn, bool _hasRoom, bool _anyPullable)
        {
            return _orbitOn && _hasRoom && _anyPullable;
        }

        /// <summary>
        /// What a push fires — the things in the area first, otherwise the oldest in orbit.
        /// </summary>
        public static PushSelection SelectPush(int _fireableInArea, int _orbitCount)
        {
            // Fireable things in the area take precedence over the orbit, even when the orbit is
            // full.
            if (_fireableInArea > 0)
            {
                return PushSelection.Area;
            }

            if (_orbitCount > 0)
            {
                return PushSelection.OrbitOldest;
            }

            return PushSelection.Nothing;
        }

        /// <summary>Whether a set end tick has been reached.</summary>
        public static bool IsDue(int _endTick, int _tick)
        {
            // An end tick of 0 or below means unset, so it never counts as due.
            return _endTick > 0 && _tick >= _endTick;
        }

        /// <summary>The networked scale, or 1 when it is not set.</summary>
        public static float EffectiveScale(float _networked)
        {
            // Zero or negative is treated as unset, so a scale never collapses to nothing.
            return _networked <= 0f ? 1f : _networked;
        }
    }
}
