/*
 * Chooses footstep, landing and jump-start clips for one unit and plays them at its GameObject.
 * FootstepSfx keeps the dead, audible and position state set by Observe, so Observe should run
 * before the play methods. Each clip set has its own FootstepPicker to avoid back-to-back repeats.
 * Walk and run steps share one SfxThrottle, and FootstepJumpWatch infers jump starts from grounded
 * changes.
 */
using System;
using UnityEngine;

namespace chronicle
{
	public static class FootstepRules
	{
		/// <summary>
		/// Looks for a whole '-'-separated token equal to "Run", ignoring case; "Hero-Run-Fwd"
		/// matches, "Hero-Running" does not.
		/// </summary>
		public static bool IsRunClip(string _clipName)
		{
			if (string.IsNullOrEmpty(_clipName)) {
				return false;
			}
			foreach (string part in _clipName.Split('-')) {
				if (string.Equals(part, "Run", StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}
			return false;
		}
	}

	public sealed class FootstepPicker
	{
		readonly Func<int, int> random;

		int last = -1;

		public FootstepPicker(Func<int, int> _random)
		{
			random = _random ?? (_max => UnityEngine.Random.Range(0, _max));
		}

		public int Next(int _count)
		{
			if (_count <= 0) {
				return -1;
			}
			if (_count == 1) {
				return last = 0;
			}
			// The first call, or a set that shrank below the remembered index, picks freely among
			// all entries.
			if (last < 0 || last >= _count) {
				return last = random(_count);
			}
			// Draws from one fewer slot and shifts picks at or above the previous index up by one,
			// so the previous index is skipped; with count 4 and last 2, draws 0, 1, 2 map to 0,
			// 1, 3.
			int pick = random(_count - 1);
			return last = pick >= last ? pick + 1 : pick;
		}
	}

	public sealed class FootstepJumpWatch
	{
		bool seen;
		bool wasGrounded;

		public bool Started(bool _grounded, float _verticalSpeed)
		{
			// The first call only records a baseline, and state updates on every call, so this
			// must run each frame to catch the step from grounded to airborne.
			bool started = seen && wasGrounded && !_grounded && _verticalSpeed > 1f;
			seen = true;
			wasGrounded = _grounded;
			return started;
		}
	}

	public sealed class FootstepSfx
	{
		readonly FootstepPicker walk;

		readonly FootstepPicker run;

		readonly FootstepPicker land;

		readonly FootstepPicker jumpStart;

		readonly SfxThrottle stepThrottle = new SfxThrottle();

		readonly FootstepJumpWatch jump = new FootstepJumpWatch();

		bool dead;

		bool audible;

		GameObject at;

		public FootstepSfx(Func<int, int> _random = null)
		{
			walk = new FootstepPicker(_random);
			run = new FootstepPicker(_random);
			land = new FootstepPicker(_random);
			jumpStart = new FootstepPicker(_random);
		}

		public void Observe(bool _dead)
		{
			dead = _dead;
		}

		public void Observe(bool _dead, bool _audible, GameObject _at)
		{
			dead = _dead;
			audible = _audible;
			at = _at;
		}

		public AudioClip PickStep(string _clipName, AudioClip[] _walk, AudioClip[] _run, float _now, float _minInterval)
		{
			if (dead) {
				return null;
			}
			bool isRun = FootstepRules.IsRunClip(_clipName);
			AudioClip[] set = isRun ? _run : _walk;
			if (set == null || set.Length == 0) {
				return null;
			}
			// Checked after the set is known non-empty, so a missing set does not use up the step
			// window that walk and run share.
			if (!stepThrottle.Allow(_now, _minInterval)) {
				return null;
			}
			return Pick(isRun ? run : walk, set);
		}

		public AudioClip PickLand(AudioClip[] _land)
		{
			return dead ? null : Pick(land, _land);
		}

		public AudioClip PickJumpStart(bool _grounded, float _verticalSpeed, AudioClip[] _set)
		{
			// Started runs before the dead check so the watch's grounded history stays current
			// while the unit is dead.
			if (!jump.Started(_grounded, _verticalSpeed) || dead) {
				return null;
			}
			return Pick(jumpStart, _set);
		}

		static AudioClip Pick(FootstepPicker _picker, AudioClip[] _set)
		{
			// The empty guard also keeps Next's -1 result from being used as an index.
			return _set == null || _set.Length == 0 ? null : _set[_picker.Next(_set.Length)];
		}

		public void PlayStep(AnimationEvent _event)
		{
			if (!TryManager(out SfxManager sfx)) {
				return;
			}
			AnimationClip clip = _event == null ? null : _event.animatorClipInfo.clip;
			Play(sfx, PickStep(clip == null ? null : clip.name, sfx.footstepWalk, sfx.footstepRun, Time.unscaledTime, sfx.footstepMinInterval));
		}

		public void PlayLand()
		{
			if (!TryManager(out SfxManager sfx)) {
				return;
			}
			Play(sfx, PickLand(sfx.footstepLand));
		}

		public void RenderJump(bool _grounded, float _verticalSpeed)
		{
			SfxManager sfx = SfxManager.Exists ? SfxManager.Instance : null;
			AudioClip clip = PickJumpStart(_grounded, _verticalSpeed, sfx == null ? null : sfx.footstepJumpStart);
			if (sfx != null && audible && AudioManager.Exists) {
				Play(sfx, clip);
			}
		}

		bool TryManager(out SfxManager _sfx)
		{
			_sfx = null;
			if (!audible || at == null || !SfxManager.Exists || !AudioManager.Exists) {
				return false;
			}
			_sfx = SfxManager.Instance;
			return true;
		}

		void Play(SfxManager _sfx, AudioClip _clip)
		{
			if (_clip == null || at == null) {
				return;
			}
			if (!SfxManager.GameplayAllowed) {
				return;
			}
			AudioSource source = AudioManager.PlaySound(_clip, false, _sfx.worldVolume, at, false, AudioManager.Instance.mixerGroupSoundEffects);
			_sfx.ApplyWorldSettings(source);
			if (source != null) {
				source.volume = _sfx.worldVolume * _sfx.footstepVolume;
			}
		}
	}
}
