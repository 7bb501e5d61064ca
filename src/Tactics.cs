namespace chronicle
{
    /// <summary>One policy step's pick: the action if one fires, the motion either
    /// way (idle is an answer - walking up to a caster makes them kite).</summary>
    public struct TacticChoice
    {
        public EnemyAction action;
        public MoveMode move;
        public bool atSecondTarget;

        // Turn to look at the aim stone while repositioning, so Pull fires the
        // tick range opens.
        public bool lookAtStone;

        public TacticChoice(EnemyAction _action, MoveMode _move, bool _atSecondTarget = false)
        {
            action = _action;
            move = _move;
            atSecondTarget = _atSecondTarget;
            lookAtStone = false;
        }
    }

    /// <summary>
    /// Per-archetype behaviour as one pure function. Executor calls For every tick it
    /// is allowed to decide; archetypes differ here and nowhere else.
    /// </summary>
    public static class Tactics
    {
        public const float HEAVY_CHANCE = 0.25f;
        public const float KITE_DISTANCE = 5f;
        public const float FLEE_DISTANCE = 6f;
        public const float GAP_MIN = 4f;
        public const float GAP_MAX = 8f;
        public const float MANA_RESUME = 0.5f;
        public const float CASTER_MIN_KEEP = 6f;
        public const float CORNERED_DISTANCE = 3f;

        public static TacticChoice For(EnemyArchetypeId _id, in TacticsInput _i)
        {
            switch (_id)
            {
                case EnemyArchetypeId.Caster: return Caster(_i);
                case EnemyArchetypeId.Hybrid: return Hybrid(_i);
                default: return Melee(_i);
            }
        }

        /// <summary>Heavy biased into exposed windows, a dash in on a fleeing player,
        /// otherwise a strafe rather than standing and trading at equal frames.</summary>
        public static TacticChoice Melee(in TacticsInput _i)
        {
            // A 0.5 m margin counts the target as in range slightly beyond the preferred range.
            bool _inRange = _i.distance <= _i.tuning.preferredRange + 0.5f;
            if (_inRange && _i.lightReady)
            {
                // A stunned target always draws a heavy attack if one is ready; otherwise a heavy
                // is chosen with a 25% chance from roll01.
                return new TacticChoice(_i.heavyReady && (_i.targetStunned || _i.roll01 < HEAVY_CHANCE)
                    ? EnemyAction.HeavyAttack : EnemyAction.LightAttack, MoveMode.Hold);
            }
            if (_i.targetFleeing && _i.distance >= GAP_MIN && _i.distance <= GAP_MAX && _i.dashReady)
            {
                return new TacticChoice(EnemyAction.Dash, MoveMode.Approach);
            }
            return _inRange ? new TacticChoice(EnemyAction.None, MoveMode.Strafe) : new TacticChoice(EnemyAction.None, MoveMode.Approach);
        }

        /// <summary>Keeps distance, banks mana before fighting, and fights with
        /// whatever it has loaded rather than spending time getting better ammo.</summary>
        public static TacticChoice Caster(in TacticsInput _i)
        {
            if (_i.manaFraction < _i.tuning.manaFloor)
            {
                // One drain per decision: orbit goes first, then gather.
                if (_i.orbitOn || _i.gatherOn)
                {
                    // Only one toggle is returned per call, so clearing both takes two decisions.
                    return new TacticChoice(_i.orbitOn ? EnemyAction.OrbitOff : EnemyAction.GatherOff, MoveMode.Kite);
                }
            }

            // Re-arm once mana has recovered.
            if (_i.manaFraction >= MANA_RESUME)
            {
                // MANA_RESUME should sit above manaFloor. Otherwise the drain and re-arm branches
                // could swap the toggles back and forth on alternate ticks.
                if (!_i.orbitOn) return new TacticChoice(EnemyAction.OrbitOn, MoveMode.Hold);
                if (!_i.gatherOn) return new TacticChoice(EnemyAction.GatherOn, MoveMode.Hold);
            }

            bool _pushReady = _i.ammo > 0 && _i.lineOfSight && _i.pushReady;

            // Inside 5 m the caster never approaches; every exit from this branch holds or kites.
            if (_i.distance < KITE_DISTANCE)
            {
                if (_pushReady) return new TacticChoice(EnemyAction.Push, MoveMode.Kite);
                if (_i.dashReady) return new TacticChoice(EnemyAction.Dash, MoveMode.Kite);
                // Cornered on low mana, tap rather than walk backwards into the wall.
                return _i.manaFraction < _i.tuning.manaFloor && _i.distance < CORNERED_DISTANCE && _i.lightReady
                    ? new TacticChoice(EnemyAction.LightAttack, MoveMode.Hold)
                    : new TacticChoice(EnemyAction.None, MoveMode.Kite);
            }

            if (_pushReady)
            {
                // Backing off after every shot is begging for a charge; held ground is
                // what casters are for. Close only to keep the target in aggro range.
                return new TacticChoice(EnemyAction.Push, _i.distance > _i.tuning.engageRange
                    ? MoveMode.Approach : MoveMode.Strafe);
            }

            // Loaded but no shot yet: advance while out of range or out of sight,
            // otherwise strafe and wait for the push.
            if (_i.ammo > 0)
            {
                return new TacticChoice(EnemyAction.None, _i.distance > _i.tuning.engageRange || !_i.lineOfSight
                    ? MoveMode.Approach : MoveMode.Strafe);
            }

            // Empty: try to load from what is in reach first.
            if (_i.stonesInLevitateBox >= 2 && _i.levitateReady) return new TacticChoice(EnemyAction.Levitate, MoveMode.Hold);
            if (_i.stoneUnderAim && _i.pullReady) return new TacticChoice(EnemyAction.Pull, MoveMode.Hold);

            // A known cluster away from the target takes priority over the target.
            if (_i.knownStoneCluster && !_i.stoneNearTarget) return new TacticChoice(EnemyAction.None, MoveMode.Reposition);

            return new TacticChoice(EnemyAction.None, _i.distance > _i.tuning.engageRange ? MoveMode.Approach : MoveMode.Kite);
        }

        /// <summary>Shoots from range, reloads by pulling stones on the way in, and
        /// falls back to melee up close.</summary>
        public static TacticChoice Hybrid(in TacticsInput _i)
        {
            bool _pushReady = _i.ammo > 0 && _i.pushReady;

            // Crowded by two players: shoot the second target while strafing, but
            // only when a shot is actually ready.
            if (_i.playersWithin4m >= 2 && _i.hasSecondTarget && _pushReady)
            {
                return new TacticChoice(EnemyAction.Push, MoveMode.Strafe, _atSecondTarget: true);
            }

            // Fire from range, or from mid range when the dash is not available.
            if ((_i.distance > FLEE_DISTANCE || (!_i.dashReady && _i.distance > GAP_MIN)) && _pushReady && _i.lineOfSight)
            {
                return new TacticChoice(EnemyAction.Push, MoveMode.Approach);
            }

            if (!_i.orbitOn && _i.manaFraction >= _i.tuning.manaFloor)
            {
                return new TacticChoice(EnemyAction.OrbitOn, MoveMode.Approach);
            }

            // Pulling in on the target trades the kite for a free shot. Only when the
            // target is not close, though: chaining pulls with the aim sitting on the
            // player drags a fresh stone in from several metres behind the chase.
            if (_i.stoneUnderAim && _i.orbitHasRoom && _i.pullReady && _i.distance > _i.tuning.preferredRange + 1f)
            {
                return new TacticChoice(EnemyAction.Pull, MoveMode.Approach);
            }

            // In pull range but not lined up: approach while looking at the stone so
            // the aim reaches it; otherwise the overlay keeps looking at the target
            // and the pull never lines up.
            if (_i.stoneInPullRange && _i.orbitOn && _i.orbitHasRoom && _i.pullPossible && _i.distance > FLEE_DISTANCE)
            {
                return new TacticChoice(EnemyAction.None, MoveMode.Approach) { lookAtStone = true };
            }

            return Melee(_i);
        }
    }
}
