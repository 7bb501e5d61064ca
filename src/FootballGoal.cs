/*
 * When a FootballBall enters this trigger, the football mode, if active, scores this goal's team
 * and the ball's last source; the ball is removed either way.
 */
using UnityEngine;
using Fusion;

namespace chronicle {
	public class FootballGoal : MonoBehaviour {
		[SerializeField] int team;
		void OnTriggerEnter(Collider other) {
			FootballBall ball = other.GetComponent<FootballBall>();
			if (ball != null) {
				GameMode_Playground_Football footballGameMode = GameModeManager.Instance.gameMode as GameMode_Playground_Football;
				if (footballGameMode != null)
					footballGameMode.ScoreGoal(team, ball.LastSource);
				ChronicleObject.DestroyChronicleObject(ball);
			}
		}
	}
}
