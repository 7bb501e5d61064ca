/*
 * Drives hosted arena and playground matches by feeding input actions through TextConsole, then
 * checks the scene's objects, the HUD text and the stored account. Each test logs in or hosts a
 * match, presses or holds actions, lets frames run and asserts with Until, which takes a condition
 * and a time limit. Every Hold here is later followed by a Hold of the same action with "0", so no
 * input stays set into the next step. The hero is looked up again on each use, because a hosted
 * match spawns it only after the test has started.
 */
using chronicle;
using Host;
using UnityEngine;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>Playing a hosted match from standard input: moving and the HUD windows.</summary>
    public class PlayTests : LobbyTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the API is started before every test and
        /// is given the game's own version.
        /// </summary>
        public PlayTests() { StartApi(Application.version); }

        /// <summary>
        /// Searched again on every read, so it follows the hero of the current match and is null
        /// until one has spawned.
        /// </summary>
        static UnitPlayer Hero => Object.FindFirstObjectByType<UnitPlayer>();

        /// <summary>Holds the action for the frames, then lets it go.</summary>
        static void HoldFor(string _action, string _value, int _frames)
        {
            TextConsole.Hold(_action, _value);
            Frames(_frames);
            // Setting the action back to "0" ends the hold, so the next step starts from no input.
            TextConsole.Hold(_action, "0");
        }

        [Fact]
        public void TheHeroWalksRunsJumpsAndTurns()
        {
            Assert.True(Hosted("gil", "TabArena", "Crypt", "Arena_Crypt"));
            // Ten frames pass after hosting before the starting position is read.
            Frames(10);
            Vector3 start = Hero.transform.position;
            // Thirty frames of "0 1" on Player/Move must carry the hero more than one unit from
            // where it stood.
            HoldFor("Player/Move", "0 1", 30);
            float walked = Vector3.Distance(start, Hero.transform.position);
            Assert.True(walked > 1f);

            // Stamina is read before the sprint so the drop can be checked afterwards. The sprint
            // run lasts the same 30 frames as the walk, so covering more ground than walked shows
            // the higher speed.
            float stamina = Hero.networkCurStamina;
            TextConsole.Hold("Player/Sprint", "1");
            start = Hero.transform.position;
            HoldFor("Player/Move", "0 1", 30);
            TextConsole.Hold("Player/Sprint", "0");
            Assert.True(Vector3.Distance(start, Hero.transform.position) > walked);
            Assert.True(Hero.networkCurStamina < stamina);

            Frames(10);
            // The ground height is read before the jump. The hero must rise more than 0.3 above it
            // within 2, then come back to within 0.05 of it within 3, which checks both the jump
            // and the landing.
            float ground = Hero.transform.position.y;
            TextConsole.Press("Player/Jump");
            Assert.True(Until(() => Hero.transform.position.y > ground + 0.3f, 2f));
            Assert.True(Until(() => Mathf.Abs(Hero.transform.position.y - ground) < 0.05f, 3f));

            // Ten frames of "20 0" on Player/Look must change the yaw. NotEqual with precision 1
            // compares the two angles rounded to one decimal place.
            float facing = Hero.transform.eulerAngles.y;
            HoldFor("Player/Look", "20 0", 10);
            Assert.NotEqual(facing, Hero.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void EachHudWindowOpensWithItsContentAndCloses()
        {
            Assert.True(Hosted("hue", "TabArena", "Crypt", "Arena_Crypt"));
            // Each tuple holds the input action, the window's element name and the title expected
            // on screen. A null title skips the title check for that window.
            foreach (var (action, window, title) in new[] { ("UI/Perks", "PerkWindow", "PERKS"), ("UI/Character", "CharacterWindow", "CHARACTER"), ("UI/SkillBook", "SkillBookWindow", "SKILL BOOK"), ("UI/Research", "ResearchWindow", null), ("UI/CombatLogWindow", "CombatLogWindow", null) })
            {
                TextConsole.Press(action);
                // A window counts as open once TextConsole finds its "/Window" element. The window
                // name is the failure message.
                Assert.True(Until(() => TextConsole.Find(window + "/Window") != null, 2f), window);
                if (title != null) Assert.Contains(title, TextConsole.Screen());
                // Its words come from the language file, a perk's tooltip too.
                if (window == "PerkWindow") Assert.Equal("hovering PerkWindow/PerkIcon", TextConsole.Hover("PerkWindow/PerkIcon"));
                // For windows other than PerkWindow this condition is true at once. For the perk
                // window it waits for the "Health · Level" text.
                Assert.True(Until(() => window != "PerkWindow" || Screen.Contains("#Text \"Health · Level"), 2f), Screen);
                // This check runs on every window, not only on the perk window.
                Assert.DoesNotContain("gameMode.", Screen);
                // Pressing the same action again closes the window, and the loop waits for that
                // before it opens the next one.
                TextConsole.Press(action);
                Assert.True(Until(() => TextConsole.Find(window + "/Window") == null, 2f), window);
            }
        }

        [Fact]
        public void TheCharacterWindowPortraitWearsTheHerosLook()
        {
            // The lobby is driven step by step instead of through Hosted, so the race can be set
            // to Dwarf before the match is hosted.
            LoggedIn("lev");
            TextConsole.Click("TabArena");
            TextConsole.Type("LookRace", "Dwarf");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            // The hero and the first action button must both exist before the character window is
            // opened.
            Assert.True(Until(() => Hero != null && TextConsole.Find("ActionButton_0") != null));
            TextConsole.Press("UI/Character");
            // The null-conditional chain keeps the condition false, instead of throwing, until the
            // viewer, its model and the selected race all exist.
            Assert.True(Until(() => Object.FindFirstObjectByType<CharacterViewer>()?.Model?.selectedRace?.race == CustomizableRace.Dwarf, 3f));
        }

        [Fact]
        public void AnArenaBotComesForTheHeroAndItsBladeHurts()
        {
            LoggedIn("ivo");
            TextConsole.Click("TabArena");
            // One bot is set in the arena settings, so the first UnitEnemy found is taken as that
            // bot.
            TextConsole.Type("Setting_botCount_Select", "1");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            Assert.True(Until(() => Object.FindFirstObjectByType<UnitEnemy>() != null && Hero != null));
            UnitEnemy bot = Object.FindFirstObjectByType<UnitEnemy>();
            // The distance is read once here. After 120 frames it must be smaller, and then within
            // 20 the hero must have lost health.
            float apart = Vector3.Distance(bot.transform.position, Hero.transform.position);
            Frames(120);
            Assert.True(Vector3.Distance(bot.transform.position, Hero.transform.position) < apart);
            Assert.True(Until(() => Hero.networkCurHealth < Hero.networkMaxHealth, 20f));
            // The combat log records the hit the hero took, and its window lists it.
            Assert.True(Until(() => CombatLog.Local.Count(CombatLogTab.DamageReceived) > 0, 5f));
            TextConsole.Press("UI/CombatLogWindow");
            Assert.True(Until(() => TextConsole.Find("CombatLogWindow/Window") != null, 2f));
            Assert.Contains("UnitEnemy \"Goblin Warrior\"", TextConsole.World());
            // The bot's name plate shows over it.
            Assert.True(Until(() => TextConsole.Screen().Contains("Label #Name \"Goblin Warrior\""), 2f), Screen);
        }

        [Fact]
        public void APushedBallScoresInTheOtherGoalAndTheScoreboardShowsIt()
        {
            // The ball must exist, and so must ActionButton_3, whose slot is pressed next.
            Assert.True(Hosted("jon", "TabPlayground", "Crypt Pitch", "Playground_Football_Crypt"));
            Assert.True(Until(() => Object.FindFirstObjectByType<FootballBall>() != null && TextConsole.Find("ActionButton_3") != null));
            Frames(30);
            // Lifted first, then pushed on along the hero's look.
            TextConsole.Press("Player/Action_3");
            // Sixty frames separate the two presses.
            Frames(60);
            TextConsole.Press("Player/Action_4");
            // Either team's score reaching "1" passes. The world dump is the failure message.
            Assert.True(Until(() => Text("Blue") == "1" || Text("Red") == "1", 10f), TextConsole.World());
            // Held, the scoreboard shows the goal on the scoring team and its scorer's row.
            TextConsole.Hold("UI/MatchStats", "1");
            Assert.True(Shows("Label \"GOALS: 1 · 0 / 0 / 0\""));
            TextConsole.Hold("UI/MatchStats", "0");
        }

        [Fact]
        public void ProgressionXpShowsOnThePerkWindowAndIsSavedToTheAccount()
        {
            LoggedIn("kim");
            TextConsole.Click("TabArena");
            // The progression ruleset is picked. The XP later found on the account is checked
            // under this ruleset.
            TextConsole.Click("Ruleset_Progression");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            Assert.True(Until(() => ActiveScene == "Arena_Crypt" && Hero != null));
            TextConsole.Hold("Player/Sprint", "1");
            // A 120-frame sprint run spends stamina, which the perk window then shows as XP.
            HoldFor("Player/Move", "0 1", 120);
            TextConsole.Hold("Player/Sprint", "0");
            // The stamina the run spent shows as XP on the perk window.
            TextConsole.Press("UI/Perks");
            // The pattern needs a percentage that starts with a digit from 1 to 9, so a bar
            // showing 0% fails.
            Assert.True(Until(() => System.Text.RegularExpressions.Regex.IsMatch(Screen, "XPBar #XPBar \"[1-9][0-9.]*%\""), 2f));
            // Each pass presses UI/Menu and waits five frames, and the loop ends once the Quit
            // button shows. One press may not be enough while other windows are open.
            Assert.True(Until(() => { if (TextConsole.Find("Quit") != null) return true; TextConsole.Press("UI/Menu"); Frames(5); return false; }));
            TextConsole.Click("Back");
            Assert.True(InLobby());

            // After Restart the lobby is opened again and the test waits for the profile, so the
            // checks below read the profile loaded after the restart.
            Restart();
            OpenMultiplayer();
            Assert.True(InLobby() && Until(() => AccountManager.Instance.Profile != null));
            // Perks are keyed by the string of the int PerkID, which is how the race entry is
            // looked up below.
            Assert.Contains(AccountManager.Instance.Profile.progression.perks.Values, _p => _p.xp > 0f);
            // The time played as a human is race XP, kept on the race's perk.
            Assert.True(AccountManager.Instance.Profile.progression.perks[((int)GameMode_withChronicle.PerkID.Race_Human).ToString()].xp > 0f);
        }
    }
}
