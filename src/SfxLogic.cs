/*
 * Turns networked unit state into one-shot sound effects by comparing each call's values with
 * those seen on the previous call. SfxChangeWatch does this for counters and StatusSfxWatch for
 * the status slot array, while SfxThrottle enforces a minimum gap between plays. UnitSfx.Render
 * feeds every watcher before checking managers or audibility, so baselines stay current and
 * changes seen while silent never play later. It then plays cast, status, hit and tick sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	public sealed class SfxChangeWatch<T> where T : struct, IEquatable<T>
	{
		bool seen;
		T last;

		public bool Changed(T _value)
		{
			// The first value is a baseline and reports no change; values 3, 3, 4 give false,
			// false, true.
			if (!seen) {
				seen = true;
				last = _value;
				return false;
			}
			if (last.Equals(_value)) {
				return false;
			}
			last = _value;
			return true;
		}
	}

	public static class SfxRules
	{
		public static bool IsWeaponSwitch(int _bar, int _activeBar, int _before, int _after)
		{
			return _bar == _activeBar && _before != _after;
		}

		public static bool IsAudible(bool _hasInputAuthority, bool _hearOtherUnits)
		{
			// A unit with input authority is always heard; other units only when hearOtherUnits is
			// set.
			return _hasInputAuthority || _hearOtherUnits;
		}

		/// <summary>Status removals on a dead unit make no sound; only the removal sounds
		/// are suppressed, apply sounds still play.</summary>
		public static bool IsDeathClear(float _networkHealth)
		{
			return _networkHealth <= 0f;
		}
	}

	public sealed class SfxThrottle
	{
		bool played;
		float lastPlayed;

		public bool Allow(float _now, float _minInterval)
		{
			// Refused calls do not move lastPlayed; with interval 0.2, calls at 1.0, 1.1 and 1.25
			// give allow, refuse, allow.
			if (played && _now - lastPlayed < _minInterval) {
				return false;
			}
			played = true;
			lastPlayed = _now;
			return true;
		}
	}

	public readonly struct StatusSfxEvent
	{
		public readonly byte defId;
		public readonly StatusSfxKind kind;

		public StatusSfxEvent(byte _defId, StatusSfxKind _kind)
		{
			defId = _defId;
			kind = _kind;
		}
	}

	public sealed class StatusSfxWatch
	{
		bool seen;
		StatusNetworked[] last;

		public void Observe(StatusNetworked[] _slots, List<StatusSfxEvent> _into)
		{
			if (!seen) {
				// Cloned because the caller refills the same array each call, so holding the
				// reference would make every later comparison see no change.
				last = (StatusNetworked[])_slots.Clone();
				seen = true;
				return;
			}
			for (int i = 0; i < _slots.Length; i++) {
				StatusNetworked before = last[i];
				StatusNetworked after = _slots[i];
				if (before.defId == after.defId && before.instanceId == after.instanceId) {
					// Same identity with a new duration counts as a reapply and sounds again.
					if (!StatusMath.IsEmpty(after) && before.durationTicks != after.durationTicks) {
						_into.Add(new StatusSfxEvent(after.defId, StatusSfxKind.Applied));
					}
					continue;
				}
				// A different identity in the slot means the old status was removed and the new
				// one applied, and either side is skipped when empty.
				if (!StatusMath.IsEmpty(before)) {
					_into.Add(new StatusSfxEvent(before.defId, StatusSfxKind.Removed));
				}
				if (!StatusMath.IsEmpty(after)) {
					_into.Add(new StatusSfxEvent(after.defId, StatusSfxKind.Applied));
				}
			}
			// Requires _slots to be no longer than the first snapshot; UnitSfx always passes its
			// fixed 16-entry array.
			Array.Copy(_slots, last, _slots.Length);
		}

		/// <summary>A status is live while it is set, has a positive rate and has ticks left.</summary>
		public static bool IsLive(StatusNetworked _e, int _tick)
		{
			return !StatusMath.IsEmpty(_e)
				&& _e.v0 > 0f
				&& StatusMath.RemainingTicks(_e, _tick) > 0;
		}
	}

	public sealed class UnitSfx
	{
		readonly SfxChangeWatch<byte> cast = new SfxChangeWatch<byte>();

		readonly SfxChangeWatch<byte> hit = new SfxChangeWatch<byte>();

		readonly SfxChangeWatch<byte> weaponSwitch = new SfxChangeWatch<byte>();

		readonly StatusSfxWatch statuses = new StatusSfxWatch();

		readonly SfxThrottle hitThrottle = new SfxThrottle();

		/// <summary>
		/// Shared by the apply sounds of ticking statuses and by the per-tick loop, so together
		/// they stay within burnSoundInterval.
		/// </summary>
		readonly SfxThrottle fire = new SfxThrottle();

		readonly StatusNetworked[] slots = new StatusNetworked[16];

		readonly List<StatusSfxEvent> events = new List<StatusSfxEvent>();

		public void Render(UnitBase _unit)
		{
			// Read before any early return so the watchers advance even when nothing can play.
			bool casting = cast.Changed(_unit.castSfxCounter);
			bool hurt = hit.Changed(_unit.hitSfxCounter);
			for (int i = 0; i < slots.Length; i++) {
				slots[i] = _unit.statusEffects[i];
			}
			events.Clear();
			statuses.Observe(slots, events);
			if (!SfxManager.Exists || !AudioManager.Exists) {
				return;
			}
			SfxManager m = SfxManager.Instance;
			if (!SfxRules.IsAudible(HasInputAuthority(_unit), m.hearOtherUnits)) {
				return;
			}
			GameObject at = _unit.gameObject;
			float now = Time.unscaledTime;
			if (casting) {
				Play(m, m.ForCast(_unit.castSfxSkillId, _unit.attackWeaponStep), at);
			}
			bool dying = SfxRules.IsDeathClear(_unit.networkCurHealth);
			foreach (StatusSfxEvent e in events) {
				if (e.kind == StatusSfxKind.Removed) {
					if (!dying) {
						Play(m, m.ForStatusRemoved(e.defId), at);
					}
				} else {
					AudioClip clip = m.ForStatusApplied(e.defId);
					if (m.ForStatusTick(e.defId) != null) {
						if (clip != null && fire.Allow(now, m.burnSoundInterval)) {
							Play(m, clip, at);
						}
					} else {
						Play(m, clip, at);
					}
				}
			}
			if (hurt && hitThrottle.Allow(now, m.hitSoundMinInterval)) {
				Play(m, m.characterHit, at);
			}
			int tick = (int)_unit.Runner.Tick;
			for (int i = 0; i < slots.Length; i++) {
				if (!StatusSfxWatch.IsLive(slots[i], tick)) {
					continue;
				}
				AudioClip clip = m.ForStatusTick(slots[i].defId);
				if (clip == null) {
					continue;
				}
				if (fire.Allow(now, m.burnSoundInterval)) {
					Play(m, clip, at);
				}
				// Stops at the first live slot with a tick clip, even when the throttle refuses,
				// so at most one tick sound plays per call.
				break;
			}
		}

		public void RenderPlayer(UnitPlayer _player)
		{
			// Changed runs first so the baseline updates even without managers.
			if (!weaponSwitch.Changed(_player.weaponSwitchCounter) || !SfxManager.Exists || !AudioManager.Exists) {
				return;
			}
			SfxManager m = SfxManager.Instance;
			if (!SfxRules.IsAudible(HasInputAuthority(_player), m.hearOtherUnits)) {
				return;
			}
			Play(m, m.weaponSwitch, _player.gameObject);
		}

		static bool HasInputAuthority(UnitBase _unit)
		{
			return _unit.Object != null && _unit.Object.IsValid && _unit.Object.HasInputAuthority;
		}

		static void Play(SfxManager _sfx, AudioClip _clip, GameObject _at)
		{
			if (_clip == null) {
				return;
			}
			if (!SfxManager.GameplayAllowed) {
				return;
			}
			AudioSource source = AudioManager.PlaySound(_clip, false, _sfx.worldVolume, _at, false, AudioManager.Instance.mixerGroupSoundEffects);
			_sfx.ApplyWorldSettings(source);
		}
	}
}
