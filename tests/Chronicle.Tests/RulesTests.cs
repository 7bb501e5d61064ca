using System.Collections.Generic;
using System.Linq;
using chronicle;
using Host;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>Rules the jobs rest on, through the game's own content and lookups.</summary>
    public class RulesTests : GameTest
    {
        [Fact]
        public void APerkSyncSendsOnlyThePerksWhoseLevelChanged()
        {
            ChronicleContent.BuildPerksAndStats(out _, out List<PerkDefinition> perks, out _, out List<StatDefinition> stats);
            ChronicleContent.BuildSkills(out _, out List<SkillDefinition> skills);
            ContentRegistry.Register(perks, stats, skills, Act.I, 0, TreeVisibility.Next, false, null, null);
            Dictionary<int, PerkState> player = PerkState.MakePerkStateDictionary(perks);
            byte[] before = PerkState.NetworkHelper.MakeLevelSnapshot(player);

            PerkState telekinesis = player[(int)GameMode_withChronicle.PerkID.Telekinesis];
            telekinesis.GrantXP(telekinesis.nextLevelXP, player, 0);
            List<PerkState> changed = PerkState.NetworkHelper.GetSnapshotDifferences(PerkDefinition.gamePerkDefinitions, player, before, PerkState.NetworkHelper.MakeLevelSnapshot(player));

            Assert.Contains(telekinesis, changed);
            Assert.True(changed.All(_p => _p.level > 0));
            Assert.Equal(changed.OrderBy(_p => PerkDefinition.gamePerkDefinitions.IndexOf(_p.definition)), changed);
            Assert.Empty(PerkState.NetworkHelper.GetSnapshotDifferences(PerkDefinition.gamePerkDefinitions, player, before, before));
        }

        [Fact]
        public void LabelsFillPlaceholdersAndShowTheKeyWhenMissing()
        {
            Assert.Equal("This game is version 1.0.0, but multiplayer needs version 2.0.0.",
                LabelManager.Translate("menu.main.versionGate.text", new Dictionary<string, string> { { "own", "1.0.0" }, { "required", "2.0.0" } }));
            Assert.Equal("menu.nothing.here", LabelManager.Translate("menu.nothing.here"));
            Assert.Equal("fallback", LabelManager.Translate("menu.nothing.here", "fallback"));
        }

        [Fact]
        public void WithoutTheApiMultiplayerStaysHeld()
        {
            // Half a second: the refused connection comes back well within it.
            Until(() => false, 0.5f);
            Assert.False(TextConsole.Find("Multiplayer").enabledInHierarchy);
            Assert.NotNull(TextConsole.Find("VersionChecking"));
        }
    }
}
