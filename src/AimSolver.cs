using UnityEngine;

namespace chronicle {

/**
 * <summary>
 * Ballistic aim for enemies: a raw projectile that leads a moving target, with
 * tunable uncertainty. Speed 0 models hitscan - straight aim at the current
 * position.
 * </summary>
 */
public static class AimSolver {
	/** <summary>
	 * Direction to fire along; false when no intercept lies within MAX_FLIGHT seconds,
	 * with _direction then pointing at the delayed position.
	 * </summary>
	 */
	public static bool Solve(Vector3 _shotOrigin, Vector3 _target, Vector3 _targetVelocity,
			float _speed, float _delaySeconds, float _leadSkill, float _errorDegrees,
			float _rollYaw01, float _rollPitch01, out Vector3 _direction) {
		Vector3 _aim = _target + _targetVelocity * _delaySeconds;
		Vector3 _toAim = _aim - _shotOrigin;
		// A pointless direction when origin and target coincide; forward keeps the output a unit
		// vector.
		Vector3 _fallback = (_toAim.sqrMagnitude > DEGENERATE) ? _toAim.normalized : Vector3.forward;

		if (_speed <= 0f) {
			//hitscan: the trace is instantaneous, lead would be a miss
			Vector3 _hitscanAim = _target - _shotOrigin;
			_direction = ApplyError(
					(_hitscanAim.sqrMagnitude > DEGENERATE) ? _hitscanAim.normalized : Vector3.forward,
					_errorDegrees,
					_rollYaw01,
					_rollPitch01);
			return true;
		}

		//fallback prediction: if no intercept within the evaluation window,
		//fire at the delayed position - still a sane shot
		_direction = _fallback;

		//closing time: |toAim + v*t|^2 == speed^2 * t^2
		float a = Vector3.Dot(_targetVelocity, _targetVelocity) - _speed * _speed;
		float b = 2f * Vector3.Dot(_targetVelocity, _toAim);
		float c = Vector3.Dot(_toAim, _toAim);

		float t;
		if (Mathf.Abs(a) < LINEAR_EPSILON) {
			//as fast as the target: single linear root
			if (Mathf.Abs(b) < NEAR_ZERO) {
				return false;
			}
			// Positive only when the target closes in, i.e. b < 0.
			t = -c / b;
			if (t <= 0f) {
				return false;
			}
		} else {
			float _disc = b * b - 4f * a * c;
			if (_disc < 0f) {
				//projectile cannot catch: never fire a guaranteed miss along a non-intercept
				return false;
			}
			float _sqrt = Mathf.Sqrt(_disc);
			float _t0 = (-b - _sqrt) / (2f * a);
			float _t1 = (-b + _sqrt) / (2f * a);
			float _min = Mathf.Min(_t0, _t1);
			float _max = Mathf.Max(_t0, _t1);
			//smallest future root; negative means the target already outran us forever
			t = (_min > 0f) ? _min : _max;
			if (t <= 0f) {
				return false;
			}
		}

		// More than 1.5 s of flight counts as no intercept, and the delayed-position fallback
		// stays.
		if (t > MAX_FLIGHT) {
			return false;
		}

		// _leadSkill scales the lead: 0 aims at the delayed point, 1 at the full intercept.
		Vector3 _lead = _aim + _targetVelocity * (t * _leadSkill) - _shotOrigin;
		if (_lead.sqrMagnitude < DEGENERATE) {
			_lead = _fallback;
		}
		_direction = ApplyError(_lead.normalized, _errorDegrees, _rollYaw01, _rollPitch01);
		return true;
	}

	public const float MAX_FLIGHT = 1.5f;
	const float LINEAR_EPSILON = 1e-4f;
	const float DEGENERATE = 1e-12f;
	const float NEAR_ZERO = 1e-8f;
	const float PITCH_SCALE = 0.5f;

	static Vector3 ApplyError(Vector3 _dir, float _error, float _rollYaw01, float _rollPitch01) {
		if (_error <= 0f) {
			return _dir;
		}
		//two independent rolls in [0,1) spread yaw and, half as wide, pitch
		float _yawDelta = (_rollYaw01 * 2f - 1f) * _error;
		float _pitchDelta = (_rollPitch01 * 2f - 1f) * _error * PITCH_SCALE;
		Vector3 _right = Vector3.Cross(Vector3.up, _dir);
		if (_right.sqrMagnitude < NEAR_ZERO) {
			//aiming straight up or down: pitch around right would be undefined
			_right = Vector3.right;
		}
		_right.Normalize();
		Vector3 _shot = Quaternion.AngleAxis(_yawDelta, Vector3.up) * _dir;
		_shot = Quaternion.AngleAxis(_pitchDelta, _right) * _shot;
		return _shot.normalized;
	}
}

}
