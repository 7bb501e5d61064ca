using System;
using System.Linq;
using chronicle;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>Casting from the action bar, with the bar the account's stored loadout gives the hero.</summary>
    public class SkillTests : LobbyTest
    {
        public SkillTests() { StartApi(Application.version); }

        static UnitPlayer Hero => UnityEngine.Object.FindFirstObjectByType<UnitPlayer>();

        /// <summary>The account's expert-tier arena loadout on the API: these skills on bar slots 1.., then a fresh login reads it.</summary>
        static void StoredBar(string _name, params GameMode_withChronicle.SkillID[] _skills)
        {
            LoggedIn(_name);
            var ids = _skills.Select(_ => Guid.NewGuid().ToString("D")).ToArray();
            var slots = new JArray(Enumerable.Range(0, 8).Select(i => i < ids.Length ? (JToken)ids[i] : JValue.CreateNull()));
            var loadout = new JObject
            {
                ["skills"] = new JArray(_skills.Select((s, i) => new JObject { ["id"] = ids[i], ["skill"] = (int)s, ["data"] = new JObject() })),
                ["bars"] = new JArray(new JObject { ["slots"] = slots, ["weapon"] = 0 }),
            };
            var saved = API.SaveLoadout(LoadoutScope.ARENA_SWIFT_EXPERT, loadout);
            Assert.True(Until(() => saved.IsCompleted) && saved.GetAwaiter().GetResult().Ok);
            LogOut();
            LogIn(_name, "secret1", _remember: true);
            Assert.True(InLobby() && Until(() => AccountManager.Instance.Loadouts?.Loaded == true));
            TextConsole.Click("TabArena");
            TextConsole.Type("Setting_startTier_Select", "Master");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            Assert.True(Until(() => Hero != null && TextConsole.Find("ActionButton_0") != null));
            Frames(10);
        }

        [Fact]
        public void TheStoredBarShowsAndADashCarriesTheHero()
        {
            StoredBar("kai", GameMode_withChronicle.SkillID.Dash);
            Assert.Contains("#ActionButton_0 [", TextConsole.Screen());
            Vector3 start = Hero.transform.position;
            TextConsole.Press("Player/Action_1");
            Frames(30);
            Assert.True(Vector3.Distance(start, Hero.transform.position) > 2f);
        }
    }
}
