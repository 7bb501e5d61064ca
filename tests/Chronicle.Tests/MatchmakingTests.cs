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
        public MatchmakingTests() { StartApi(Application.version, "--Api:Matchmaking=server"); }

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
            string request = (string)Post(http, "/matchmaking", new JObject { ["ruleset"] = "season", ["mode"] = "Arena_Deathmatch", ["region"] = "eu" })["data"]["requestId"];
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
    }
}
