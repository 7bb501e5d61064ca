using System.Collections.Generic;

namespace chronicle;

/// <summary>
/// The perk-id contract (07-02): base = 10,000 + (race-1) × 100, with a race's root perk at its
/// base. The numbers must agree with the game's PerkDefinition ids.
/// </summary>
public static class RaceRules
{
	/// <summary>Perk ids per race block.</summary>
	public const int BLOCK_SIZE = 100;

	/// <summary>Human's base; later races follow 100 at a time.</summary>
	public const int FIRST_BASE = 10000;

	/// <summary>Root perk level cap.</summary>
	public const int ROOT_LEVELS = 10;

	/// <summary>The roster-unlock mile on every race's ladder.</summary>
	public const int ROSTER_UNLOCK_LEVEL = 5;

	/// <summary>The awakening mile.</summary>
	public const int AWAKENED_LEVEL = 10;

	/// <summary>Root XP from level one to the awakening: the sum of the per-level lines (09-04).</summary>
	public const float ROOT_XP_TO_AWAKENING = 1600f;

	/// <summary>Ceiling of a race's strength drift.</summary>
	public const float CONVERGENCE_CEILING = 0.3f;

	/// <summary>Root XP is counted in played minutes (09-04).</summary>
	public const bool ROOT_XP_IS_TIME_BASED = true;

	/// <summary>The per-level lines, in root XP, from level one to ten: they sum to the awakening line.</summary>
	public static float[] RootXpThresholds()
	{
		// Nine lines cover levels one to nine into ten; they sum to 1600, ROOT_XP_TO_AWAKENING.
		return new float[9] { 20f, 30f, 50f, 80f, 140f, 200f, 280f, 350f, 450f };
	}

	/// <summary>Races currently on the roster, in roster order.</summary>
	public static readonly IReadOnlyList<CustomizableRace> All = new List<CustomizableRace>
	{
		CustomizableRace.Human,
		CustomizableRace.Dwarf,
		CustomizableRace.Elf,
		CustomizableRace.Orc
	};

	/// <summary>The first perk id of a race's block.</summary>
	public static int BaseOf(CustomizableRace _race)
	{
		// Race enum values start at one: value 1 gives 10000, value 3 gives 10200.
		return FIRST_BASE + ((int)_race - 1) * 100;
	}

	/// <summary>A race's root perk id: the opening perk of its road, the level a match's minutes land on (08-03).</summary>
	public static int RootOf(CustomizableRace _race)
	{
		return BaseOf(_race);
	}

	/// <summary>The race a game perk id belongs to, null for ids outside every roster race's block.</summary>
	public static CustomizableRace? RaceOfId(int _perkID)
	{
		// Ids below the first block belong to no race.
		if (_perkID < 10000)
		{
			return null;
		}
		// Integer division maps a whole block to one race: 10250 gives value 3.
		CustomizableRace customizableRace = (CustomizableRace)((_perkID - 10000) / 100 + 1);
		// Only races on the roster count, so a block of a race not in All reads null.
		foreach (CustomizableRace item in All)
		{
			if (item == customizableRace)
			{
				return customizableRace;
			}
		}
		return null;
	}
}
