/*
 * Drives the lobby client through TextConsole, which finds elements by name, clicks them or types
 * into them, and checks the result as text on the screen. Each test logs in under its own name and
 * then works one part of the lobby: the customize draft, templates and slots, the look picker, the
 * race card and window, and the season card. Most checks match a line of the form #Name "text"
 * (state) in Screen. Until and Shows are used where the result can appear a few frames after the
 * action.
 */
using Host;
using UnityEngine;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>The Customize tab, the look picker, the race card and window, the season card.</summary>
    public class CustomizeTests : LobbyTest
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the API is started once per test, with the
        /// running build's version.
        /// </summary>
        public CustomizeTests() { StartApi(Application.version); }

        static void OpenCustomize(string _name)
        {
            LoggedIn(_name);
            TextConsole.Click("TabCustomize");
            // The hair part row is polled for rather than read at once, and every customize test
            // starts from the point where it shows.
            Assert.True(Until(() => TextConsole.Find("Part_Hair") != null));
        }

        /// <summary>
        /// The name is typed before save is clicked, so save reads whatever the field holds; an
        /// empty name gives the length status checked in the template test.
        /// </summary>
        static void SaveTemplate(string _name)
        {
            TextConsole.Type("TemplateName", _name);
            TextConsole.Click("TemplateSave");
        }

        [Fact]
        public void RaceAndGenderSwitch()
        {
            OpenCustomize("kim");
            TextConsole.Type("RaceSelect", "Dwarf");
            Assert.Contains("#RaceSelect <Dwarf>", Screen);
            TextConsole.Click("Gender_Female");
            Assert.Contains("#Gender_Female \"FEMALE\" (selected)", Screen);
        }

        [Fact]
        public void APartStepperAndAColourSwatchChangeTheDraft()
        {
            OpenCustomize("lea");
            // Reset starts disabled on a draft nobody has touched. One hair step (to hair_2) and
            // one swatch click are then enough to enable it.
            Assert.Contains("#Reset \"Reset\" (disabled)", Screen);
            TextConsole.Click("Part_Hair/Next");
            Assert.Equal("hair_2", Text("Part_Hair/Value"));
            TextConsole.Click("Swatch_hair_3");
            Assert.Contains("#Swatch_hair_3 (selected)", Screen);
            Assert.DoesNotContain("#Reset \"Reset\" (disabled)", Screen);
        }

        [Fact]
        public void RandomizeChangesTheDraftAndResetTakesItBack()
        {
            OpenCustomize("max");
            TextConsole.Click("Randomize");
            Assert.DoesNotContain("#Reset \"Reset\" (disabled)", Screen);
            TextConsole.Click("Reset");
            Assert.Contains("#Reset \"Reset\" (disabled)", Screen);
            // After Reset the hair value is hair_1 again, the value one step of Next moves to
            // hair_2.
            Assert.Equal("hair_1", Text("Part_Hair/Value"));
        }

        [Fact]
        public void ATemplateIsSavedUnderANameOfOneToTenLetters()
        {
            OpenCustomize("ned");
            TextConsole.Click("Part_Hair/Next");
            SaveTemplate("");
            Assert.True(Shows("#TemplateStatus \"A template name has 1 to 10 characters.\""));
            // Eleven letters are typed and only ten, "Abcdefghij", show, so the field stops taking
            // input at ten characters.
            TextConsole.Type("TemplateName", "Abcdefghijk");
            Assert.Contains("[Abcdefghij]", Screen);
            SaveTemplate("Knight");
            Assert.True(Shows("#TemplateStatus \"Template saved.\""));
            Assert.Equal("Knight", Text("Slot0/Title"));
        }

        [Fact]
        public void ATemplateIsDeletedAfterTheQuestion()
        {
            OpenCustomize("ola");
            SaveTemplate("Knight");
            Assert.True(Shows("Template saved."));
            TextConsole.Click("TemplateDelete");
            Assert.True(Shows("#TemplateConfirmText \"Delete \"Knight\"?\""));
            TextConsole.Click("TemplateConfirmYes");
            Assert.True(Shows("#TemplateStatus \"Template deleted.\""));
            // An emptied slot shows a one-based title, so Slot0 reads "Slot 1".
            Assert.Equal("Slot 1", Text("Slot0/Title"));
        }

        [Fact]
        public void UnsavedChangesAskBeforeLeavingAndBeforeChangingSlot()
        {
            OpenCustomize("pia");
            SaveTemplate("Knight");
            Assert.True(Shows("Template saved."));
            // Knight is saved in Slot0. Editing the empty Slot1 leaves an unsaved change, so going
            // back to Slot0 asks first. Cancelling keeps that change, so leaving the tab asks
            // again, and the panel stays until the change is discarded.
            TextConsole.Click("Slot1");
            TextConsole.Click("Part_Hair/Next");
            TextConsole.Click("Slot0");
            Assert.NotNull(TextConsole.Find("SwitchConfirm"));
            TextConsole.Click("SwitchCancel");
            TextConsole.Click("TabArena");
            Assert.NotNull(TextConsole.Find("PanelCustomize"));
            Assert.NotNull(TextConsole.Find("Confirm"));
            TextConsole.Click("ConfirmDiscard");
            Assert.NotNull(TextConsole.Find("PanelArena"));
        }

        [Fact]
        public void TheLookPickersChoiceIsKeptOnTheServer()
        {
            OpenCustomize("quinn");
            SaveTemplate("Knight");
            Assert.True(Shows("Template saved."));
            TextConsole.Click("TabArena");
            // Dwarf is chosen and then Human, so the check after restart only passes if the last
            // choice is the one kept.
            TextConsole.Type("LookRace", "Dwarf");
            TextConsole.Type("LookRace", "Human");
            TextConsole.Click("LookSlot0");
            // The choice is sent as a match starts.
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            Frames(30);
            // The client is started anew, so #LookRace <Human> and the active card can only come
            // back from what the server stored during the hosted match.
            Restart();
            OpenMultiplayer();
            Assert.True(Until(() => TextConsole.Screen().Contains("#LookRace <Human>") && TextConsole.Screen().Contains("#Card (active)")));
        }

        [Fact]
        public void TheRaceCardShowsTheLevelAndOpensTheRaceWindowWithItsNodes()
        {
            LoggedIn("rae");
            Assert.Equal("1", Text("RaceCard/Ring"));
            // A new account is at level 1, with 20 minutes to go until level 2.
            Assert.Contains("#ToNext \"20 min to level 2\"", Screen);
            TextConsole.Click("Tree");
            Frames(5);
            Assert.NotNull(TextConsole.Find("RaceWindow/Races"));
            Assert.Contains("\"Silver Tongue\"", Screen);
            Assert.Contains("\"Damage taken as Human: 10000 · 0/10000\"", Screen);
            Assert.DoesNotContain("gameMode.", Screen);
            TextConsole.Click("Quick Study");
            Assert.NotNull(TextConsole.Find("DetailScroll/Human level 2"));
            TextConsole.Click("RaceWindow/CloseButton");
            Assert.True(Until(() => TextConsole.Find("RaceWindow/Races") == null));
        }
    }

    public class SeasonCardTests : LobbyTest
    {
        /// <summary>
        /// Unlike CustomizeTests, the API starts with "--Api:Matchmaking=server". The season name
        /// on the queue page is waited for after the season ruleset is picked.
        /// </summary>
        public SeasonCardTests() { StartApi(Application.version, "--Api:Matchmaking=server"); }

        [Fact]
        public void TheSeasonCardOpensFromTheQueuePage()
        {
            LoggedIn("sam");
            TextConsole.Click("Ruleset_Season");
            Assert.True(Until(() => TextConsole.Find("QueueSeasonName") != null));
            TextConsole.Click("SeasonInfo");
            Assert.True(Shows("#Title \"Season 1\""));
            Assert.Contains("#State \"Running\"", Screen);
            // Only the opening quote of Period is matched, so any period text passes.
            Assert.Contains("#Period \"", Screen);
        }
    }
}
