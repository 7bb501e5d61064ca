/*
 * Tracks who belongs to a match on a tick clock and moves it through filling, playing, paused and
 * aborted states. Connect, Disconnect, LeaveOnPurpose, Decline and Reserve change the membership
 * sets between ticks. Step, called once per tick, expires reservations and holds, applies state
 * transitions and returns a PopulationStep with the new state and conduct events. A disconnect
 * while playing keeps a held seat until a deadline tick. Pausing freezes those deadlines, and
 * resuming shifts them by the paused duration. After MatchEnded or an abort, joins and
 * reservations are refused.
 */
namespace chronicle
{
    using System;
    using System.Collections.Generic;

    public sealed class MatchPopulation
    {
        /// <summary>
        /// Durations in the rules are in seconds; the fields below hold them converted to ticks.
        /// </summary>
        readonly PopulationRules rules;
        readonly int holdTicks;
        readonly int pauseTicks;
        readonly int resumeTicks;
        readonly int ticksPerSecond;

        readonly HashSet<string> connected = new HashSet<string>();
        /// <summary>
        /// Everyone who has ever connected. Entries are only added, never removed, so a paused
        /// match can readmit earlier players.
        /// </summary>
        readonly HashSet<string> roster    = new HashSet<string>();
        /// <summary>
        /// User to the tick at which their held seat expires. A held seat counts against capacity.
        /// </summary>
        readonly Dictionary<string, int> holds = new Dictionary<string, int>();
        /// <summary>
        /// User to the tick until which a seat is reserved while filling. Reaching that tick
        /// without connecting produces a NoShow event.
        /// </summary>
        readonly Dictionary<string, int> reservations = new Dictionary<string, int>();
        /// <summary>
        /// Holds of users who reconnected during the current pause. If they drop again in the same
        /// pause, they get their old deadline back instead of a fresh one. Cleared on resume.
        /// </summary>
        readonly Dictionary<string, int> pausedReturns = new Dictionary<string, int>();
        /// <summary>
        /// Leave and Decline events recorded between ticks, handed out by the next Step.
        /// </summary>
        readonly List<ConductEvent> pending = new List<ConductEvent>();

        PopulationState state;
        int fillEndTick;
        int abortTick;
        int resumeTick;
        int pauseStartTick;
        bool ended;

        public PopulationState State => state;
        public int FillEndTick => fillEndTick;
        public int AbortTick => abortTick;
        public int ResumeTick => resumeTick;
        public int PauseStartTick => pauseStartTick;
        public int ConnectedCount => connected.Count;

        public IReadOnlyCollection<string> ConnectedUsers => connected;
        public IReadOnlyCollection<string> Roster => roster;
        public IReadOnlyCollection<string> HeldUsers => holds.Keys;

        /// <summary>
        /// ticksPerSecond is clamped to at least 1 because HoldSecondsLeft divides by it. For
        /// example, holdSeconds 60 at 30 ticks per second gives 1800 hold ticks, and fillSeconds 20
        /// opened at tick 100 gives fillEndTick 700.
        /// </summary>
        public MatchPopulation(PopulationRules _rules, int _ticksPerSecond, int _openTick)
        {
            this.rules = _rules;
            this.ticksPerSecond = Math.Max(1, _ticksPerSecond);
            this.holdTicks   = _rules.holdSeconds   * _ticksPerSecond;
            this.pauseTicks  = _rules.pauseSeconds  * _ticksPerSecond;
            this.resumeTicks = _rules.resumeSeconds * _ticksPerSecond;
            this.fillEndTick = _openTick + _rules.fillSeconds * _ticksPerSecond;
        }

        public bool IsConnected(string _userId)                  => _userId != null && connected.Contains(_userId);
        public bool IsHeld(string _userId)                       => _userId != null && holds.ContainsKey(_userId);
        public bool InRoster(string _userId)                     => _userId != null && roster.Contains(_userId);

        /// <summary>
        /// Connected or held users may always come back. Otherwise room counts held seats as
        /// occupied. While filling, an unexpired reservation admits even a full match. While
        /// playing, joining needs backfill and more than lateJoinFraction of the match remaining,
        /// e.g. over 0.5. While paused, roster members or backfill joiners are admitted if there is
        /// room.
        /// </summary>
        public bool MayJoin(string _userId, int _now, float _remainingFraction)
        {
            if (_userId == null || IsOver) return false;

            if (IsConnected(_userId) || IsHeld(_userId)) return true;
            bool hasRoom = connected.Count + holds.Count < rules.capacity;
            switch (state)
            {
                case PopulationState.Filling:
                    return (reservations.TryGetValue(_userId, out int until) && _now < until) || hasRoom;
                case PopulationState.Playing:
                    return rules.backfill && hasRoom && _remainingFraction > rules.lateJoinFraction;
                case PopulationState.Paused:
                    return hasRoom && (InRoster(_userId) || rules.backfill);
                default:
                    return false;
            }
        }

        /// <summary>
        /// While paused, the reference freezes at pauseStartTick so the shown time does not count
        /// down. For example, a hold expiring at 1900 with the pause starting at 1600 at 30 ticks
        /// per second shows 10 seconds. The result is clamped at 0.
        /// </summary>
        public IReadOnlyDictionary<string, double> HoldSecondsLeft(int _now)
        {
            int reference = state == PopulationState.Paused ? pauseStartTick : _now;
            Dictionary<string, double> result = new Dictionary<string, double>(holds.Count);
            foreach (KeyValuePair<string, int> held in holds)
            {
                result[held.Key] = (double)Math.Max(0, held.Value - reference) / ticksPerSecond;
            }
            return result;
        }

        bool IsOver => ended || state == PopulationState.Aborted || state == PopulationState.AbortedUnfilled;

        /// <summary>
        /// A later call overwrites the earlier deadline. Already connected users are ignored.
        /// </summary>
        public void Reserve(string _userId, int _untilTick)
        {
            if (_userId == null || IsOver || IsConnected(_userId)) return;
            reservations[_userId] = _untilTick;
        }

        public void Connect(string _userId, int _now)
        {
            if (_userId == null || IsOver) return;
            // A second Connect for a user already connected changes nothing.
            if (!connected.Add(_userId)) return;

            roster.Add(_userId);
            // The hold's deadline is kept only during a pause, so that a repeat disconnect within
            // this pause reuses it.
            if (holds.Remove(_userId, out int expiresAt) && state == PopulationState.Paused)
            {
                pausedReturns[_userId] = expiresAt;
            }
            reservations.Remove(_userId);
            // Reconnecting may bring the count up to minPlayers and start the resume countdown.
            UpdateResume(_now);
        }

        public void Disconnect(string _userId, int _now)
        {
            // Removal happens even after the match is over, but no hold is created then.
            if (_userId == null || !connected.Remove(_userId)) return;
            if (IsOver) return;

            // While filling, no hold is created and the seat is simply freed.
            if (state == PopulationState.Playing)
            {
                holds[_userId] = _now + holdTicks;
            }
            else if (state == PopulationState.Paused)
            {
                // Deadlines during a pause count from pauseStartTick, because Resume later adds
                // the paused duration to every hold.
                holds[_userId] = pausedReturns.TryGetValue(_userId, out int returnBy)
                    ? returnBy : pauseStartTick + holdTicks;
            }
            UpdateResume(_now);
        }

        public void LeaveOnPurpose(string _userId, int _now)
        {
            if (_userId == null) return;
            // The non-short-circuit | ensures both sets are cleared even when the first removal
            // succeeds.
            if (!(connected.Remove(_userId) | holds.Remove(_userId))) return;
            // Leaving during a pause produces no conduct event.
            if (!IsOver && (state == PopulationState.Filling || state == PopulationState.Playing))
            {
                pending.Add(new ConductEvent(_userId, LeaveKind.Leave));
            }
            UpdateResume(_now);
        }

        public void Decline(string _userId, int _now)
        {
            if (_userId == null) return;
            reservations.Remove(_userId);
            // A Decline event is raised only when the user had a held seat. Dropping a reservation
            // alone is silent.
            if (holds.Remove(_userId) && !IsOver)
            {
                pending.Add(new ConductEvent(_userId, LeaveKind.Decline));
            }
        }

        /// <summary>
        /// Connected and roster are left intact; only seat bookkeeping is cleared.
        /// </summary>
        public void MatchEnded()
        {
            ended = true;
            holds.Clear();
            pausedReturns.Clear();
            reservations.Clear();
        }

        // This method is the whole population's clock. Call it exactly once per tick.
        public PopulationStep Step(int _now)
        {
            PopulationStep step = new PopulationStep();
            // Events are flushed before the IsOver check, so leaves recorded just before the end
            // are still delivered.
            step.conduct.AddRange(pending);
            pending.Clear();

            if (IsOver) return step;

            // Reservations expire first, so their NoShow events come before any transition in the
            // same step.
            ExpireReservations(_now, step);
            switch (state)
            {
                case PopulationState.Filling:
                    // Filling checks connected users only. At the fill deadline, reaching
                    // minPlayers starts play; otherwise the match aborts unfilled.
                    if (connected.Count >= rules.capacity)      Enter(PopulationState.Playing, step);
                    else if (_now >= fillEndTick)
                        Enter(connected.Count >= rules.minPlayers
                            ? PopulationState.Playing : PopulationState.AbortedUnfilled, step);
                    break;

                case PopulationState.Playing:
                    // Holds expire before the pause check, but expiry does not change the
                    // connected count.
                    ExpireHolds(_now, step);
                    if (connected.Count < rules.minPlayers) EnterPause(_now, step);
                    break;

                case PopulationState.Paused:
                    UpdateResume(_now);
                    // A running resume countdown takes precedence. The abort deadline counts only
                    // while fewer than minPlayers are connected.
                    if (resumeTick != 0)
                    {
                        if (_now >= resumeTick) Resume(_now, step);
                    }
                    else if (_now >= abortTick)
                    {
                        Enter(PopulationState.Aborted, step);
                    }
                    break;
            }

            if (state == PopulationState.AbortedUnfilled || state == PopulationState.Aborted)
            {
                // No further NoShow events can follow an abort.
                reservations.Clear();
            }
            return step;
        }

        void Enter(PopulationState _state, PopulationStep _step)
        {
            state = _state;
            _step.entered = _state;
        }

        void EnterPause(int _now, PopulationStep _step)
        {
            this.pauseStartTick = _now;
            // For example, a pause starting at tick 1000 with 1800 pause ticks aborts at tick 2800
            // unless the resume countdown starts.
            this.abortTick = _now + pauseTicks;
            this.resumeTick = 0;
            this.Enter(PopulationState.Paused, _step);
        }

        void Resume(int _now, PopulationStep _step)
        {
            int pausedFor = _now - pauseStartTick;
            // The keys are copied before the values are rewritten.
            List<string> held = new List<string>(holds.Keys);
            foreach (string userId in held)
            {
                // The pause does not consume hold time. A hold expiring at 1900, paused from 1600
                // to 1700, now expires at 2000.
                holds[userId] += pausedFor;
            }
            _step.resumedAfterTicks = pausedFor;

            this.pauseStartTick = 0;
            this.abortTick = 0;
            this.pausedReturns.Clear();
            this.resumeTick = 0;
            this.Enter(PopulationState.Playing, _step);
        }

        /// <summary>
        /// 0 means no countdown is running. Dropping below minPlayers cancels the countdown, and an
        /// already running countdown is not restarted by later connects.
        /// </summary>
        void UpdateResume(int _now)
        {
            if (state != PopulationState.Paused || ended) return;

            if (connected.Count < rules.minPlayers)
            {
                resumeTick = 0;
            }
            else if (resumeTick == 0)
            {
                resumeTick = _now + resumeTicks;
            }
        }

        void ExpireHolds(int _now, PopulationStep _step)
        {
            // Expired users are collected first and removed in a second pass.
            List<string> expired = null;
            foreach (KeyValuePair<string, int> held in holds)
            {
                if (_now >= held.Value)
                {
                    (expired ??= new List<string>()).Add(held.Key);
                }
            }
            if (expired == null) return;

            // Dictionary order is not defined, so ordinal sorting gives a stable order for events.
            expired.Sort(StringComparer.Ordinal);
            foreach (string userId in expired)
            {
                holds.Remove(userId);
                _step.holdsExpired.Add(userId);
                _step.conduct.Add(new ConductEvent(userId, LeaveKind.Timeout));
            }
        }

        void ExpireReservations(int _now, PopulationStep _step)
        {
            List<string> elapsed = null;
            foreach (KeyValuePair<string, int> reserved in reservations)
            {
                if (_now >= reserved.Value)
                {
                    (elapsed ??= new List<string>()).Add(reserved.Key);
                }
            }
            if (elapsed == null) return;

            // Sorted for the same stable event order as held-seat expiry.
            elapsed.Sort(StringComparer.Ordinal);
            foreach (string userId in elapsed)
            {
                reservations.Remove(userId);
                _step.conduct.Add(new ConductEvent(userId, LeaveKind.NoShow));
            }
        }

    }

    // Everything the lifecycle needs to know about one started match.
    public readonly struct PopulationRules
    {
        public readonly int minPlayers;
        public readonly int capacity;
        public readonly int fillSeconds;
        public readonly int holdSeconds;
        public readonly int pauseSeconds;
        public readonly int resumeSeconds;
        public readonly bool backfill;
        /// <summary>
        /// MayJoin compares it against the caller's remaining match fraction; late joining needs
        /// strictly more than this.
        /// </summary>
        public readonly float lateJoinFraction;

        /// <summary>
        /// Durations are in seconds; MatchPopulation converts them to ticks.
        /// </summary>
        public PopulationRules(int _min, int _capacity, int _fillSeconds, 
            bool _backfill, int _holdSeconds = 60, int _pauseSeconds = 60, int _resumeSeconds = 3,
            float _lateJoinFraction = 0.5f)
        {
            this.minPlayers = _min;
            this.capacity = _capacity;
            this.fillSeconds = _fillSeconds;
            this.backfill = _backfill;
            this.holdSeconds = _holdSeconds;
            this.pauseSeconds = _pauseSeconds;
            this.resumeSeconds = _resumeSeconds;
            this.lateJoinFraction = _lateJoinFraction;
        }
    }

    public readonly struct ConductEvent
    {
        public readonly string userId;
        public readonly LeaveKind kind;
        public ConductEvent(string _userId, LeaveKind _kind) { userId = _userId; kind = _kind; }
    }

    /// <summary>
    /// Result of one Step. entered is null when no transition happened. resumedAfterTicks is set
    /// only on the step that resumes play.
    /// </summary>
    public sealed class PopulationStep
    {
        public PopulationState? entered;
        public readonly List<ConductEvent> conduct = new List<ConductEvent>();

        public int resumedAfterTicks;
        public readonly List<string> holdsExpired = new List<string>();
    }
}
