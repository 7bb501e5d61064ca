using System.Linq;
using System.Net.Http;
using chronicle;
using chronicle.UI;
using Fusion;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>The ranked queue under the server switch: Search, the searching view and Cancel, against the API stand-in's queue.</summary>
    public class MatchmakingTests : LobbyTest
    {
        // The season's fill is cut to 5 s, so a match nobody reaches is aborted soon.
        public MatchmakingTests() { StartApi(Application.version, "--Api:Matchmaking=server", "--Api:Seasons:0:playlist:modes:0:rules:fillSeconds=5"); }

        /// <summary>Another account (or another client of an account), searching a ruleset's deathmatch over HTTP.</summary>
        static void AnotherSearches(string _name, string _ruleset = "season")
        {
            using HttpClient http = ApiAccount(_name, out _);
            Post(http, "/matchmaking", new JObject { ["ruleset"] = _ruleset, ["mode"] = "Arena_Deathmatch", ["region"] = "eu", ["buildVersion"] = BuildVersion.Current(), ["sceneHash"] = SceneListHash.OfRunningBuild() });
        }

        /// <summary>
        /// A pool server played over HTTP by the test: it registers with this build's identity and
        /// beats as told, so the API seats groups on it and offers the seats it holds.
        /// </summary>
        sealed class PoolServerByHand
        {
            readonly HttpClient http = new HttpClient();
            readonly string route;

            public PoolServerByHand(string _id)
            {
                route = "/pool/servers/" + _id;
                Post(http, route, new JObject { ["region"] = "eu", ["buildVersion"] = BuildVersion.Current(), ["sceneHash"] = SceneListHash.OfRunningBuild(), ["maps"] = new JArray("Arena_Crypt") });
            }

            public JToken Beat(params string[] _held) => Post(http, route + "/heartbeat", new JObject
            {
                ["state"] = "idle", ["players"] = new JArray(), ["phase"] = null,
                ["held"] = new JArray(_held.Select(id => new JObject { ["userId"] = id, ["secondsLeft"] = 60 })),
            })["data"];

            /// <summary>The session of the group the API seats on it, once a beat carries it.</summary>
            public string Assigned()
            {
                string session = null;
                Assert.True(Until(() => (session = (string)(Beat()["assignment"] as JObject)?["sessionName"]) != null));
                Post(http, route + "/ready", new JObject { ["session"] = session });
                return session;
            }
        }

        /// <summary>The assigned session hosted in this process, as its pool server starts it.</summary>
        static NetworkRunner HostSession(string _session)
        {
            NetworkRunner server = new GameObject("PoolServer").AddComponent<NetworkRunner>();
            // Kept across the joiner's scene loads, as a server's runner is.
            Object.DontDestroyOnLoad(server.gameObject);
            Assert.True(server.StartGame(new StartGameArgs { GameMode = Fusion.GameMode.Server, SessionName = _session, CustomLobbyName = DedicatedStart.LOBBY, IsVisible = false }).Result.Ok);
            return server;
        }

        static bool JoinedTo(string _session) => Until(() => NetworkManager.ActiveRunner() is { IsClient: true, IsRunning: true } runner && runner.SessionInfo.Name == _session, 30f);

        static void Search(string _ruleset = "Ruleset_Season")
        {
            TextConsole.Click(_ruleset);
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
        }

        [Fact]
        public void AQuickJoinSearchCountsItsQueueAndIsSeatedWithANamedModesRequest()
        {
            AnotherSearches("rob", "progression");
            LoggedIn("rue");
            Search("Ruleset_Progression");
            Assert.True(Shows("#FoundLine \"2 of 2 players found\""));
            Assert.Contains("#QueueLine \"Progression · Quick join\"", Screen);
            Assert.NotNull(new PoolServerByHand("srv-q").Assigned());
        }

        [Fact]
        public void ASecondSearchWhileOneIsOpenTakesUpTheOpenOne()
        {
            LoggedIn("tia");
            // The account's other client opens a search after the lobby was entered.
            AnotherSearches("tia");
            string open = (string)JObject.Parse(ApiAccount("tia", out _).GetStringAsync("http://127.0.0.1:3001/api/v1/matchmaking/active").Result)["data"]["request"]["requestId"];
            Search();
            Assert.True(Shows("#FoundLine \"1 of 2 players found\""));
            Assert.Equal(open, MatchmakingLobby.Client.RequestId);
        }

        [Fact]
        public void AResumedSearchsClockCountsOnFromItsQueuedTime()
        {
            LoggedIn("cid");
            AnotherSearches("cid");
            System.Threading.Thread.Sleep(3000);
            Restart();
            OpenMultiplayer();
            // Once the first poll is shown, the clock counts the seconds queued before the restart.
            Assert.True(Shows("#FoundLine \"1 of 2 players found\""));
            Assert.Matches(@"^0:(0[3-9]|[1-5][0-9])$", Text("Clock"));
        }

        [Fact]
        public void APoolServerTakesTheSearchedGroupAndTheJoinFromAnotherProcessIsRetriedThenGivenUp()
        {
            var server = new ServerProcess(new string[0], ("API_URL", "http://127.0.0.1:3001"), ("SERVER_ID", "srv-1"), ("POOL_ID", "local"), ("PUBLIC_IP", "127.0.0.1"));
            try
            {
                Assert.True(Until(() => server.Printed("[Server] pool registered srv-1"), 30f));
                AnotherSearches("pia");
                LoggedIn("pip");
                Search();
                Assert.True(Until(() => server.Printed("[Server] phase filling"), 20f));
                Assert.True(Until(() => MatchmakingLobby.Client.State == MatchmakingState.Joining));
                // Nobody reaches the match: its fill is aborted, reported, and the server exits.
                Assert.True(server.Exited(30000));
                Assert.Equal(ServerLifecycle.EXIT_OK, server.process.ExitCode);
                Assert.Matches(@"^\[Server\] ended mm-[0-9a-f]{12} aborted_unfilled$", server.Reports().Last());
                // The Fusion stand-in reaches no session of another process: the join is retried
                // while the deadline lasts, then given up.
                Assert.True(Until(() => Screen.Contains("#SearchTitle \"COULD NOT JOIN\""), 45f));
            }
            finally
            {
                if (!server.process.HasExited) server.process.Kill();
            }
        }

        [Fact]
        public void ThePoolLightShowsARegisteredServerFree()
        {
            new PoolServerByHand("srv-l");
            LoggedIn("lia");
            TextConsole.Click("Ruleset_Season");
            Assert.True(Until(() => TextConsole.Find("Search") != null));
            TextConsole.Hover("StatusDot");
            Assert.True(Shows("Label \"SERVERS FREE\""));
            Assert.Contains("Label \"server free\"", Screen);
            Assert.DoesNotContain("#QueueEmpty", Screen);
        }

        [Fact]
        public void AGroupSeatedOnAPoolServerJoinsItsSessionHostedInThisProcess()
        {
            var pool = new PoolServerByHand("srv-h");
            AnotherSearches("hia");
            LoggedIn("hip");
            Search();
            // The join is retried while the session is missing, and goes through once it is up.
            string session = pool.Assigned();
            HostSession(session);
            Assert.True(JoinedTo(session));
        }

        [Fact]
        public void ASeatHeldOnAPoolServerIsOfferedAtLobbyEntryDeclinedThenAccepted()
        {
            var pool = new PoolServerByHand("srv-r");
            AnotherSearches("ria2");
            AnotherSearches("rib2");
            string session = pool.Assigned();
            LoggedIn("rip");
            string me = AccountManager.Instance.User.id;

            // The server's beat says it holds a seat for the player: the lobby offers it once entered again.
            pool.Beat(me);
            LogOut();
            LogIn("rip", "secret1");
            Assert.True(Until(() => TextConsole.Find("RejoinAccept") != null));
            Assert.Contains("\"A seat is held for you in your last match\"", Screen);
            TextConsole.Click("RejoinDecline");
            Assert.True(Until(() => TextConsole.Find("RejoinAccept") == null));
            Assert.Equal(me, (string)pool.Beat()["declined"][0]);

            // Held again and offered after a restart: accepted, it joins the session.
            pool.Beat(me);
            Restart();
            OpenMultiplayer();
            LogIn("rip", "secret1");
            Assert.True(Until(() => TextConsole.Find("RejoinAccept") != null));
            HostSession(session);
            TextConsole.Click("RejoinAccept");
            Assert.True(JoinedTo(session));
        }

        [Fact]
        public void AcceptingASeatThatLapsedMeanwhileSaysItIsGone()
        {
            var pool = new PoolServerByHand("srv-g");
            AnotherSearches("gia");
            AnotherSearches("gib");
            pool.Assigned();
            LoggedIn("gip");
            pool.Beat(AccountManager.Instance.User.id);
            LogOut();
            LogIn("gip", "secret1");
            Assert.True(Until(() => TextConsole.Find("RejoinAccept") != null));
            // The server's next beat no longer holds it.
            pool.Beat();
            TextConsole.Click("RejoinAccept");
            Assert.True(Shows("\"The match no longer holds your seat\""));
        }
    }
}
