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

        static Interactable StoneAhead => UnityEngine.Object.FindObjectsByType<Interactable>(FindObjectsSortMode.None)
            .OrderBy(_s => Vector3.Distance(_s.transform.position, Hero.transform.position)).FirstOrDefault();

        [Fact]
        public void TelekinesisLiftsAndFlingsTheStoneAhead()
        {
            StoredBar("lux", GameMode_withChronicle.SkillID.Levitate, GameMode_withChronicle.SkillID.Push);
            Interactable stone = StoneAhead;
            float ground = stone.transform.position.y;
            TextConsole.Press("Player/Action_1");
            Assert.True(Until(() => stone.transform.position.y > ground + 0.3f, 3f));
            Frames(60);
            Vector3 lifted = stone.transform.position;
            TextConsole.Press("Player/Action_2");
            Assert.True(Until(() => stone == null || Vector3.Distance(stone.transform.position, lifted) > 2f, 3f));
        }

        [Fact]
        public void AnOrbIsCastForManaAndTheWeaponSwingsForStamina()
        {
            StoredBar("mia", GameMode_withChronicle.SkillID.CreateShape_Orb, GameMode_withChronicle.SkillID.WeaponAttack_Light);
            TextConsole.Press("Player/Action_1");
            Assert.True(Until(() => Hero.networkCurMana < Hero.networkMaxMana, 2f));
            Assert.True(Until(() => UnityEngine.Object.FindObjectsByType<SkillInteraction>(FindObjectsSortMode.None).Length > 0, 2f));
            Frames(60);
            TextConsole.Press("Player/Action_2");
            Assert.True(Until(() => Hero.networkCurStamina < Hero.networkMaxStamina, 2f));
        }
    }
}
