/*
 * Despawns networked objects through the Fusion runner; the static overloads send a GameObject or
 * a component to the instance method.
 */
using UnityEngine;
using Fusion;

namespace chronicle {
	public class ChronicleObject : NetworkBehaviour {
		public void DestroyChronicleObject() {
			NetworkObject nObj = gameObject.GetComponent<NetworkObject>();
			Runner.Despawn(nObj);
		}

		/// Fallback static function to destroy chronicle objects by reference
		public static void DestroyChronicleObject(GameObject _obj) {
			ChronicleObject cObj = _obj.GetComponent<ChronicleObject>();
			// A GameObject without a ChronicleObject is destroyed locally instead of despawned.
			if (cObj != null) cObj.DestroyChronicleObject();
			else Destroy(_obj);
		}

		public static void DestroyChronicleObject(ChronicleObject _obj) {
			_obj.DestroyChronicleObject();
		}
	}
}
