using System.Collections.Generic;

namespace chronicle;

/// <summary>
/// The warband page's view of one race.
/// </summary>
public sealed class RaceEntryView
{
	/// <summary>The race this entry shows.</summary>
	public CustomizableRace race;

	/// <summary>The id of the race's root perk, its road-wide level.</summary>
	public int rootPerkID;

	/// <summary>True once the root perk shows a level of one or more.</summary>
	public bool known;

	/// <summary>True while the race is freshly met: level one, no time banked, not available from the start.</summary>
	public bool isNew;

	/// <summary>The root perk's current level, zero when the race is unknown.</summary>
	public int level;

	/// <summary>The road's top level.</summary>
	public int maxLevel;

	/// <summary>Played minutes since level one: banked root time, the awakening's own unit (09-04).</summary>
	public float totalMinutes;

	/// <summary>Banked saved-match minutes not yet over the current level's line.</summary>
	public float minutesInLevel;

	/// <summary>The line the current level sits below.</summary>
	public float minutesForLevel;

	/// <summary>The race's banner, for the roster list.</summary>
	public UnityEngine.Texture2D icon;
}

/// <summary>
/// One condition of a race perk, as the progress page and the select-screen card render it (08-04).
/// </summary>
public sealed class RaceConditionView
{
	/// <summary>
	/// The condition's sentence, already localized.
	/// </summary>
	public string text;

	/// <summary>The condition's own progress text, "12 / 100"; empty when it has nothing to count.</summary>
	public string progress;

	/// <summary>Progress as a 0..1 fraction for the bar; -1 while there is nothing to draw.</summary>
	public float fraction = -1f;

	/// <summary>True while the condition is satisfied.</summary>
	public bool met;

	/// <summary>True when the condition is the race's own root-perk level.</summary>
	public bool isRootGate;
}

/// <summary>
/// Which of a ladder row's two cells a perk sits in (08-02), or the race's root.
/// </summary>
public enum RaceNodeKind
{
	/// <summary>The race's root perk.</summary>
	Root,

	/// <summary>A perk whose only condition is the root's level.</summary>
	Spine,

	/// <summary>A perk that needs a deed beside the root's level.</summary>
	Deed,
}

/// <summary>
/// A perk placed on a progress page's road: what it is, when its road reaches it, and whether the
/// race has its level there (08-02).
/// </summary>
public sealed class RaceNodeView
{
	/// <summary>
	/// Game perk id; for the root this is the race's base id.
	/// </summary>
	public int perkID;

	/// <summary>
	/// Root, Spine or Deed is set from the perk's conditions, not its id.
	/// </summary>
	public RaceNodeKind kind;

	/// <summary>Fallback-capable name key, straight off the definition.</summary>
	public string nameKey;

	/// <summary>
	/// Copied from the definition; may be unset.
	/// </summary>
	public UnityEngine.Texture2D icon;

	/// <summary>The root level the node's gate condition asks for.</summary>
	public int gateLevel;

	/// <summary>The cumulative-minutes line the road reaches gateLevel at (09-01).</summary>
	public float gateMinutes;

	/// <summary>Minutes left before the road reaches the line; zero once it has.</summary>
	public float minutesToGate;

	/// <summary>True once the root's level reaches the node's gate level.</summary>
	public bool gateReached;

	/// <summary>True once the perk shows any level of its own.</summary>
	public bool reached;

	/// <summary>
	/// The perk's shown level, zero before it shows one.
	/// </summary>
	public int level;

	/// <summary>
	/// The perk's own cap from its definition.
	/// </summary>
	public int maxLevel;

	/// <summary>
	/// XP banked inside the current level, not the total since level one.
	/// </summary>
	public float xp;

	/// <summary>The perk's total XP at its next level, for a deed node's own progress.</summary>
	public float nextXP;

	/// <summary>The perk's conditions.</summary>
	public List<RaceConditionView> conditions = new List<RaceConditionView>();

	/// <summary>The first condition that is not the race's own root gate.</summary>
	public RaceConditionView deed;
}

/// <summary>
/// What a mile of the ladder marks (09-01): a plain training level, the road's start, a roster
/// unlock, or the awakening.
/// </summary>
public enum RaceRowMark
{
	/// <summary>
	/// A plain level with no extra mark.
	/// </summary>
	Training,

	/// <summary>The road's first mile shows its starting condition instead of an unlock.</summary>
	Start,

	/// <summary>
	/// Set only on level five; only these rows fill unlocks.
	/// </summary>
	RosterUnlock,

	/// <summary>
	/// Set only on level ten.
	/// </summary>
	Awakening,
}

/// <summary>
/// One mile of a race's road: the level, the cumulative-minutes line the road reaches it at, and the
/// perks gated there.
/// </summary>
public sealed class RaceRowView
{
	/// <summary>
	/// One-based: rows run from 1 to the root's maxLevel.
	/// </summary>
	public int level;

	/// <summary>Played minutes since level one that fill the road to this level's line (09-04).</summary>
	public float cumulativeMinutes;

	/// <summary>True once the race's level has reached this row.</summary>
	public bool reached;

	/// <summary>
	/// Chosen by level number alone: 1 Start, 5 RosterUnlock, 10 Awakening, else Training.
	/// </summary>
	public RaceRowMark mark;

	/// <summary>The spine perk whose gate is this level; null when there is none.</summary>
	public RaceNodeView spine;

	/// <summary>The deed perk at this gate level; null when there is none.</summary>
	public RaceNodeView deed;

	/// <summary>The roster races this level opens, for a roster-unlock mile (08-03).</summary>
	public List<CustomizableRace> unlocks = new List<CustomizableRace>();

	/// <summary>The subset of unlocks the player knows: only those stay named (08-06).</summary>
	public List<CustomizableRace> knownUnlocks = new List<CustomizableRace>();
}

/// <summary>
/// One race's bonus-level progress, shaped for the progress page (08-02).
/// </summary>
public sealed class RaceLadderView
{
	/// <summary>
	/// The race whose road this is.
	/// </summary>
	public CustomizableRace race;

	/// <summary>The root perk: what a match's minutes land on, and the road the marks hang off (08-03).</summary>
	public RaceNodeView root;

	/// <summary>The race's level, zero while nothing is played.</summary>
	public int level;

	/// <summary>
	/// Root perk's cap; rows run from one up to it.
	/// </summary>
	public int maxLevel;

	/// <summary>Played minutes since level one, the awakening's own unit (09-04).</summary>
	public float totalMinutes;

	/// <summary>Banked saved-match minutes not yet over the current level's line.</summary>
	public float minutesInLevel;

	/// <summary>The line the current level sits below.</summary>
	public float minutesForLevel;

	/// <summary>The minute line earning level ten is on: the road's awakening row.</summary>
	public float awakeningMinutes;

	/// <summary>True once the race is at level ten.</summary>
	public bool awakened;

	/// <summary>The road, one row per level from one to the top.</summary>
	public List<RaceRowView> rows = new List<RaceRowView>();

	/// <summary>Every perk marked on the road, spine and deed.</summary>
	public List<RaceNodeView> nodes = new List<RaceNodeView>();
}

/// <summary>
/// One race's card on the select screen: the level the race brings into a match, its XP there, and
/// how far the next level is from saved matches (08-04).
/// </summary>
public sealed class RaceCardView
{
	/// <summary>
	/// Set even when shown is false, so the card can still be keyed by race.
	/// </summary>
	public CustomizableRace race;

	/// <summary>False while the race's root perk is missing from the data: the card renders nothing.</summary>
	public bool shown;

	/// <summary>The race's root level right now (09-01).</summary>
	public int level;

	/// <summary>
	/// Zero while shown is false.
	/// </summary>
	public int maxLevel;

	/// <summary>Saved-match minutes banked since the race's last level (09-01).</summary>
	public float minutesInLevel;

	/// <summary>The line this level sits below.</summary>
	public float minutesForLevel;

	/// <summary>Minutes left until the race's next level. Fractional: the page rounds it up.</summary>
	public float minutesToNext;

	/// <summary>Progress toward the next level, 0..1.</summary>
	public float fraction;

	/// <summary>True at the top level: the bar is full and the line reads "Awakened".</summary>
	public bool atMax;

	/// <summary>Played minutes since level one, the awakening's own unit (09-04).</summary>
	public float totalMinutes;

	/// <summary>Minutes this match banked for the race: the delta against the previous saved levels
	/// (08-05).</summary>
	public float gainMinutes;

	/// <summary>True in a match ruleset that turns race effects off; the card still shows.</summary>
	public bool inactiveHere;

	/// <summary>"+60 min" belongs in view only when the match banked a whole minute: the delta carries
	/// its fraction, and the page floors it for the gain line too (09-03).</summary>
	public bool HasGain => UnityEngine.Mathf.FloorToInt(gainMinutes + 0.0001f) >= 1;
}
