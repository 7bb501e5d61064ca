/*
 * A KCC processor that takes over movement for a unit registered in UnitBase.KCC_UnitDict while it
 * is dashing. It replaces kinematic direction, speed and velocity with the dash values, and zeroes
 * dynamic velocity for air dashes. After a move step it snaps ground dashes back down onto
 * walkable ground. When the unit is not dashing and airborne, it only removes the vertical part of
 * kinematic velocity.
 */
using Fusion.Addons.KCC;
using UnityEngine;

namespace chronicle
{
// Drives KCC dash movement from UnitBase dash state.
// airDash, groundStick, minGroundDot and upSlopeAssist are read from DashInfo.
public class UnitDashProcessor : KCCProcessor, ISetKinematicDirection, ISetKinematicSpeed, ISetKinematicVelocity, ISetDynamicVelocity, IAfterMoveStep
{
	private KCCData _overlapData = new KCCData();
	private KCCOverlapInfo _overlapInfo = new KCCOverlapInfo();

	private const float PRIORITY = -100f;

	public override float GetPriority(KCC kcc)
	{
		return PRIORITY;
	}

	public void Execute(ISetKinematicDirection stage, KCC kcc, KCCData data)
	{
		if (!TryGetDashingUnit(kcc, out UnitBase unit)) return;

		data.KinematicDirection = unit.dashDirection;
	}

	public void Execute(ISetKinematicSpeed stage, KCC kcc, KCCData data)
	{
		if (!TryGetDashingUnit(kcc, out UnitBase unit)) return;
		
		data.KinematicSpeed = unit.dashSpeed;
	}

	public void Execute(ISetKinematicVelocity stage, KCC kcc, KCCData data)
	{
		// Looks up the unit directly, since non-dashing units are handled here too.
		if (!UnitBase.KCC_UnitDict.TryGetValue(kcc, out UnitBase unit)) return;

		if (unit.isDashing == false)
		{
			// Airborne non-dashing units lose any vertical kinematic component.
			if (data.IsGrounded == false && data.KinematicVelocity.y != 0f)
			{
				data.KinematicVelocity = data.KinematicVelocity.OnlyXZ();
			}
			return;
		}

		Vector3 dashDirection = unit.dashDirection;
		DashInfo dashInfo = unit.dashInfo;

		// Ground dashes on stickable ground are redirected along the surface.
		if (dashInfo.airDash == false && data.IsGrounded && IsStickable(data.GroundNormal, dashInfo.minGroundDot) &&
			KCCPhysicsUtility.ProjectOnGround(data.GroundNormal, dashDirection, out Vector3 rejectedDirection))
		{
			// Uphill, upSlopeAssist is added before normalizing, so speed stays dashSpeed. For
			// example, (0.8, 0.2, 0) with an assist of 0.3 becomes (0.8, 0.5, 0) normalized.
			if (rejectedDirection.y > 0f)
			{
				rejectedDirection += Vector3.up * dashInfo.upSlopeAssist;
			}
			dashDirection = rejectedDirection.normalized;
		}

		data.KinematicVelocity = dashDirection * unit.dashSpeed;
	}

	public void Execute(ISetDynamicVelocity stage, KCC kcc, KCCData data)
	{
		if (!TryGetDashingUnit(kcc, out UnitBase unit)) return;

		// Ground dashes keep their dynamic velocity; air dashes move in a straight line.
		if (unit.dashInfo.airDash == false) return;

		data.DynamicVelocity = Vector3.zero;
	}

	public void Execute(AfterMoveStep stage, KCC kcc, KCCData data)
	{
		if (!TryGetDashingUnit(kcc, out UnitBase unit)) return;

		DashInfo dashInfo = unit.dashInfo;

		if (dashInfo.airDash || dashInfo.groundStick <= 0f) return;

		// Runs only on the step where the unit has just left the ground, and not while jumping or
		// stepping up.
		if (data.IsGrounded || data.WasGrounded == false) return;
		if (data.JumpFrames > 0 || data.IsSteppingUp || data.WasSteppingUp) return;

		// Steps are at most a quarter of the radius. With radius 0.5 and groundStick 0.3, that is
		// ceil(2.4) = 3 steps of 0.1.
		float subStep = kcc.Settings.Radius * 0.25f;
		int subSteps  = Mathf.CeilToInt(dashInfo.groundStick / subStep);
		float stepDistance = dashInfo.groundStick / subSteps;

		// Check if there is any collider under
		kcc.CapsuleOverlap(_overlapInfo, data.TargetPosition - new Vector3(0f, dashInfo.groundStick, 0f), kcc.Settings.Radius * 1.5f, kcc.Settings.Height + dashInfo.groundStick, QueryTriggerInteraction.Ignore);

		// With no collider within groundStick below, there is nothing to snap to.
		if (_overlapInfo.ColliderHitCount == 0) return;

		// Step down to snap to the ground
		_overlapData.CopyFromOther(data);
		// Works on a copy, so data changes only if a stickable ground is found.
		for (int i = 0; i < subSteps; i++)
		{
			_overlapData.TargetPosition.y -= stepDistance;
			kcc.ResolvePenetration(_overlapInfo, _overlapData, depenetrationPasses: 1, allowStepOffset: false, allowSnapToGround: false);

			// The first grounded step decides: too steep a surface ends the snap and the unit
			// keeps sliding.
			if (_overlapData.IsGrounded == true)
			{
				// We can stick only on stickable types, otherwise we keep sliding
				if (IsStickable(_overlapData.GroundNormal, dashInfo.minGroundDot) == false)
					return;

				data.TargetPosition = _overlapData.TargetPosition;
				data.IsGrounded = true;
				data.GroundNormal = _overlapData.GroundNormal;
				data.GroundTangent = _overlapData.GroundTangent;
				data.GroundPosition = _overlapData.GroundPosition;
				data.GroundDistance = 0f;
				data.GroundAngle = _overlapData.GroundAngle;
				data.IsSnappingToGround = true;
				return;
			}
		}
	}

	protected bool TryGetDashingUnit(KCC kcc, out UnitBase unit)
	{
		return UnitBase.KCC_UnitDict.TryGetValue(kcc, out unit) && unit.isDashing;
	}

	/// <summary>
	/// The dot product with up is the cosine of the slope angle. For example, minGroundDot 0.7
	/// allows slopes up to about 45.6 degrees.
	/// </summary>
	protected static bool IsStickable(Vector3 _groundNormal, float _minGroundDot)
	{
		return Vector3.Dot(_groundNormal, Vector3.up) >= _minGroundDot;
	}
}
}
