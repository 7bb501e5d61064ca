/*
 * Contract for an action with paired gates: CanStartAction and CanEndAction let a controller test
 * before StartAction and EndAction, and start and end listeners are added and removed in matching
 * pairs.
 */
using UnityEngine;
using UnityEngine.Events;
using RPGCharacterAnims.Lookups;

namespace RPGCharacterAnims.Actions
{
	public interface IActionHandler
	{
		bool CanStartAction(RPGCharacterController controller);
		void StartAction(RPGCharacterController controller, object context);
		void AddStartListener(System.Action callback);
		void RemoveStartListener(System.Action callback);
		bool IsActive();
		bool CanEndAction(RPGCharacterController controller);
		void EndAction(RPGCharacterController controller);
		void AddEndListener(System.Action callback);
		void RemoveEndListener(System.Action callback);
	}

}
