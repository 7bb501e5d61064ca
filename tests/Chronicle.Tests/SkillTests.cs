/*
 * Checks skill casting in hosted arena matches. Each test either stores a loadout on the API and
 * hosts with it, or hosts and forges a skill in the skill book. It then presses bar slots and
 * watches mana, stamina, positions, statuses, perks and the HUD text. Player/Action_N presses bar
 * slot N, which the HUD shows as ActionButton_ with N − 1. Face, Cast and StoneAhead turn the
 * hero, wait out cooldowns and pick targets, reading the hero again through Hero on each use.
 * Several tests loop on Until with input inside the condition, until a target falls or a perk
 * level rises.
 */
using System;
using System.Linq;
using chronicle;
using Fusion;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>Casting from the action bar, with the bar the account's stored loadout gives the hero.</summary>
    public class SkillTests : LobbyTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the API starts before every test.
        /// </summary>
        public SkillTests() { StartApi(Application.version); }

        /// <summary>
        /// Searched again on every read.
        /// </summary>
        static UnitPlayer Hero => UnityEngine.Object.FindFirstObjectByType<UnitPlayer>();

        /// <summary>
        /// The short form stores an expert-tier loadout and gives no slot data to the first skill.
        /// </summary>
        static void StoredBar(string _name, int _bots, params GameMode_withChronicle.SkillID[] _skills) => StoredBar(LoadoutScope.ARENA_SWIFT_EXPERT, _name, _bots, new JObject(), _skills);

        /// <summary>The account's arena loadout of the scope (expert tier or progression) on the API: these skills on bar slots 1.. (the first with these slot levels), then a fresh login reads it and hosts such a match.</summary>
        static void StoredBar(string _scope, string _name, int _bots, JObject _firstSlots, params GameMode_withChronicle.SkillID[] _skills)
        {
            LoggedIn(_name);
            // Each skill gets one new id, which links its skill entry to its bar slot.
            var ids = _skills.Select(_ => Guid.NewGuid().ToString("D")).ToArray();
            // The bar has eight slots. Skill i goes in slot i and the rest stay null, so a skill
            // after the eighth gets no slot.
            var slots = new JArray(Enumerable.Range(0, 8).Select(i => i < ids.Length ? (JToken)ids[i] : JValue.CreateNull()));
            // Only the first skill carries _firstSlots as its data, and the others get empty
            // objects. The loadout has a single bar with weapon 0.
            var loadout = new JObject
            {
                ["skills"] = new JArray(_skills.Select((s, i) => new JObject { ["id"] = ids[i], ["skill"] = (int)s, ["data"] = i == 0 ? _firstSlots : new JObject() })),
                ["bars"] = new JArray(new JObject { ["slots"] = slots, ["weapon"] = 0 }),
            };
            // The save runs as a task. The test waits for it to complete and needs an Ok result
            // before going on.
            var saved = API.SaveLoadout(_scope, loadout);
            Assert.True(Until(() => saved.IsCompleted) && saved.GetAwaiter().GetResult().Ok);
            // Logging out and back in with remember set makes the lobby load the stored loadouts,
            // which the Loaded check waits for.
            LogOut();
            LogIn(_name, "secret1", _remember: true);
            Assert.True(InLobby() && Until(() => AccountManager.Instance.Loadouts?.Loaded == true));
            TextConsole.Click("TabArena");
            // The progression scope picks the progression ruleset. Any other scope sets the start
            // tier to Master.
            if (_scope == LoadoutScope.ARENA_PROGRESSION) TextConsole.Click("Ruleset_Progression");
            else TextConsole.Type("Setting_startTier_Select", "Master");
            // A count of zero bots is chosen as "None", and any other count by its number.
            TextConsole.Type("Setting_botCount_Select", _bots > 0 ? _bots.ToString() : "None");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            // The hero and the first action button must exist, then ten frames pass before the
            // test acts.
            Assert.True(Until(() => Hero != null && TextConsole.Find("ActionButton_0") != null));
            Frames(10);
        }

        [Fact]
        public void TheStoredBarShowsAndADashCarriesTheHero()
        {
            // Dash goes on slot 1. ActionButton_0 must show a skill, and Action_1 must move the
            // hero more than 2 units in 30 frames.
            StoredBar("kai", 0, GameMode_withChronicle.SkillID.Dash);
            Assert.Contains("#ActionButton_0 [", TextConsole.Screen());
            Vector3 start = Hero.transform.position;
            TextConsole.Press("Player/Action_1");
            Frames(30);
            Assert.True(Vector3.Distance(start, Hero.transform.position) > 2f);
        }

        /// <summary>One wheel step on the action bar.</summary>
        static void Scroll(string _step)
        {
            // One frame of the scroll value counts as one wheel step. Ten frames follow the
            // release so the bar change shows before the next check.
            TextConsole.Hold("Player/ActionBarScroll", _step);
            Frames(1);
            TextConsole.Hold("Player/ActionBarScroll", "0");
            Frames(10);
        }

        [Fact]
        public void TheBarScrollsOffItsSkillsButNotOnThroughEmptyBars()
        {
            StoredBar("sky", 0, GameMode_withChronicle.SkillID.Dash);
            // Only bar 0 holds a skill. One step up goes to bar 1, whose first button shows no
            // skill. A second step up stays on bar 1, and one step down returns to bar 0 and its
            // Dash.
            Scroll("1");
            Assert.Equal(1, Hero.activeActionBar);
            Assert.DoesNotContain("#ActionButton_0 [", TextConsole.Screen());
            Scroll("1");
            Assert.Equal(1, Hero.activeActionBar);
            Scroll("-1");
            Assert.Equal(0, Hero.activeActionBar);
            Assert.Contains("#ActionButton_0 [Dash]", TextConsole.Screen());
        }

        [Fact]
        public void PullIsRefusedWithoutATargetAndDrawsTheStoneTheHeroLooksDownAt()
        {
            StoredBar("pia", 0, GameMode_withChronicle.SkillID.Pull);
            // The Interactable nearest the hero is taken as the stone, and its starting position
            // is kept.
            Interactable stone = StoneAhead;
            Vector3 before = stone.transform.position;
            // Looking over it, the press is refused and the bar says why.
            TextConsole.Press("Player/Action_1");
            Assert.True(Shows("Label #ReasonText \"No target\""));
            // Down onto the stone, a quarter turn below the horizon.
            Vector3 toStone = stone.transform.position - Hero.eyes.position;
            // The look steps down one frame at a time until the eyes' forward y is no higher than
            // the direction to the stone, so the look points at or below it. The look input is
            // then cleared.
            while (Hero.eyes.forward.y > toStone.normalized.y)
            {
                TextConsole.Hold("Player/Look", "0 -1");
                Frames(1);
            }
            TextConsole.Hold("Player/Look", "0 0");
            // Within 3 after this press, the stone must be at least one unit nearer the hero than
            // before and more than 0.3 above where it lay.
            TextConsole.Press("Player/Action_1");
            // The stone flies into the hero's hold, nearer and off the floor.
            Assert.True(Until(() => Vector3.Distance(stone.transform.position, Hero.transform.position) < Vector3.Distance(before, Hero.transform.position) - 1f
                && stone.transform.position.y > before.y + 0.3f, 3f), TextConsole.World());
        }

        /// <summary>
        /// Sorting every Interactable by distance to the hero and taking the first gives the
        /// nearest one, or null if there are none.
        /// </summary>
        static Interactable StoneAhead => UnityEngine.Object.FindObjectsByType<Interactable>(FindObjectsSortMode.None)
            .OrderBy(_s => Vector3.Distance(_s.transform.position, Hero.transform.position)).FirstOrDefault();

        [Fact]
        public void TelekinesisLiftsAndFlingsTheStoneAhead()
        {
            // Levitate on slot 1 must lift the stone more than 0.3. After 60 frames the lifted
            // position is read, and Push on slot 2 must move the stone more than 2 units from
            // there.
            StoredBar("lux", 0, GameMode_withChronicle.SkillID.Levitate, GameMode_withChronicle.SkillID.Push);
            Interactable stone = StoneAhead;
            float ground = stone.transform.position.y;
            TextConsole.Press("Player/Action_1");
            Assert.True(Until(() => stone.transform.position.y > ground + 0.3f, 3f));
            Frames(60);
            Vector3 lifted = stone.transform.position;
            TextConsole.Press("Player/Action_2");
            // The == null check uses Unity's null comparison, so a stone that has been destroyed
            // also passes.
            Assert.True(Until(() => stone == null || Vector3.Distance(stone.transform.position, lifted) > 2f, 3f));
        }

        [Fact]
        public void AnOrbIsCastForManaAndTheWeaponSwingsLightAndHeavyForStamina()
        {
            StoredBar("mia", 0, GameMode_withChronicle.SkillID.CreateShape_Orb, GameMode_withChronicle.SkillID.WeaponAttack_Light, GameMode_withChronicle.SkillID.WeaponAttack_Heavy);
            // The orb on slot 1 must cost mana and leave a SkillInteraction in the scene.
            TextConsole.Press("Player/Action_1");
            Assert.True(Until(() => Hero.networkCurMana < Hero.networkMaxMana, 2f));
            Assert.True(Until(() => UnityEngine.Object.FindObjectsByType<SkillInteraction>(FindObjectsSortMode.None).Length > 0, 2f));
            Frames(60);
            // The light swing on slot 2 must lower stamina below its maximum.
            TextConsole.Press("Player/Action_2");
            Assert.True(Until(() => Hero.networkCurStamina < Hero.networkMaxStamina, 2f));
            // The heavy swing costs more than the light one.
            float light = Hero.networkMaxStamina - Hero.networkCurStamina;
            // Stamina is refilled before the heavy swing, so the heavy swing's cost is measured
            // from a full bar and must exceed the light one's.
            Assert.True(Until(() => Hero.networkCurStamina == Hero.networkMaxStamina, 10f));
            Cast(3);
            Assert.True(Until(() => Hero.networkMaxStamina - Hero.networkCurStamina > light, 2f));
        }

        /// <summary>Turns the hero's look onto the point, a few degrees a step.</summary>
        static void Face(Vector3 _at)
        {
            // Off gives the signed yaw from the hero's facing to the point, and DeltaAngle keeps
            // it within −180..180. Atan2 of x over z matches Unity's yaw, where 0 faces +z.
            float Off() => Mathf.DeltaAngle(Hero.transform.eulerAngles.y, Mathf.Atan2(_at.x - Hero.transform.position.x, _at.z - Hero.transform.position.z) * Mathf.Rad2Deg);
            // Each step sends a look of at most 5 for two frames and then clears it. The loop ends
            // once the hero faces within 5 degrees of the point.
            for (float angle = Off(); Mathf.Abs(angle) > 5f; angle = Off())
            {
                TextConsole.Hold("Player/Look", $"{Mathf.Clamp(angle, -5f, 5f)} 0");
                Frames(2);
                TextConsole.Hold("Player/Look", "0 0");
            }
        }

        /// <summary>
        /// Scans every status slot of the unit for the Burn id.
        /// </summary>
        static bool Burning(UnitBase _unit) => Enumerable.Range(0, _unit.statusEffects.Length).Any(i => _unit.statusEffects[i].defId == (byte)StatusID.Burn);

        [Fact]
        public void HotOrbsBurnAndKillAnArenaBotAndTheDirectorSpawnsItAgain()
        {
            // Slot 4 of the orb is its temperature level.
            StoredBar(LoadoutScope.ARENA_SWIFT_EXPERT, "ola", 1, new JObject { ["4"] = 2 }, GameMode_withChronicle.SkillID.CreateShape_Orb);
            // The bot is assigned inside the condition, so the loop below works on that same bot.
            UnitEnemy bot = null;
            bool burnt = false;
            Assert.True(Until(() => (bot = UnityEngine.Object.FindFirstObjectByType<UnitEnemy>()) != null));
            // The bot comes for the hero; orbs cast along the hero's look meet it until it falls.
            Assert.True(Until(() =>
            {
                // Under Unity's null check a destroyed bot equals null, which ends the loop. Every
                // other pass turns to the bot, casts and waits 20 frames.
                if (bot == null) return true;
                Face(bot.transform.position);
                TextConsole.Press("Player/Action_1");
                Frames(20);
                // burnt is or-ed in, so seeing Burn on the bot in any one pass is enough.
                burnt |= bot != null && Burning(bot);
                return false;
            }, 30f), TextConsole.World());
            // After the kill, a burn must have been seen, the local combat log must hold damage
            // done, and no UnitEnemy may remain.
            Assert.True(burnt);
            Assert.True(CombatLog.Local.Count(CombatLogTab.DamageDone) > 0);
            Assert.Null(UnityEngine.Object.FindFirstObjectByType<UnitEnemy>());
            // Five seconds of match time on, the director spawns the slot's bot afresh.
            Assert.True(Until(() => UnityEngine.Object.FindFirstObjectByType<UnitEnemy>() is { } again && again.networkCurHealth == again.networkMaxHealth, 15f));
        }

        [Fact]
        public void OrbsKillAJoinedPlayerWhoRespawnsTenSecondsLater()
        {
            StoredBar("oda", 0, GameMode_withChronicle.SkillID.CreateShape_Orb);
            // A second runner made from the runner prefab joins the host's session as a client
            // inside this process, which brings a second hero.
            NetworkRunner joiner = UnityEngine.Object.Instantiate(Prefabs.runner);
            joiner.StartGame(new StartGameArgs { GameMode = Fusion.GameMode.Client, SessionName = NetworkManager.Instance.runner.SessionInfo.Name });
            UnitPlayer other = null;
            Assert.True(Until(() => (other = UnityEngine.Object.FindObjectsByType<UnitPlayer>(FindObjectsSortMode.None).FirstOrDefault(_u => _u != Hero)) != null));
            // The other hero's input authority is kept, because its respawn is a new object that
            // is found through it.
            PlayerRef victim = other.Object.InputAuthority;
            // Walk to a spot beside the other hero, clear of the stone before it, then cast at it.
            Vector3 toCentre = -other.transform.position.normalized;
            Vector3 spot = other.transform.position + toCentre * 0.5f + new Vector3(-toCentre.z, 0f, toCentre.x) * 3.5f;
            // At most 100 steps, each turning toward the spot and walking 15 frames, stopping once
            // the hero is within 1.5 of the spot.
            for (int i = 0; i < 100 && Vector3.Distance(Hero.transform.position, spot) > 1.5f; i++)
            {
                Face(spot);
                TextConsole.Hold("Player/Move", "0 1");
                Frames(15);
                TextConsole.Hold("Player/Move", "0 0");
            }
            // The hero turns and casts every 30 frames until the other hero is dead, within 30.
            Assert.True(Until(() =>
            {
                if (other.isDead) return true;
                Face(other.transform.position);
                TextConsole.Press("Player/Action_1");
                Frames(30);
                return false;
            }, 30f), TextConsole.World());
            // The respawn must be a UnitPlayer other than the dead one, with the same input
            // authority, alive and at full health, within 20.
            Assert.True(Until(() => UnityEngine.Object.FindObjectsByType<UnitPlayer>(FindObjectsSortMode.None)
                .Any(_u => _u != other && _u.Object.InputAuthority == victim && !_u.isDead && _u.networkCurHealth == _u.networkMaxHealth), 20f));
        }

        [Fact]
        public void SwordHitsOnABotRaiseTheSwordPerkWithALevelUpNotice()
        {
            // Progression scope, one bot and the light attack on slot 1. The sword perk's level is
            // read before the fight.
            StoredBar(LoadoutScope.ARENA_PROGRESSION, "sid", 1, new JObject(), GameMode_withChronicle.SkillID.WeaponAttack_Light);
            PerkState sword = Hero.perksDict[(int)GameMode_withChronicle.PerkID.SoulWeapon_Sword];
            int level = sword.level;
            Assert.True(Until(() =>
            {
                UnitEnemy bot = UnityEngine.Object.FindFirstObjectByType<UnitEnemy>();
                float apart = bot == null ? 99f : Vector3.Distance(bot.transform.position, Hero.transform.position);
                // The bot stops at its own reach, or hangs back; the hero steps in to the blade's.
                if (bot != null)
                {
                    Face(bot.transform.position);
                    // Beyond 1.6 the hero walks forward for five frames, and within it the hero
                    // swings. Each pass waits 20 frames and ends once the sword perk's level is
                    // above the starting one.
                    if (apart > 1.6f) { TextConsole.Hold("Player/Move", "0 1"); Frames(5); TextConsole.Hold("Player/Move", "0 0"); }
                    else TextConsole.Press("Player/Action_1");
                }
                Frames(20);
                return sword.level > level;
            }, 60f), TextConsole.World());
            // Notices show one at a time for ten seconds each, so others the hits raised may come first.
            Assert.True(Until(() => Screen.Contains("Soul Sword reached level "), 35f));
            // The notice says what the level gives.
            Assert.Matches("Soul Sword reached level \\d+: [^\"\\s]", Screen);
            // The notice must carry the "Level up" title as well as its text.
            Assert.Contains("Label #Title \"Level up\"", Screen);
        }

        /// <summary>Presses the bar slot once its skill is off cooldown; gives the mana the hero had then.</summary>
        static float Cast(int _slot)
        {
            // _slot counts from 1, so slot 1 is index 0 of the current bar and is pressed with
            // Player/Action_1.
            Skill skill = Hero.GetActionBar().slots[_slot - 1];
            // Waits up to 5 for the cooldown. Mana is read just before the press, so callers can
            // compare against it afterwards.
            Assert.True(Until(() => Hero.CooldownRemaining(skill) <= 0f, 5f));
            float mana = Hero.networkCurMana;
            TextConsole.Press("Player/Action_" + _slot);
            return mana;
        }

        [Fact]
        public void TheShieldBuffShapesGatherAndOrbitEachTakeEffect()
        {
            // Five skills on slots 1 to 5, cast in that order.
            StoredBar("sol", 0, GameMode_withChronicle.SkillID.ManaShield, GameMode_withChronicle.SkillID.WeaponBuff,
                GameMode_withChronicle.SkillID.CreateShape_Wall, GameMode_withChronicle.SkillID.Gather, GameMode_withChronicle.SkillID.Orbit);
            Cast(1);
            // The shield must appear among the hero's statuses in the world dump.
            Assert.True(Until(() => TextConsole.World().Contains("statuses Mana Shield"), 2f));
            // The buff bar gives the shield its cell.
            Assert.True(Until(() => Screen.Contains("VisualElement [Mana Shield]"), 2f));
            Cast(2);
            // The weapon buff must raise the element level of the buff for the current weapon's
            // axis step.
            Assert.True(Until(() => Hero.GetWeaponBuff(Hero.GetCurrentWeapon().axisStep).elementLevel > 0, 2f));
            // The wall's cost is checked against the mana Cast read just before its press.
            float mana = Cast(3);
            Assert.True(Until(() => Hero.networkCurMana < mana && UnityEngine.Object.FindObjectsByType<SkillInteraction>(FindObjectsSortMode.None).Length > 0, 2f));
            // Gather draws the stone ahead in and the orbit takes it up.
            Interactable stone = StoneAhead;
            // The stone is picked before Gather and Orbit are cast, and it must rise above a
            // height of 0.8 within 3.
            Cast(4);
            Cast(5);
            Assert.True(Until(() => stone.transform.position.y > 0.8f, 3f), TextConsole.World());
        }

        /// <summary>Hosts an arena match and makes a skill in the skill forge (the skill book's tab, its skill, then Add).</summary>
        static void Forged(string _name, string _tab, string _skill)
        {
            // The match is hosted first, because the skill book is opened as a HUD window during
            // the match.
            Assert.True(Hosted(_name, "TabArena", "Crypt", "Arena_Crypt"));
            TextConsole.Press("UI/SkillBook");
            Assert.True(Until(() => TextConsole.Find("SkillBookWindow/Window") != null, 2f));
            TextConsole.Click(_tab);
            // The skill's element must appear under the book window after the tab is clicked. The
            // screen text is the failure message.
            Assert.True(Until(() => TextConsole.Find("SkillBookWindow/" + _skill) != null, 2f), Screen);
            TextConsole.Click(_skill);
            Assert.True(Until(() => TextConsole.Find("Add") != null, 2f));
            TextConsole.Click("Add");
        }

        [Fact]
        public void ASkillMadeInTheForgeIsSavedToTheAccountAndKeptForTheNextMatch()
        {
            Forged("ned", "Telekinesis", "Push");
            // Push must be among the hero's skills right after forging, and again after logging
            // out, logging in and hosting a new match.
            Assert.Contains(Hero.skills, _s => _s.definition.id == (int)GameMode_withChronicle.SkillID.Push);
            // Logging out sends what the account has not saved yet; the next login reads it back.
            // Menu closes the open windows first, then opens the game menu.
            Assert.True(Until(() => { if (TextConsole.Find("Quit") != null) return true; TextConsole.Press("UI/Menu"); Frames(5); return false; }));
            TextConsole.Click("Back");
            Assert.True(InLobby());
            LogOut();
            // This login is without remember, unlike the one in StoredBar.
            LogIn("ned", "secret1");
            Assert.True(InLobby() && Until(() => AccountManager.Instance.Loadouts?.Loaded == true));
            TextConsole.Click("TabArena");
            TextConsole.Click("Crypt");
            TextConsole.Click("Host");
            // The wait includes Hero.skills being set, because the check below reads that list.
            Assert.True(Until(() => ActiveScene == "Arena_Crypt" && Hero != null && Hero.skills != null));
            Assert.Contains(Hero.skills, _s => _s.definition.id == (int)GameMode_withChronicle.SkillID.Push);
        }

        [Fact]
        public void ASkillOfAnotherBookTabIsForgedDraggedOntoTheBarMovedOnAndCast()
        {
            Forged("una", "Movement", "Dash");
            // Drag returns a line that describes the drag. The forged skill's icon goes from
            // SkillList onto slot 0.
            Assert.Equal("dragged SkillList/Icon to ActionButton_0", TextConsole.Drag("SkillList/Icon", "ActionButton_0"));
            Assert.True(Until(() => TextConsole.Screen().Contains("#ActionButton_0 [Dash]"), 2f), TextConsole.Screen());
            // Dragging slot 0 onto slot 2 moves the skill and leaves ActionButton_0 empty.
            TextConsole.Drag("ActionButton_0", "ActionButton_2");
            Assert.True(Until(() => TextConsole.Screen().Contains("#ActionButton_2 [Dash]"), 2f), TextConsole.Screen());
            Assert.DoesNotContain("#ActionButton_0 [", TextConsole.Screen());
            // A slot dragged off and let go over itself keeps its skill.
            var icon = TextConsole.Find("ActionButton_2").Q<chronicle.UI.Draggable>();
            // The pointer events are sent by hand: down at the icon's centre, a move over
            // ActionButton_3, then up back at the centre. Dash must stay on slot 2.
            Vector2 home = icon.worldBound.center;
            Pointer<PointerDownEvent>(icon, home);
            Pointer<PointerMoveEvent>(icon, TextConsole.Find("ActionButton_3").worldBound.center);
            Pointer<PointerUpEvent>(icon, home);
            Frames(10);
            Assert.Contains("#ActionButton_2 [Dash]", TextConsole.Screen());
            // The book's key turns the forge back into the book, then shuts it, and the bar takes the keys again.
            TextConsole.Press("UI/SkillBook");
            // The first press must leave the book window open and the second must close it, before
            // the bar's keys are tried.
            Assert.True(Until(() => TextConsole.Find("SkillBookWindow/Window") != null, 2f));
            TextConsole.Press("UI/SkillBook");
            Assert.True(Until(() => TextConsole.Find("SkillBookWindow/Window") == null, 2f));
            Vector3 start = Hero.transform.position;
            // The skill on index 2 is pressed with Player/Action_3.
            TextConsole.Press("Player/Action_3");
            Assert.True(Until(() => Vector3.Distance(start, Hero.transform.position) > 1.5f, 2f), TextConsole.World());
        }

        static void Pointer<T>(VisualElement _at, Vector2 _position) where T : PointerEventBase<T>, new()
        {
            // GetPooled takes an event from UI Toolkit's pool at the given position, and disposing
            // it at the end of the using returns it to the pool.
            using (T e = PointerEventBase<T>.GetPooled(_position)) _at.SendEvent(e);
        }

        [Fact]
        public void TheWeaponSwitchStepsAlongTheSoulWeapons()
        {
            StoredBar("pam", 0, GameMode_withChronicle.SkillID.WeaponAttack_Light);
            // WeaponNext must change the current weapon's axis step within 3, and WeaponPrevious
            // must bring it back. The null-conditional keeps the condition false while no weapon
            // is current.
            int before = Hero.GetCurrentWeapon().axisStep;
            TextConsole.Press("Player/WeaponNext");
            Assert.True(Until(() => Hero.GetCurrentWeapon()?.axisStep != before, 3f));
            TextConsole.Press("Player/WeaponPrevious");
            Assert.True(Until(() => Hero.GetCurrentWeapon()?.axisStep == before, 3f));
        }
    }
}
