/*
 * Each test drives the lobby and game UI by element name through TextConsole, starting from a
 * fresh account made by LobbyTest's helpers, and then checks the loaded scene, the game mode, the
 * spawned units and the screen text. Most hosting goes through Hosted. The join tests start a
 * second NetworkRunner in the same process, either as a host whose session the lobby lists or as a
 * client joining the lobby's own hosted session.
 */
using System.Linq;
using chronicle;
using Fusion;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>Hosting from the lobby: the map, the game mode, the player, the HUD, the game menu, the session list.</summary>
    public class HostTests : LobbyTest
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the API is started with this build's
        /// Application.version before each test body runs.
        /// </summary>
        public HostTests() { StartApi(UnityEngine.Application.version); }

        [Fact]
        public void HostingAnArenaMatchLoadsTheMapSpawnsThePlayerAndShowsTheHud()
        {
            LoggedIn("ann");
            TextConsole.Click("TabArena");
            // The bot count has to be picked before Host is clicked, so this test repeats Hosted's
            // clicks by hand instead of calling it.
            TextConsole.Type("Setting_botCount_Select", "None");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            // The load screen must show up within 2f, before the scene check, so the test sees it
            // while loading and not only the end state.
            Assert.True(Until(() => TextConsole.Find("LoadScreen") != null, 2f));
            // Exactly one UnitPlayer is expected: the host's own.
            Assert.True(Until(() => ActiveScene == "Arena_Crypt" && Object.FindObjectsByType<UnitPlayer>(FindObjectsSortMode.None).Length == 1));

            Assert.IsType<GameMode_Arena_Deathmatch>(GameModeManager.Instance.gameMode);
            UnitPlayer player = Object.FindFirstObjectByType<UnitPlayer>();
            // The player counts as spawned correctly only if it stands within 0.1 units of some
            // spawn point.
            Assert.Contains(SpawnPoint.AllSpawns, _s => Vector3.Distance(_s.transform.position, player.transform.position) < 0.1f);
            // The HUD counts as up once ActionButton_7 exists and Clock reads two digits, a colon
            // and two digits, such as "09:58". The ?? "" keeps Regex.IsMatch from getting null
            // while Clock is still missing.
            Assert.True(Until(() => TextConsole.Find("ActionButton_7") != null && System.Text.RegularExpressions.Regex.IsMatch(Text("Clock") ?? "", @"^\d\d:\d\d$")));
            Assert.NotNull(TextConsole.Find("Health"));
            // World() text must list the host's UnitPlayer under its account name.
            Assert.Contains("UnitPlayer \"ann\"", TextConsole.World());
        }

        [Fact]
        public void HostingFootballBringsTheBallAndTheGoals()
        {
            Assert.True(Hosted("bea", "TabPlayground", "Crypt Pitch", "Playground_Football_Crypt"));
            Assert.IsType<GameMode_Playground_Football>(GameModeManager.Instance.gameMode);
            // The ball is looked for in the world dump; the two goals and both team scores at "0"
            // are checked straight after.
            Assert.True(Until(() => TextConsole.World().Contains("FootballBall at")));
            Assert.Equal(2, Object.FindObjectsByType<FootballGoal>(FindObjectsSortMode.None).Length);
            Assert.Equal("0", Text("Red"));
            Assert.Equal("0", Text("Blue"));
        }

        [Fact]
        public void TheGameMenuOpensItsSettingsAndLeavesForTheLobby()
        {
            Assert.True(Hosted("cal", "TabArena", "Crypt", "Arena_Crypt"));
            // The same UI/Menu press toggles the game menu: open, closed, then open again.
            TextConsole.Press("UI/Menu");
            Assert.True(Until(() => TextConsole.Find("Quit") != null));
            TextConsole.Press("UI/Menu");
            Assert.True(Until(() => TextConsole.Find("Quit") == null));
            TextConsole.Press("UI/Menu");
            Assert.True(Until(() => TextConsole.Find("Settings") != null));
            TextConsole.Click("Settings");
            Assert.NotNull(TextConsole.Find("TabAudio"));
            // The first Back returns from Settings to the game menu, where Quit shows again. The
            // second Back leaves the match for the lobby in the Start scene.
            TextConsole.Click("Back");
            Assert.True(Until(() => TextConsole.Find("Quit") != null));
            TextConsole.Click("Back");
            Assert.True(Until(() => TextConsole.Find("MultiplayerMenu") != null));
            Assert.Equal("Start", ActiveScene);
            TextConsole.Click("TabPlayground");
            Assert.NotNull(TextConsole.Find("PanelPlayground"));
        }

        [Fact]
        public void QuitInTheGameMenuAsksAndEndsTheProgram()
        {
            Assert.True(Hosted("dee", "TabArena", "Crypt", "Arena_Crypt"));
            TextConsole.Press("UI/Menu");
            Assert.True(Until(() => TextConsole.Find("Quit") != null));
            TextConsole.Click("Quit");
            // Clicking Quit alone must not end the program; only Confirm sets
            // Headless.quitRequested.
            Assert.False(Headless.quitRequested);
            TextConsole.Click("Confirm");
            Assert.True(Until(() => Headless.quitRequested));
        }

        [Fact]
        public void TheJoinListShowsTheLobbysSessionsByModeAndRulesetAndJoinsOne()
        {
            LoggedIn("eli");
            // This runner hosts "Elsewhere" with Arena_Crypt, Arena deathmatch and Swift session
            // properties. DontDestroyOnLoad keeps it alive across the scene loads that follow the
            // lobby's join.
            NetworkRunner other = Object.Instantiate(Prefabs.runner);
            Object.DontDestroyOnLoad(other.gameObject);
            other.StartGame(new StartGameArgs { GameMode = Fusion.GameMode.Host, SessionName = "Elsewhere",
                SessionProperties = FusionBootstrap.SessionPropertiesFor("Arena_Crypt", GameModeType.Arena_Deathmatch, MatchRulesetType.Swift) });
            TextConsole.Click("TabArena");
            TextConsole.Click("ModeJoin");
            Assert.True(Until(() => TextConsole.Find("Elsewhere") != null));
            // Picking the Progression ruleset must hide the session, because its properties say
            // Swift.
            TextConsole.Click("Ruleset_Progression");
            Assert.True(Until(() => TextConsole.Find("Elsewhere") == null));
            TextConsole.Click("TabPlayground");
            TextConsole.Click("ModeJoin");
            // Waiting a fixed 400 frames and then checking shows that the Playground join list
            // never lists the Arena session, which an Until on presence could not prove.
            Frames(400);
            Assert.Null(TextConsole.Find("Elsewhere"));

            TextConsole.Click("TabArena");
            TextConsole.Click("Ruleset_Swift");
            TextConsole.Click("ModeJoin");
            Assert.True(Until(() => TextConsole.Find("Elsewhere") != null));
            TextConsole.Click("Join");
            // The lobby's runner must become a client in "Elsewhere". The host then counts two
            // active players: itself and the joiner.
            Assert.True(Until(() => NetworkManager.Instance.runner is { IsClient: true } client && client.SessionInfo.Name == "Elsewhere"));
            Assert.Equal(2, other.ActivePlayers.Count());
        }

        [Fact]
        public void UnderTheHostSwitchARankedRulesetIsHostedFromTheTab()
        {
            LoggedIn("ham");
            // This constructor passes no matchmaking switch, unlike MatchmakingTests, so a ranked
            // ruleset offers Host and no Search.
            TextConsole.Click("Ruleset_Season");
            Assert.True(Until(() => TextConsole.Find("Host") != null));
            Assert.Null(TextConsole.Find("Search"));
        }

        [Fact]
        public void ASecondRunnerJoinsTheHostedMatchAndTheHostSpawnsItsPlayer()
        {
            Assert.True(Hosted("fin", "TabArena", "Crypt", "Arena_Crypt"));
            SessionInfo hosted = NetworkManager.Instance.runner.SessionInfo;
            NetworkRunner joiner = Object.Instantiate(Prefabs.runner);
            // This is a bare client runner joining by session name with no connection token; the
            // host must still spawn a second UnitPlayer for it.
            joiner.StartGame(new StartGameArgs { GameMode = Fusion.GameMode.Client, SessionName = hosted.Name });
            Assert.True(Until(() => Object.FindObjectsByType<UnitPlayer>(FindObjectsSortMode.None).Length == 2));
        }

        [Fact]
        public void AJoinerProvingItsAccountWithAnIdentityTicketIsNamedAfterIt()
        {
            Assert.True(Hosted("gus", "TabArena", "Crypt", "Arena_Crypt"));
            string session = NetworkManager.Instance.runner.SessionInfo.Name;
            // Another account's identity ticket for this session, as a logged-in joiner brings it.
            using var http = ApiAccount("gia", out string userId);
            string ticket = (string)Post(http, "/me/identity-ticket", new JObject { ["session"] = session })["data"]["ticket"];
            NetworkRunner joiner = Object.Instantiate(Prefabs.runner);
            // The token packs the catalog, the other account's user id, its ticket and its looks.
            // The host must then name the joiner's UnitPlayer after that account, not the one
            // hosting.
            joiner.StartGame(new StartGameArgs { GameMode = Fusion.GameMode.Client, SessionName = session, ConnectionToken = ProgressionJoinWire.Encode(CustomizableCatalog.Default, userId, ticket, HeroLooks.ForMultiplayer()) });
            Assert.True(Until(() => Object.FindObjectsByType<UnitPlayer>(FindObjectsSortMode.None).Any(u => u.GetNetworkName() == "gia")));
        }
    }
}
