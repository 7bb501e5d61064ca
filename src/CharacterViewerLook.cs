using System;
using Fusion;
using UnityEngine;
using Object = UnityEngine.Object;

namespace chronicle {
/**
 * <summary>
 * Applies a look received by wire to a preview character.
 *
 * Resending the bytes already shown changes nothing - the panel asks on every poll.
 * </summary>
 */
public class CharacterViewerLook {
	/// <summary>
	/// The model may be null; Show then reports false on every call and applies nothing.
	/// </summary>
	public CharacterViewerLook(Customizable _model) {
		model = _model;
	}

	public bool Show(byte[] _wire) {
		if (model == null) {
			return false;
		}
		if (shown != null && SameBytes(shown, _wire)) {
			return false;
		}

		CustomizableCatalog catalog = new CustomizableCatalog(model);
		CharacterAppearance look = LookWire.Decode(catalog, _wire);
		if (look == null) {
			//Garbage wire: show the guaranteed appearance instead of whatever was there.
			if (showsDefault) {
				return false;
			}
			model.Apply(HeroLooks.ForSingleplayer(catalog));
			// Cleared so that returning to the previously shown good bytes applies them again.
			shown = null;
			showsDefault = true;
			return true;
		}

		model.Apply(look);
		// A copy, so later changes to the caller's array cannot fake a match on the next poll.
		shown = (byte[])_wire.Clone();
		showsDefault = false;
		return true;
	}

	readonly Customizable model;
	byte[] shown;
	bool showsDefault;

	static bool SameBytes(byte[] _a, byte[] _b) {
		if (_a == null || _b == null || _a.Length != _b.Length) {
			return false;
		}
		for (int i = 0; i < _a.Length; i++) {
			if (_a[i] != _b[i]) {
				return false;
			}
		}
		return true;
	}
}

}
