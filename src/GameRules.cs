using System.Collections.Generic;

namespace chronicle;

/// <summary>
/// Game-wide progression state for the current run. Conditions and the perk-buy gate read it at evaluation time; the
/// game mode's values flow in through <see cref="Configure"/>.
/// </summary>
public static class GameRules
{
    // A perk's cap from perkCaps; 0 when it has none.
    public static int PerkCapOf(int _perkID)
    {
        // Zero stands for "no cap" here, so a caller cannot tell an explicit cap of zero from an
        // absent one.
        if (!perkCaps.TryGetValue(_perkID, out int cap)) return 0;
        return cap;
    }

    /// <summary>
    /// The game mode's declared configuration: the initial act, the game-level perk cap, the tree-visibility discipline,
    /// the reachability settings and the optional per-perk caps.
    /// </summary>
    public static void Configure(
        Act _act,
        int _perkLevelCap = 0,
        TreeVisibility _treeVisibility = TreeVisibility.Next,
        Reachability _reachability = null,
        IReadOnlyDictionary<int, int> _perkCaps = null)
    {
        // Each call overwrites every setting; an omitted argument resets that setting to its
        // default rather than keeping the earlier value.
        act = _act;
        perkLevelCap = _perkLevelCap;
        modeTreeVisibility = _treeVisibility;
        reachability = _reachability;
        // A null map becomes empty so PerkCapOf never reads null.
        perkCaps = _perkCaps ?? new Dictionary<int, int>();
    }

    public static void SetStoryActs(bool _on) => storyActs = _on;

    /// <summary>
    /// Whether the mode's content filter <see cref="shownPerks"/> includes a perk; a null filter shows all.
    /// </summary>
    public static bool ShowsPerk(int _perkID)
    {
        if (shownPerks == null) return true;

        // This is a linear scan over the filter for every lookup; an empty, non-null filter hides
        // every perk.
        foreach (int id in shownPerks) if (id == _perkID) return true;
        return false;
    }

    public static void SetModeContent(IReadOnlyCollection<int> _shownPerks, bool _showsResearch, bool _showsPerks)
    {
        // A null collection means every perk is shown.
        shownPerks = _shownPerks;
        showsResearch = _showsResearch;
        showsPerks = _showsPerks;
    }

    public static Act act { get; private set; } = Act.I;
    public static int perkLevelCap { get; private set; } = 0;
    public static IReadOnlyDictionary<int, int> perkCaps { get; private set; } = new Dictionary<int, int>();
    public static bool storyActs { get; private set; } = false;
    // The mode's shown-content filter (null = all content) and the two surface flags — see <see cref="ShowsPerk"/>.
    public static IReadOnlyCollection<int> shownPerks { get; private set; } = null;
    public static bool showsResearch { get; private set; } = true;
    public static bool showsPerks { get; private set; } = true;
    public static Reachability reachability { get; private set; } = null;
    private static TreeVisibility modeTreeVisibility = TreeVisibility.Next;

    // The tree-visibility discipline, except under the dev override, which shows the full tree.
    public static TreeVisibility treeVisibility
        => DevOverride ? TreeVisibility.All : modeTreeVisibility;

    // Switched off: the tree shows what the game mode declares.
    private static bool DevOverride => false;
}
