using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using chronicle;
using chronicle.UI;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>The ranked queue under the server switch: Search, the searching view and Cancel, against the API stand-in's queue.</summary>
    public class MatchmakingTests : LobbyTest
    {
        // The season's fill is cut to 5 s, so a match nobody reaches is aborted soon.
        public MatchmakingTests() { StartApi(Application.version, "--Api:Matchmaking=server", "--Api:Seasons:0:playlist:modes:0:rules:fillSeconds=5"); }

        static JObject Post(HttpClient _http, string _path, JObject _body)
        {
            var sent = _http.PostAsync("http://127.0.0.1:3001/api/v1" + _path, new StringContent(_body.ToString(), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(sent.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Another account, created and searching the season's deathmatch over HTTP; gives how many its search finds in the queue.</summary>
        static int AnotherSearches(string _name)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("X-Client-Key", "local-client-key");
            Post(http, "/user/create", new JObject { ["name"] = _name, ["email"] = _name + "@example.org", ["password"] = "secret1" });
            string token = (string)Post(http, "/user/login", new JObject { ["login"] = _name, ["password"] = "secret1" })["data"]["sessionToken"];
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            string request = (string)Post(http, "/matchmaking", new JObject { ["ruleset"] = "season", ["mode"] = "Arena_Deathmatch", ["region"] = "eu", ["buildVersion"] = BuildVersion.Current(), ["sceneHash"] = SceneListHash.OfRunningBuild() })["data"]["requestId"];
            return (int)JObject.Parse(http.GetStringAsync("http://127.0.0.1:3001/api/v1/matchmaking/" + request).Result)["data"]["found"];
        }

        static void Search()
        {
            TextConsole.Click("Ruleset_Season");
            Assert.True(Until(() => TextConsole.Find("Search") is { enabledInHierarchy: true }));
            TextConsole.Click("Search");
        }

        [Fact]
        public void UnderTheServerSwitchARankedRulesetIsSearchedNotHosted()
        {
            LoggedIn("rex");
            TextConsole.Click("Ruleset_Season");
            Assert.True(Until(() => TextConsole.Find("Search") != null));
            Assert.Null(TextConsole.Find("Host"));
            // No game server is up, which the page says while still letting the search start.
            Assert.Contains("#QueueEmpty \"All servers are busy: the search may take long\"", Screen);
            TextConsole.Click("Ruleset_Swift");
            Assert.True(Until(() => TextConsole.Find("Host") != null));
        }

        [Fact]
        public void TheSearchCountsTheQueueAndCancelLeavesIt()
        {
            LoggedIn("ria");
            Search();
            Assert.True(Shows("#FoundLine \"1 of 2 players found\""));
            Assert.Contains("#QueueLine \"Season 1 · Deathmatch\"", Screen);
            TextConsole.Click("Cancel");
            Assert.True(Until(() => TextConsole.Find("SearchWindow") == null));
            Assert.Equal(MatchmakingState.Cancelled, MatchmakingLobby.Client.State);
            // The cancelled request left the queue: another search finds only itself.
            Assert.Equal(1, AnotherSearches("rik"));
        }

        [Fact]
        public void ARequestOfTheSameQueueCountsTowardsTheSeats()
        {
            Assert.Equal(1, AnotherSearches("rob"));
            LoggedIn("rue");
            Search();
            Assert.True(Shows("#FoundLine \"2 of 2 players found\""));
        }

        [Fact]
        public void APoolServerTakesTheSearchedGroupAndTheJoinFromAnotherProcessIsRetriedThenGivenUp()
        {
            var server = new ServerProcess(new string[0], ("API_URL", "http://127.0.0.1:3001"), ("SERVER_ID", "srv-1"), ("POOL_ID", "local"), ("PUBLIC_IP", "127.0.0.1"));
            try
            {
                Assert.True(Until(() => server.Printed("[Server] pool registered srv-1"), 30f));
                Assert.Equal(1, AnotherSearches("pia"));
                LoggedIn("pip");
                Search();
                Assert.True(Until(() => server.Printed("[Server] phase filling"), 20f));
                // Nobody reaches the match: its fill is aborted, reported, and the server exits.
                Assert.True(server.process.WaitForExit(30000));
                Assert.Equal(ServerLifecycle.EXIT_OK, server.process.ExitCode);
                Assert.Matches(@"^\[Server\] ended mm-[0-9a-f]{12} aborted_unfilled$", server.Reports().Last());
                // Its ended report made it free in the pool again.
                using var http = new HttpClient();
                Assert.Equal(1, (int)JObject.Parse(http.GetStringAsync("http://127.0.0.1:3001/api/v1/pool/status").Result)["data"]["regions"][0]["servers"]["free"]);
                // The Fusion stand-in reaches no session of another process: the join is retried
                // while the deadline lasts, then given up.
                Assert.True(Until(() => Screen.Contains("#SearchTitle \"COULD NOT JOIN\""), 45f));
            }
            finally
            {
                if (!server.process.HasExited) server.process.Kill();
            }
        }
    }
}
