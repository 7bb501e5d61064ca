using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace chronicle {
/// <summary>
/// A unit's telekinesis state, networked: the held item and the tick it is released, the orbit ring, the items in
/// flight and the marked unit.
///
/// Every state change runs on the state authority; on a proxy the authority methods quietly do nothing.
/// </summary>
public class TelekinesisAnchor : NetworkBehaviour {
    public const int MAX_ORBIT   = 8;
    public const int MAX_FLIGHTS = 8;

    [Networked] public NetworkId held { get; private set; }
    [Networked] public int heldReleaseTick { get; private set; }
    [Networked, Capacity(MAX_ORBIT)] public NetworkArray<NetworkId> orbit { get; }
    [Networked] public int orbitCount { get; private set; }
    [Networked, Capacity(MAX_FLIGHTS)] public NetworkArray<TelekinesisFlight> flights { get; }
    [Networked] public NetworkBool orbitOn { get; private set; }
    [Networked] public byte orbitLevel { get; private set; }
    [Networked] public NetworkId markedTarget { get; private set; }
    [Networked] public int markedUntilTick { get; private set; }

    private UnitBase unit;
    private int next_mark_tick;
    public float orbitMass;

    /// <summary>
    /// Proxies and objects not yet spawned or already despawned count as non-authority, so every
    /// authority method returns early instead of touching networked state.
    /// </summary>
    private bool is_authority => Object != null && Object.IsValid && Object.HasStateAuthority;

    /// <summary>
    /// Scratch copy of the orbit ring as raw ids, so OrbitQueue can edit it in place before
    /// WriteRing writes it back; it is only meaningful between a ReadRing and its WriteRing.
    /// </summary>
    private readonly uint[] ring = new uint[MAX_ORBIT];

    private NetworkId self => unit.Object.Id;

    // Derived from the unit's perks
    public int    level        => TelekinesisMath.Level(unit.perksDict);
    public float  maxMass      => TelekinesisMath.MaxMass(unit.perksDict);
    public int    magazine     => TelekinesisMath.OrbitMagazine(orbitOn, orbitLevel, level);

    private void Awake() { unit = GetComponent<UnitBase>(); }

    /// <summary>
    /// Counts flights headed for the orbit, so room is reserved for items still in the air and the
    /// ring cannot overfill when several arrive together.
    /// </summary>
    public int  OrbitBoundFlights() {
        int n = 0;
        for (int i = 0; i < MAX_FLIGHTS; ++i)
            if (flights[i].target.IsValid && flights[i].destination == (byte) FlightDestination.Orbit) ++n;
        return n;
    }

    public bool HasOrbitRoom()    => TelekinesisRules.HasOrbitRoom(orbitCount, OrbitBoundFlights(), magazine);
    public bool HasFreeFlightSlot() => FreeFlightSlot() >= 0;

    // The oldest orbit entry that may still be fired, without taking it
    public Interactable PeekOldestOrbit() {
        // Clamped so a count above the capacity never indexes past the networked array.
        int n = Mathf.Min(orbitCount, MAX_ORBIT);
        for (int i = 0; i < n; ++i) {
            Interactable ready = Find(orbit[i]);
            if (IsFireableOrbit(ready)) return ready;
        }

        return null;
    }

    // Held by this unit and open to Force
    private bool IsFireableOrbit(Interactable _i) => _i != null && _i.IsHeldBy(self) && _i.Allows(InteractionTypes.Force);

    // Where held items and arriving flights are placed, taken from the unit's eyes
    public Vector3 HoldPoint() => TelekinesisMath.HoldPoint(unit.eyes.position, unit.eyes.forward);

    // Where orbit entry _id sits right now. False when this unit has no such entry or is not ready
    public bool TryGetOrbitPosition(NetworkId _id, float _angleDegrees, out Vector3 _position) {
        _position = default;
        if (!_id.IsValid || unit == null || Object == null || !Object.IsValid) return false;

        int n = Mathf.Min(orbitCount, MAX_ORBIT);
        for (int i = 0; i < n; ++i)
            if (orbit[i] == _id) {
                _position = TelekinesisMath.OrbitPosition(unit.transform.position, i, n, _angleDegrees);
                return true;
            }

        return false;
    }

    // The marked unit, while the mark still holds: alive, in world, within range and time
    public NetworkId LiveMark(int _tick) => MarkStillHolds(_tick) ? markedTarget : default;

    // Sends _target flying. Fails without authority, without a free flight slot, or when the target refuses the flight
    public bool Launch(Interactable _target, FlightDestination _destination) {
        // Slot and refusal are checked before any state is written, so a failed launch leaves the
        // flights array untouched.
        if (!is_authority || _target == null) return false;

        int slot = FreeFlightSlot();
        if (slot < 0) return false;
        // Only once the target accepts the flight is the slot claimed; otherwise the slot stays
        // free.
        if (!_target.BeginFlight(self, unit.Object.InputAuthority)) return false;

        flights.Set(slot, new TelekinesisFlight { target = _target.Object.Id, destination = (byte) _destination });
        return true;
    }

    // ----------------------------------------------------------------------------------- authority state changes

    // Marks the unit picked in front of the caster. Throttled, and only within the hunter's range
    public bool TryMark() {
        if (!is_authority || Runner == null) return false;

        // The attempt is throttled before any target is picked, so a miss still costs the 0.25
        // second wait.
        int tick = (int) Runner.Tick;
        if (!TelekinesisRules.MarkAttemptAllowed(next_mark_tick, tick)) return false;
        // At a 60 Hz tick rate, 0.25 s comes to about 15 ticks between attempts.
        next_mark_tick = tick + TelekinesisMath.SecondsToTicks(0.25f, Runner.DeltaTime);

        float range      = HunterBalance.Range(TelekinesisMath.HunterLevel(unit.perksDict));
        UnitBase target  = TelekinesisTargeting.PickUnit(unit, range);
        if (target == null) return false;

        // The mark lasts 6 seconds; TelekinesisMarkView assumes the same 6 second span when it
        // works out the drained fraction.
        int expires = tick + TelekinesisMath.SecondsToTicks(6f, Runner.DeltaTime);
        // The same check that later drops a mark, so a target already out of range is never marked
        // at all.
        if (!TelekinesisRules.MarkHolds(MarkDistance(target), range, expires, tick)) return false;

        markedTarget = target.Object.Id;
        markedUntilTick = expires;
        return true;
    }

    public void ReleaseHeld() {
        if (!is_authority) return;

        Interactable held_now = Find(held);
        if (held_now != null && held_now.IsHeldBy(self)) held_now.Release();
        held = default;
        heldReleaseTick = 0;
    }

    public void SetOrbitOn(bool _on, int _level = 0) {
        if (!is_authority) return;

        orbitOn    = _on;
        // Turning the orbit off always stores level 0; while on, the level is clamped to 0..10 so
        // it fits the byte.
        orbitLevel = (byte) Mathf.Clamp(_on ? _level : 0, 0, 10);
        if (!_on) DropOrbit();
    }

    public void DropOrbit() {
        if (!is_authority) return;

        // Only items still held by this unit are released, so an item another unit has taken in
        // the meantime is left alone.
        for (int i = 0; i < orbitCount; ++i) {
            Interactable item = Find(orbit[i]);
            if (item != null && item.IsHeldBy(self)) item.Release();
        }
        // Every slot is cleared, not just the counted ones, so no stale ids are left past
        // orbitCount.
        for (int i = 0; i < MAX_ORBIT; ++i) orbit.Set(i, default);
        orbitCount = 0;
    }

    // Takes the oldest fireable orbit entry into the hand. Entries no longer held by this unit are dropped from the ring.
    public Interactable TakeOldestOrbit() {
        if (!is_authority) return null;

        // Peek before the ring is stripped
        Interactable ready = PeekOldestOrbit();

        // The ring is walked backwards so that removing an entry does not skip the one after it.
        int n = ReadRing();
        for (int i = n - 1; i >= 0; --i) {
            Interactable item = Find(new NetworkId { Raw = ring[i] });
            if (item == null || !item.IsHeldBy(self))
                OrbitQueue.Remove(ring, ref n, ring[i]);
        }
        // The chosen entry leaves the ring before it is placed in the hand, so it cannot sit in
        // both the orbit and the hand.
        if (ready != null) OrbitQueue.Remove(ring, ref n, ready.Object.Id.Raw);
        WriteRing(n);

        if (ready == null) return null;

        ready.Teleport(HoldPoint());
        ready.BecomeHeld(self);
        return ready;
    }

    // Drops the held item, every flight, the orbit and the mark
    public void ReleaseAll() {
        if (!is_authority) return;

        // The held item goes first, then flights, then the orbit, so each release still sees this
        // unit as the holder.
        ReleaseHeld();
        for (int i = 0; i < MAX_FLIGHTS; ++i) {
            Interactable target = Find(flights[i].target);
            if (target != null && target.IsHeldBy(self)) target.Release();
            flights.Set(i, default);
        }
        DropOrbit();
        orbitOn = false;
        orbitLevel = 0;

        markedTarget = default;
        markedUntilTick = 0;
    }

    // Moves the pending deadlines forward by _ticks
    public void ShiftTicks(int _ticks) {
        // Zero means no deadline pending, so only positive deadlines are shifted; zero or negative
        // shifts are ignored.
        if (!is_authority || _ticks <= 0) return;

        if (heldReleaseTick > 0)    heldReleaseTick    += _ticks;
        if (markedUntilTick > 0)    markedUntilTick    += _ticks;
        if (next_mark_tick > 0)     next_mark_tick     += _ticks;
    }

    // Authority update: releases the held item when due, drops a mark that no longer holds, steps the flights and
    // keeps the orbit at rest
    public void Tick(float _delta) {
        if (!is_authority) return;

        int   tick = (int) Runner.Tick;
        Vector3 hold  = HoldPoint();

        Interactable item = Find(held);
        // The held slot is cleared when the item is gone, was taken by another unit, or has left
        // the Held state, without calling Release on it.
        if (item == null || !item.IsHeldBy(self) || (item.state & InteractableState.Held) == 0) {
            held = default;
            heldReleaseTick = 0;
        } else if (TelekinesisRules.IsDue(heldReleaseTick, tick)) {
            ReleaseHeld();
        } else {
            item.Place(hold);
        }

        // Dropping the mark here also clears markedUntilTick to zero, which hides the HUD
        // countdown on every screen.
        NetworkId mark = markedTarget;
        if (mark.IsValid && !MarkStillHolds(tick)) {
            mark = default;
            markedTarget = default;
            markedUntilTick = 0;
        }

        for (int i = 0; i < MAX_FLIGHTS; ++i) {
            TelekinesisFlight slot = flights[i];
            if (!slot.target.IsValid) continue;

            Interactable item_in_flight = Find(slot.target);
            // The flight is forgotten without calling Release when the item was taken elsewhere or
            // has left the InFlight state.
            if (item_in_flight == null || !item_in_flight.IsHeldBy(self) || (item_in_flight.state & InteractableState.InFlight) == 0) {
                flights.Set(i, default);
                continue;
            }

            Vector3 step = TelekinesisMath.StepFlight(item_in_flight.body.position, hold, _delta, out bool arrived);
            if (!arrived) {
                item_in_flight.Place(step);
                continue;
            }

            // The slot is cleared before Arrive, so HasOrbitRoom does not count this flight as
            // still bound for the orbit.
            flights.Set(i, default);
            Arrive(item_in_flight, tick);
        }

        // Stale entries are compacted before orbitMass is summed, so the mass covers only items
        // still orbiting this unit.
        CompactOrbit();
        float orbit_mass = 0f;
        for (int i = 0; i < orbitCount; ++i) {
            Interactable piece = Find(orbit[i]);
            if (piece == null) continue;

            piece.HoldOrbitRest();
            orbit_mass += piece.mass;
        }
        orbitMass = orbit_mass;
    }

    private void Arrive(Interactable _i, int _tick) {
        // Items go to the orbit only when it is on, has room and their mass is within maxMass;
        // otherwise, or when the ring rejects them, they take the hand.
        if (TelekinesisRules.RouteArrival(orbitOn, HasOrbitRoom(), _i.mass, maxMass) == ArrivalRoute.Orbit) {
            int ring_count = ReadRing();
            if (OrbitQueue.TryAdd(ring, ref ring_count, _i.Object.Id.Raw)) {
                WriteRing(ring_count);
                _i.BecomeOrbiting(self);

                (unit.ActiveToggle(24) as SkillDefintion_Orbit.Skill_Orbit)?.OnObjectJoined(unit, _i.mass);
                return;
            }
        }

        // Any item already in the hand is released first, so a new arrival replaces it.
        ReleaseHeld();
        _i.BecomeHeld(self);
        held = _i.Object.Id;
        // The arrival is held for 3.5 seconds, about 210 ticks at 60 Hz, before Tick releases it.
        heldReleaseTick = _tick + TelekinesisMath.SecondsToTicks(3.5f, Runner.DeltaTime);
    }

    // --------------------------------------------------------------------------------------------------- targets

    private Interactable Find(NetworkId _id) {
        if (!_id.IsValid || Runner == null) return null;
        return Runner.TryFindObject(_id, out NetworkObject target) ? target.GetComponent<Interactable>() : null;
    }

    // The unit a mark holds on
    private UnitBase FindUnit(NetworkId _id) {
        if (!_id.IsValid || Runner == null) return null;
        return Runner.TryFindObject(_id, out NetworkObject target) ? target.GetComponent<UnitBase>() : null;
    }

    private bool MarkStillHolds(int _tick) {
        if (!markedTarget.IsValid) return false;

        UnitBase target = FindUnit(markedTarget);
        if (target == null || !TelekinesisRules.MarkTargetHolds(target.IsAlive(), target.InWorld)) return false;

        float range = HunterBalance.Range(TelekinesisMath.HunterLevel(unit.perksDict));
        return TelekinesisRules.MarkHolds(MarkDistance(target), range, markedUntilTick, _tick);
    }

    // From this unit's eyes to the target's aim point
    private float MarkDistance(UnitBase _target) {
        // An unknown distance counts as infinitely far, so a mark check then fails the range test.
        if (unit == null || unit.eyes == null || _target == null) return float.MaxValue;
        return Vector3.Distance(unit.eyes.position, TelekinesisMath.SteerAim(_target.transform.position));
    }

    private int FreeFlightSlot() {
        for (int i = 0; i < MAX_FLIGHTS; ++i)
            if (!flights[i].target.IsValid) return i;
        return -1;
    }

    private int ReadRing() {
        // The whole array is copied, but only the first orbitCount entries count.
        for (int i = 0; i < MAX_ORBIT; ++i) ring[i] = orbit[i].Raw;
        return orbitCount;
    }

    private void WriteRing(int _count) {
        for (int i = 0; i < MAX_ORBIT; ++i)
            orbit.Set(i, i < _count ? new NetworkId { Raw = ring[i] } : default);
        orbitCount = _count;
    }

    // Drop slots whose interactable left, was taken, or is no longer orbiting - the ring keeps its order
    private void CompactOrbit() {
        int n = ReadRing();
        for (int i = n - 1; i >= 0; --i) {
            Interactable item = Find(new NetworkId { Raw = ring[i] });
            if (item == null || !item.IsHeldBy(self) || (item.state & InteractableState.Orbiting) == 0)
                OrbitQueue.Remove(ring, ref n, ring[i]);
        }
        // Networked state is written only when something was dropped, which saves a needless write
        // every tick.
        if (n != orbitCount) WriteRing(n);
    }
}
}
