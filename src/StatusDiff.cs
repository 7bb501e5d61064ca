using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// Which runtime status slots are <i>live</i>, as a set on the tick axis, so "a hazard
    /// appeared/disappeared" is a diff between two snapshots. Statuses already running when the
    /// log opens are part of the first snapshot rather than logged.
    ///
    /// Pure: runs against the networked array directly, so the transition tests can fixture the
    /// state without standing up a Fusion runner.
    /// </summary>
    public static class StatusDiff
    {
        /// <summary>
        /// The live slots, copied by value. Read ON THE TICK BOUNDARY — the networked array
        /// answers differently the rest of the tick, because expiry writes mid-FixedUpdate.
        /// </summary>
        public static List<StatusNetworked> Live(IReadOnlyList<StatusNetworked> _slots, int _tick)
        {
            // Allocating form; the buffered overload below is the one for per-tick use.
            List<StatusNetworked> _live = new List<StatusNetworked>();
            if (_slots == null) return _live;
            foreach (StatusNetworked _slot in _slots)
                if (StatusMath.IsLive(_slot, _tick)) _live.Add(_slot);
            return _live;
        }

        /// <summary>
        /// Started is what is in now but not before; Ended is the reverse.
        /// </summary>
        public static List<StatusNetworked> Started(List<StatusNetworked> _before, List<StatusNetworked> _now) =>
            Missing(_now, _before);
        public static List<StatusNetworked> Ended(List<StatusNetworked> _before, List<StatusNetworked> _now) =>
            Missing(_before, _now);

        /// <summary>Element-wise, without Linq or growing sets — this runs every FixedUpdate.
        /// Callers own every buffer.</summary>
        public static void Live(IReadOnlyList<StatusNetworked> _slots, int _tick, List<StatusNetworked> _output)
        {
            _output.Clear();
            if (_slots == null) return;
            foreach (StatusNetworked _slot in _slots)
                if (StatusMath.IsLive(_slot, _tick)) _output.Add(_slot);
        }

        public static void Started(List<StatusNetworked> _before, List<StatusNetworked> _now, List<StatusNetworked> _output) =>
            Missing(_now, _before, _output);
        public static void Ended(List<StatusNetworked> _before, List<StatusNetworked> _now, List<StatusNetworked> _output) =>
            Missing(_before, _now, _output);

        // (defId, instanceId), not defId alone: keying on defId would hide a second simultaneous
        // status of the same kind.
        static void Missing(List<StatusNetworked> _from, List<StatusNetworked> _in, List<StatusNetworked> _output)
        {
            // Cleared first, so an output buffer can be reused across calls without leftovers.
            _output.Clear();
            if (_from == null) return;
            foreach (StatusNetworked _slot in _from)
            {
                bool _present = false;
                if (_in != null)
                {
                    foreach (StatusNetworked _other in _in)
                        if (_other.defId == _slot.defId && _other.instanceId == _slot.instanceId)
                        {
                            _present = true;
                            break;
                        }
                }
                // Linear scan per slot, O(n·m); fine for the small fixed slot count.
                if (!_present) _output.Add(_slot);
            }
        }

        static List<StatusNetworked> Missing(List<StatusNetworked> _from, List<StatusNetworked> _in)
        {
            List<StatusNetworked> _result = new List<StatusNetworked>();
            if (_from == null) return _result;
            foreach (StatusNetworked _slot in _from)
            {
                bool _present = false;
                if (_in != null)
                    foreach (StatusNetworked _other in _in)
                        if (_other.defId == _slot.defId && _other.instanceId == _slot.instanceId)
                        {
                            _present = true;
                            break;
                        }
                if (!_present) _result.Add(_slot);
            }
            return _result;
        }
    }
}
