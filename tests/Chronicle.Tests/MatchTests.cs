using System.Linq;
using System.Net.Http;
using chronicle;
using chronicle.UI;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>A hosted match from its clock to its end: the scores, the vote, the next match, the lobby's result and the record.</summary>
    public class MatchTests : LobbyTest
    {
        public MatchTests() { StartApi(Application.version); }

        /// <summary>Plays the match's ten minutes (and a few seconds' slack) on, a fifth of a second a frame, until its end shows.</summary>
        static bool PlayedToTheEnd()
        {
            string clock = Text("Clock");
            for (int i = 0; i < (GameMode_Arena_Deathmatch.MATCH_SECONDS + 5) * 5 && TextConsole.Find("PostMatchScore/BackToLobby") == null; i++)
                UnityEngine.Headless.Step(0.2f);
            return clock != "00:00" && Text("Clock") == "00:00" && Until(() => TextConsole.Find("PostMatchScore/BackToLobby") != null, 5f);
        }

        [Fact]
        public void TheMatchEndsOnItsClockAndTheVotedMapHostsTheNext()
        {
            Assert.True(Hosted("max", "TabArena", "Crypt", "Arena_Crypt"));
            Assert.True(PlayedToTheEnd());
            // The scoreboard lists the one player, who leads.
            Assert.Contains("Label \"LEADER\"", Screen);
            Assert.Contains("Label \"max\"", Screen);
            TextConsole.Click("ChooseNextMap");
            Assert.True(Until(() => TextConsole.Find("MapVote/Cards") != null, 5f));
            // The second card is another map than this one.
            var card = (MapVoteCard)TextConsole.Find("MapVote/Cards").hierarchy.ElementAt(1);
            TextConsole.Click(card.Query<TextElement>().First().text);
            Assert.True(Until(() => card.Q("Pips").childCount == 1, 2f));
            Assert.True(Until(() => ActiveScene == card.Map.sceneName, 60f));
        }

        [Fact]
        public void BackInTheLobbyTheResultShowsAndThePlayerPageListsTheMatchRecord()
        {
            Assert.True(Hosted("mia", "TabArena", "Crypt", "Arena_Crypt"));
            Assert.True(PlayedToTheEnd());
            // The host is asked first, as leaving ends the session for everyone.
            TextConsole.Click("PostMatchScore/BackToLobby");
            Assert.True(Until(() => TextConsole.Find("PostMatchEnd/Confirm") != null, 2f));
            TextConsole.Click("PostMatchEnd/Confirm");
            // The lobby opens on the match's result.
            Assert.True(Shows("#ResultWinner \"mia wins\""));
            TextConsole.Click("MatchResult/CloseButton");
            Assert.True(InLobby());
            // The host wrote the match's final record, which names its one participant.
            using var http = new HttpClient();
            var page = JObject.Parse(http.GetStringAsync("http://127.0.0.1:3001/api/v1/players/mia").Result);
            JToken record = page["data"]["matches"].Single();
            Assert.True((bool)record["final"]);
            Assert.Equal("Arena_Crypt", (string)record["map"]);
            Assert.Equal("victory", (string)record["participants"].Single()["result"]);
        }
    }
}
