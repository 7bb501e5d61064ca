using UnityEngine;

namespace chronicle {

/**
 * <summary>Receives the hero animation events and plays the footstep sounds</summary>
 */
public sealed class HeroAnimationEvents : MonoBehaviour {
	public FootstepSfx footsteps;

	public void FootL(AnimationEvent _event) {
		// Both feet share one handler; the event itself tells the sound which step it is.
		footsteps?.PlayStep(_event);
	}

	public void FootR(AnimationEvent _event) {
		footsteps?.PlayStep(_event);
	}

	/// <summary>
	/// Present so clips firing these events find a receiver.
	/// </summary>
	public void Hit() {
	}

	public void Shoot() {
	}

	public void Land() {
		footsteps?.PlayLand();
	}
}

}
