using UnityEngine;
using Fusion;

namespace chronicle {
	//a ball is a plain interactable
	public class FootballBall : Interactable {
	}
}
