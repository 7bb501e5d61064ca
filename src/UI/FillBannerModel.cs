using System;
using System.Collections.Generic;

namespace chronicle.UI
{
    // What one slot shows.
    public enum FillSlotState
    {
        Joined,
        Needed,
        Open
    }

    // One row of the seat indicator: a team of `capacity` seats, `joined` of
    // them filled, the minimum stopping at `needed`. FFA is a single row with
    // team == -1.
    public readonly struct FillSlotGroup
    {
        public const int FFA = -1;

        public readonly int team;

        public readonly int joined;

        public readonly int needed;

        public readonly int capacity;

        public FillSlotGroup(int _joined, int _needed, int _capacity, int _team = FFA)
        {
            team = _team;
            // Negative inputs are raised to 0, and capacity grows to cover joined and needed: (5,
            // 2, 3) gives capacity 5.
            joined = Math.Max(0, _joined);
            needed = Math.Max(0, _needed);
            // So StateAt never runs past capacity with joined or needed seats left to draw.
            capacity = Math.Max(Math.Max(0, _capacity), Math.Max(joined, needed));
        }

        // true once joined reaches needed.
        public bool MinimumMet => joined >= needed;

        // Seat order is fixed: the first `joined` fill, then `needed` rings,
        // then empty.
        public FillSlotState StateAt(int _index)
        {
            if (_index < joined)
            {
                return FillSlotState.Joined;
            }
            // Needed counts from seat 0, so with joined 2 and needed 4 only seats 2 and 3 are
            // rings.
            if (_index < needed)
            {
                return FillSlotState.Needed;
            }
            return FillSlotState.Open;
        }

        public string Key => team + ":" + joined + "/" + needed + "/" + capacity;
    }

    // What the fill banner shows this frame.
    public readonly struct FillBannerModel
    {
        // The last seconds of the countdown are shown as the final state.
        public const int FINAL_SECONDS = 3;

        public readonly bool visible;

        public readonly int found;

        public readonly int secondsLeft;

        public readonly bool final;

        // Fraction of the fill window still ahead, 1 at its start, 0 at its end.
        public readonly float remaining;

        // Who is filling which row. `teams` is null in free-for-all (a single
        // FFA row); in team mode it holds one row per team.
        public readonly FillSlotGroup slots;

        public readonly FillSlotGroup[] teams;

        private FillBannerModel(bool _visible, int _found, int _secondsLeft, bool _final, float _remaining,
            FillSlotGroup _slots, FillSlotGroup[] _teams = null)
        {
            visible = _visible;
            found = _found;
            secondsLeft = _secondsLeft;
            final = _final;
            remaining = _remaining;
            slots = _slots;
            teams = _teams;
        }

        // Same seconds, with the seats split over the teams. The start numbers
        // are untouched.
        public FillBannerModel WithTeams(IReadOnlyList< int > _joinedPerTeam)
        {
            // A hidden model, null or empty list keeps the free-for-all form unchanged.
            if (!visible || _joinedPerTeam == null || _joinedPerTeam.Count == 0)
            {
                return this;
            }
            return new FillBannerModel(visible, found, secondsLeft, final, remaining, slots,
                FillTeams.Split(slots.needed, slots.capacity, _joinedPerTeam));
        }

        // Seconds come from `PauseOverlayModel.SecondsUntil`; outside the
        // filling phase the banner is hidden.
        public static FillBannerModel From(MatchPhase _phase, int _tick, int _fillStartTick, int _deadlineTick,
            int _connected, int _needed, int _capacity, int _tps)
        {
            if (_phase != MatchPhase.Filling)
            {
                // The default model has visible false, which Render treats as hidden or fight.
                return default;
            }
            int secondsLeft = PauseOverlayModel.SecondsUntil(_deadlineTick, _tick, _tps);
            int window = _deadlineTick - _fillStartTick;
            // A zero or negative window (as in the short form) reads as an empty track rather than
            // dividing by zero.
            float remaining = window <= 0
                ? 0f
                : Math.Min(1f, Math.Max(0f, _deadlineTick - _tick) / (float)window);
            int joined = Math.Max(0, _connected);
            // Final begins at 3 seconds left and includes 0 or below.
            return new FillBannerModel(true, joined, secondsLeft, secondsLeft <= FINAL_SECONDS,
                remaining, new FillSlotGroup(joined, _needed, _capacity));
        }

        // Short form: no fill window and no seats, so the track reads empty.
        public static FillBannerModel From(MatchPhase _phase, int _tick, int _deadlineTick, int _connected, int _tps)
        {
            // Passing the deadline as the fill start makes the window zero.
            return From(_phase, _tick, _deadlineTick, _deadlineTick, _connected, 0, 0, _tps);
        }
    }
}
