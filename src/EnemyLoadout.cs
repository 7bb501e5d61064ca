using System.Collections.Generic;

namespace chronicle {

/**
 * <summary>
 * A loadout entry: which skill role a bot holds, in which slot and with which
 * definition id.
 * </summary>
 */
public readonly struct EnemySkillSlot {
	public readonly EnemySkillRole role;

	/** <summary>Slot index the role occupies</summary> */
	public readonly int slot;

	/** <summary>Definition id of the skill</summary> */
	public readonly int definitionId;

	public EnemySkillSlot(EnemySkillRole _role, int _slot, int _definitionId) {
		role = _role;
		slot = _slot;
		definitionId = _definitionId;
	}
}

/**
 * <summary>
 * An authored bot: archetype id, display name, stats resource, perk tier,
 * skill loadout, tuning and race. Immutable once built.
 * </summary>
 */
public sealed class EnemyArchetype {
	/// <summary>
	/// Kept as given, so changes made to that array by the caller show in loadout.
	/// </summary>
	readonly EnemySkillSlot[] slots;

	public EnemyArchetypeId id {
		get;
	}

	/** <summary>For logs and debug overlays</summary> */
	public string displayName {
		get;
	}

	/** <summary>Resources stats key</summary> */
	public string statsResource {
		get;
	}

	public SwiftStartingTier perkTier {
		get;
	}

	/// <summary>
	/// Exposed read-only; a caller can still cast it back to the array.
	/// </summary>
	public IReadOnlyList<EnemySkillSlot> loadout {
		get {
			return slots;
		}
	}

	public EnemyTuning tuning {
		get;
	}

	/** <summary>Customization race the bot is shown with</summary> */
	public CustomizableRace race {
		get;
	}

	public EnemyArchetype(
			EnemyArchetypeId _id,
			string _displayName,
			string _statsResource,
			SwiftStartingTier _perkTier,
			EnemySkillSlot[] _loadout,
			EnemyTuning _tuning,
			CustomizableRace _race = CustomizableRace.Human) {
		id = _id;
		race = _race;
		displayName = _displayName;
		statsResource = _statsResource;
		perkTier = _perkTier;
		slots = _loadout;
		tuning = _tuning;
	}

	/** <summary>Whether this loadout fills the family slot for this role</summary> */
	public bool Has(EnemySkillRole _role) {
		return SlotOf(_role) >= 0;
	}

	/** <summary>Slot index for _role, or -1 if not equipped</summary> */
	public int SlotOf(EnemySkillRole _role) {
		// The first entry with the role wins; later entries with the same role are never found.
		for (int n = 0; n < slots.Length; n++) {
			if (slots[n].role == _role) {
				return slots[n].slot;
			}
		}
		return -1;
	}
}

}
