/*
 * Supplies the head-look numbers: pitch and yaw are clamped to fixed limits and turned into a
 * point a fixed distance ahead of an origin, and a bone rotation is matched to whichever of its
 * six local axes best follows a wanted forward.
 */
using UnityEngine;

namespace chronicle {

/**
 * <summary>
 * Limits and math for the head look: clamped pitch and yaw, the point the head looks at
 * and the bone axis that points forward.
 * </summary>
 */
public static class HeadLookMath {
	public const float PITCH_UP_LIMIT = 45f;
	public const float PITCH_DOWN_LIMIT = 45f;
	public const float YAW_LIMIT = 30f;
	public const float TARGET_DISTANCE = 10f;
	public const float BLEND_IN_SECONDS = 0.2f;
	public const float SMOOTHING = 10f;
	public const float HEAD_LIMIT = 25f;
	public const float NECK_LIMIT = 15f;
	public const float UPPER_CHEST_LIMIT = 15f;

	public static bool IsActive(bool _initialized, bool _isDead) {
		return _initialized && !_isDead;
	}

	/// <summary>
	/// Unity's Euler pitch is positive downward, so the negative bound limits looking up.
	/// </summary>
	public static float ClampPitch(float _pitch) {
		return Mathf.Clamp(_pitch, -PITCH_UP_LIMIT, PITCH_DOWN_LIMIT);
	}

	/// <summary>
	/// DeltaAngle takes the shortest signed turn: body 350, look 20 gives 30; body 0, look 90 gives
	/// 90, clamped to 30.
	/// </summary>
	public static float YawOffset(float _bodyYaw, float _lookYaw) {
		return Mathf.Clamp(Mathf.DeltaAngle(_bodyYaw, _lookYaw), -YAW_LIMIT, YAW_LIMIT);
	}

	public static Vector3 TargetPoint(Vector3 _origin, float _bodyYaw, float _pitch, float _lookYaw) {
		Quaternion _look = Quaternion.Euler(ClampPitch(_pitch), _bodyYaw + YawOffset(_bodyYaw, _lookYaw), 0f);
		return _origin + _look * Vector3.forward * TARGET_DISTANCE;
	}

	/** <summary>The bone's local axis that points closest to _forward</summary> */
	public static FwdDirection ForwardAxis(Quaternion _boneRotation, Vector3 _forward) {
		Vector3 _wanted = _forward.normalized;
		Vector3[] _axes = new Vector3[] {
			_boneRotation * Vector3.right,
			_boneRotation * Vector3.up,
			_boneRotation * Vector3.forward,
			_boneRotation * Vector3.left,
			_boneRotation * Vector3.down,
			_boneRotation * Vector3.back
		};
		FwdDirection[] _directions = new FwdDirection[] {
			FwdDirection.X_AXIS,
			FwdDirection.Y_AXIS,
			FwdDirection.Z_AXIS,
			FwdDirection.MINUS_X_AXIS,
			FwdDirection.MINUS_Y_AXIS,
			FwdDirection.MINUS_Z_AXIS
		};
		int _best = 0;
		// The strict comparison keeps the earlier axis on ties, so a zero _forward, with every dot
		// zero, yields X_AXIS.
		for (int i = 1; i < _axes.Length; i++) {
			if (Vector3.Dot(_axes[i], _wanted) > Vector3.Dot(_axes[_best], _wanted)) {
				_best = i;
			}
		}
		return _directions[_best];
	}
}

}
