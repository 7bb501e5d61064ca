/*
 * Polls the player each tick and logs statuses that start or end by diffing the live status slots
 * against the previous poll. It also logs new cooldown-category blocks by comparing category end
 * times. The first poll after construction or Reset sets the baseline for statuses without logging
 * it.
 */
using System.Collections.Generic;
using Fusion;

namespace chronicle
{
    /// <summary>
    /// Hazards, Rings, and Companion Drones on and off, from <see cref="StatusDiff"/> polled on the
    /// tick boundary, because expiry writes the array mid-FixedUpdate.
    ///
    /// Also covers skill cooldown-category blocks, since those are on/off events too.
    /// </summary>
    public sealed class StatusLogSource : ICombatLogSource
    {
        /// <summary>
        /// Copies the first 16 status slots, so StatusDiff reads a stable array for this poll.
        /// </summary>
        readonly StatusNetworked[] slotBuffer = new StatusNetworked[16];
        readonly List<StatusNetworked> liveBufferA = new List<StatusNetworked>();
        readonly List<StatusNetworked> liveBufferB = new List<StatusNetworked>();
        readonly List<StatusNetworked> startedBuffer = new List<StatusNetworked>();
        readonly List<StatusNetworked> endedBuffer = new List<StatusNetworked>();
        /// <summary>
        /// The two live lists alternate because the previous list is kept as lastLive. Refilling
        /// that same list would wipe the baseline before the diff reads it.
        /// </summary>
        bool useLiveBufferA = true;

        /// <summary>
        /// Holds one end time per cooldown category. The two arrays alternate for the same reason
        /// as the live lists.
        /// </summary>
        readonly float[] untilBufferA = new float[3];
        readonly float[] untilBufferB = new float[3];
        readonly List<int> categoryStartedBuffer = new List<int>();
        bool useUntilBufferA = true;

        List<StatusNetworked> lastLive;
        float[] lastUntil;

        public void Poll(CombatLogContext _context)
        {
            UnitPlayer _player = _context.player;
            if (_player == null || _player.Runner == null || _context.log == null) return;

            int _tick = _player.Runner.Tick;

            for (int _i = 0; _i < slotBuffer.Length; ++_i)
                slotBuffer[_i] = _player.statusEffects[_i];

            List<StatusNetworked> _live = useLiveBufferA ? liveBufferA : liveBufferB;
            useLiveBufferA = !useLiveBufferA;
            StatusDiff.Live(slotBuffer, _tick, _live);

            // lastLive is null on the first poll, so the statuses already running are only
            // recorded.
            if (lastLive != null)
            {
                StatusDiff.Started(lastLive, _live, startedBuffer);
                foreach (StatusNetworked _status in startedBuffer)
                {
                    StatusDefinition _definition = StatusCatalog.Get(_status.defId);
                    if (_definition != null)
                        _context.log.Add(CombatLogFormat.StatusOn(
                            _definition.name, _status.durationTicks * _player.Runner.DeltaTime, _context.now));
                }

                StatusDiff.Ended(lastLive, _live, endedBuffer);
                foreach (StatusNetworked _status in endedBuffer)
                {
                    StatusDefinition _definition = StatusCatalog.Get(_status.defId);
                    if (_definition != null)
                        _context.log.Add(CombatLogFormat.StatusOff(_definition.name, _context.now));
                }
            }
            lastLive = _live;

            float[] _until = useUntilBufferA ? untilBufferA : untilBufferB;
            useUntilBufferA = !useUntilBufferA;
            for (int _i = 0; _i < _until.Length; ++_i)
                _until[_i] = _player.categoryCooldownUntil[_i];

            // Compares this poll's category end times with the previous copy. lastUntil is null
            // after Reset.
            CategoryBlockDiff.Started(lastUntil, _until, categoryStartedBuffer);
            foreach (int _category in categoryStartedBuffer)
                _context.log.Add(CombatLogFormat.CategoryBlock(
                    (CooldownCategory)_category, _player.categoryCooldownDuration[_category], _context.now));
            lastUntil = _until;
        }

        /// <summary>A new player object means a new baseline, not a burst of "SHIELD ON"s.</summary>
        public void Reset()
        {
            // Clearing both baselines makes the next poll record state again instead of logging
            // it.
            lastLive = null;
            lastUntil = null;
        }
    }
}
