/*
 * Checks the rules of the game without hosting a match. It covers perk level snapshots and their
 * differences, label translation with placeholders and fallbacks, damage resistance, cooldown
 * windows, status pulse timing and the XP curve. The perk test builds and registers the game's
 * content before it takes any snapshot. The other tests call static helpers with fixed inputs and
 * compare floats to three or four decimal places.
 */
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
            // This snapshot is taken before any XP is granted. It is the baseline both comparisons
            // below are made against.
            byte[] before = PerkState.NetworkHelper.MakeLevelSnapshot(player);

            PerkState telekinesis = player[(int)GameMode_withChronicle.PerkID.Telekinesis];
            // Granting exactly nextLevelXP is enough for telekinesis's next level, so its level
            // differs between the two snapshots.
            telekinesis.GrantXP(telekinesis.nextLevelXP, player, 0);
            List<PerkState> changed = PerkState.NetworkHelper.GetSnapshotDifferences(PerkDefinition.gamePerkDefinitions, player, before, PerkState.NetworkHelper.MakeLevelSnapshot(player));

            Assert.Contains(telekinesis, changed);
            // Every perk in the result has a level above 0, and the result follows the order of
            // gamePerkDefinitions. Comparing a snapshot with itself gives an empty list.
            Assert.True(changed.All(_p => _p.level > 0));
            Assert.Equal(changed.OrderBy(_p => PerkDefinition.gamePerkDefinitions.IndexOf(_p.definition)), changed);
            Assert.Empty(PerkState.NetworkHelper.GetSnapshotDifferences(PerkDefinition.gamePerkDefinitions, player, before, before));
        }

        [Fact]
        public void LabelsFillPlaceholdersAndShowTheKeyWhenMissing()
        {
            // The "own" and "required" entries fill the two version placeholders of the phrase.
            Assert.Equal("This game is version 1.0.0, but multiplayer needs version 2.0.0.",
                LabelManager.Translate("menu.main.versionGate.text", new Dictionary<string, string> { { "own", "1.0.0" }, { "required", "2.0.0" } }));
            // A key with no phrase comes back as the key itself. When a fallback is passed, the
            // fallback is returned instead.
            Assert.Equal("menu.nothing.here", LabelManager.Translate("menu.nothing.here"));
            Assert.Equal("fallback", LabelManager.Translate("menu.nothing.here", "fallback"));
        }

        [Fact]
        public void EveryFixedCombatLogKeyResolvesToAPhrase()
        {
            // A missing key translates to itself, so a result that differs from the key shows that
            // each fixed combat log key has a phrase.
            Assert.All(CombatLogKeys.Fixed(), _key => Assert.NotEqual(_key, LabelManager.Translate(_key)));
        }

        [Fact]
        public void ResistanceScalesDamageWithinItsBounds()
        {
            // The expected values fit damage × (1 − resistance), with resistance held between −1
            // and 0.75. So 0.5 gives 50, 0.9 acts as 0.75 and gives 25, and −3 acts as −1 and
            // gives 200.
            Assert.Equal(50f, DamageMath.Resist(100f, 0.5f), 3);
            Assert.Equal(25f, DamageMath.Resist(100f, 0.9f), 3);
            Assert.Equal(200f, DamageMath.Resist(100f, -3f), 3);
        }

        [Fact]
        public void ACooldownHoldsUntilTheLaterWindowOpens()
        {
            // Equal arguments are not blocked, so the boundary value itself counts as open.
            Assert.True(CooldownMath.IsBlocked(10f, 10.5f));
            Assert.False(CooldownMath.IsBlocked(10f, 10f));
            // With 10 against windows ending at 11 and 13, the result is 3, which is 13 − 10 from
            // the later window. At 14 both windows have passed, and the result is 0, not a
            // negative number.
            Assert.Equal(3f, CooldownMath.Remaining(10f, 11f, 13f), 3);
            Assert.Equal(0f, CooldownMath.Remaining(14f, 11f, 13f), 3);
        }

        [Fact]
        public void AStatusPulsesAfterItIsAppliedAndEndsWithItsDuration()
        {
            // A burn starting at tick 100 and lasting 50 ticks, pulsing every 20 (the last
            // argument). Tick 100 gives 0, tick 120 gives a full 20, and tick 130 gives 0 because
            // it falls between pulses.
            var burn = new StatusNetworked { defId = (byte)StatusID.Burn, startTick = 100, durationTicks = 50 };
            Assert.Equal(0, StatusMath.DotPulseTicks(burn, 100, 20));
            Assert.Equal(20, StatusMath.DotPulseTicks(burn, 120, 20));
            Assert.Equal(0, StatusMath.DotPulseTicks(burn, 130, 20));
            // The last tick deals the part since the last pulse.
            Assert.Equal(9, StatusMath.DotPulseTicks(burn, 149, 20));
            Assert.True(StatusMath.IsLive(burn, 149));
            Assert.False(StatusMath.IsLive(burn, 150));
            // A Mana Shield left without a duration is still not expired 99900 ticks after it
            // started.
            Assert.False(StatusMath.IsExpired(new StatusNetworked { defId = (byte)StatusID.ManaShield, startTick = 100 }, 100000));
        }

        [Fact]
        public void TheXpCurveRampsThenClimbsToItsCap()
        {
            XpCurve curve = XpCurve.Default;
            // An input of 0.25 gives 0.0625, which is 0.25 squared. 0.875 gives 1.25, 2 stops at
            // the cap of 1.5, and NaN gives 0 rather than NaN.
            Assert.Equal(0.0625f, curve.Factor(0.25f), 4);
            Assert.Equal(1.25f, curve.Factor(0.875f), 4);
            Assert.Equal(1.5f, curve.Factor(2f), 4);
            Assert.Equal(0f, curve.Factor(float.NaN), 4);
        }
    }
}
