/*
 * Each Aim call fades the look-at out when inactive, or blends it in and moves the target along
 * the clamped aim from origin.
 */
using UnityEngine;

namespace chronicle {

/**
 * <summary>Turns the hero's head toward the aim through the look-at component</summary>
 */
public sealed class HeroHeadLook : MonoBehaviour {
	[SerializeField]
	PerfectLookAt lookAt;

	[SerializeField]
	Transform target;

	[SerializeField]
	Transform origin;

	public void Aim(float _pitch, float _yaw, bool _active) {
		if (lookAt == null || target == null || origin == null) {
			return;
		}
		if (!_active) {
			if (lookAt.GetLookAtWeight() > 0f) {
				lookAt.SetLookAtWeight(0f);
			}
			return;
		}
		// Starting only below full weight and outside a transition keeps per-frame calls from
		// restarting the blend.
		if (lookAt.GetLookAtWeight() < 1f && !lookAt.IsInTransition()) {
			lookAt.EnablePerfectLookat(HeadLookMath.BLEND_IN_SECONDS, true);
		}
		target.position = HeadLookMath.TargetPoint(origin.position, transform.eulerAngles.y, _pitch, _yaw);
	}
}

}
