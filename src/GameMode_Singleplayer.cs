/*
 * Runs a single-player game on the chronicle rules. Init registers the chapters, takes the active
 * save slot (or plays on defaults without one), applies the slot's chapter, builds perks under
 * race gating, derives stats, and reads skills and action bars from the slot or from the hero
 * defaults. When the state authority sees a player join, it spawns one player unit at a picked
 * spawn point and hands it these collections. Chapter changes, level entries and quick saves write
 * perks, skills and bars back through SaveSlot. SaveSlot does nothing while closing or when no
 * slot is active. ApplyChapter keeps the shared game and boundary fields in step with the slot's
 * story.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

namespace chronicle
{
    public class GameMode_Singleplayer : GameMode_withChronicle, IGameMode_withPlayer, IGameMode_withSelectedUnit
    {
        [Header("Player Configurations")]
        [SerializeField] private UnitPlayer playerPrefab;
        [SerializeField] private PlayerPerksData perksConfigDefault;

        public UnitPlayer player { get; protected set; }
        /// <summary>
        /// Always the player unit, so it stays null until PlayerJoined has spawned one.
        /// </summary>
        public UnitBase selectedUnit => player;

        protected override bool storyActs => true;

        private SaveGame game;  // the slot this mode plays - null when no slot is active
        private ChapterBoundary boundary;  // this game's resolved chapter

        /// <summary>
        /// LoadPlayerPerks replaces this dictionary as a whole, so references taken before a load
        /// point at the old one.
        /// </summary>
        protected Dictionary<int, PerkState> playerPerks = new Dictionary<int, PerkState>();
        protected Dictionary<int, Stat> playerStats = new Dictionary<int, Stat>();
        protected List<Skill> playerSkills = new List<Skill>();
        protected List<ActionBarSettings> playerActionBars = new List<ActionBarSettings>();
        // The perks the race gating takes back, as they were going in
        private Dictionary<int, PerkSave> gatedByRace = new Dictionary<int, PerkSave>();

        /// <summary>
        /// base.Init must run first: it fills perkDefinitions and skillDefinitions, which the
        /// chapter registration and LoadPlayerData both read.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            ContentRegistry.RegisterChapters(ChronicleContent.BuildChapters(), perkDefinitions);

            LoadPlayerData();
        }

        /// <summary>
        /// State becomes Running only after Init and the base enable, so Tick starts counting play
        /// time from then on.
        /// </summary>
        public override void EnableGameMode()
        {
            Init();
            base.EnableGameMode();
            state = GameModeState.Running;
        }

        /// <summary>
        /// The player argument is ignored; single player has one perk dictionary.
        /// </summary>
        public Dictionary<int, PerkState> GetPlayerPerks(PlayerRef _player) { return playerPerks; }

        public override void CloseGame()
        {
            // When the state is already Closing, the active slot is not closed again;
            // base.CloseGame runs either way.
            if (state != GameModeState.Closing) SingleplayerSaves.Current.CloseActive();
            base.CloseGame();
        }

        public override float AdjustXP(PerkState _perk, float _xp)
        {
            // Uses the boundary ApplyChapter last resolved, so XP follows the current chapter.
            return ChapterRules.AdjustXP(_perk, _xp, boundary);
        }

        // The chapter switcher saves immediately
        public void ChangeChapter(int _chapter)
        {
            // Without a slot the chapter, the content rules and the boundary all stay as they
            // were.
            if (game == null) return; // no slot: nothing to persist either way
            ApplyChapter(_chapter);
            // Perks are re-checked under the rules ApplyChapter just set, before the save captures
            // them.
            PerkState.CheckAll(playerPerks);
            SavePlayerData();
        }

        // Entering a level persists it in the slot
        public void EnterLevel(string _scene)
        {
            if (game == null) return;
            // The level is written into the slot's story before saving, so this same save stores
            // it.
            game.story.level = _scene;
            SavePlayerData();
        }

        public void QuickSave(string _spotId)
        {
            Debug.Log($"[Singleplayer] quick save at {_spotId}");
            // The spot id is only logged; the save writes the mode's loaded skills and bars, not
            // the live unit's.
            SavePlayerData();
        }

        public override void Tick(float _delta)
        {
            GameMode_helpers.Tick_default(tick, tickActions, _delta);
            // Play time grows only while Running, by the frame delta.
            if (state == GameModeState.Running) SingleplayerSaves.Current.AddPlayTime(_delta);
            base.Tick(_delta);
        }

        public override void PlayerJoined(PlayerRef _player)
        {
            // Only the state authority spawns, and only once: a later join leaves the existing
            // player in place.
            if (Object.HasStateAuthority && player == null)
            {
                UnitPlayer unit = SpawnPlayerUnit(_player).GetComponent<UnitPlayer>();
                player = unit;
                Debug.Log($"Player {_player.PlayerId} joined now!");
            }
        }

        /// <summary>
        /// The player argument is not used; every join picks from the same spawn list.
        /// </summary>
        protected override Transform GetHeroSpawnPoint(PlayerRef _player)
        {
            // Without registered spawns the spawn list comes from the level itself
            var spawns = SpawnPoint.AllSpawns.Count > 0
                ? (IEnumerable<SpawnPoint>)SpawnPoint.AllSpawns
                : FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Null when no spawn is picked; SpawnPlayerUnit then passes null position and
            // rotation.
            return SpawnPoint.PickPlayerSpawn(spawns)?.transform;
        }

        private GameObject SpawnPlayerUnit(PlayerRef _player)
        {
            Transform spawn = GetHeroSpawnPoint(_player);
            // The spawn callback hands the unit this mode's own dictionaries and lists, together
            // with the skill definitions.
            return NetworkManager.Spawn(playerPrefab.gameObject, spawn?.position, spawn?.rotation, _player, (NetworkRunner r, NetworkObject o) => {
                o.GetComponent<UnitPlayer>().InitPlayerByHost(playerPerks, playerStats, skillDefinitions, playerSkills, playerActionBars);
            }).gameObject;
        }

        protected void LoadPlayerData()
        {
            // The slot is taken once per load; every later save writes to this object.
            game = SingleplayerSaves.Current.Active;
            if (game == null)
                Debug.LogWarning("[Singleplayer] no active save slot - playing on defaults, nothing will be saved");

            // Without a slot the game starts at chapter 1; ApplyChapter clamps whatever chapter
            // comes in.
            ApplyChapter(game?.story.chapter ?? 1);
            LoadPlayerPerks();
            // Stats are built from the perk dictionary, so they must follow LoadPlayerPerks.
            playerStats = MakeStatsDict(playerPerks);

            // First play builds from the defaults; after that the slot is the truth
            bool hasSlotData = game != null
                && PlayerData.ReadSkillsAndBars(game.character.skills, game.character.actionBars,
                                                skillDefinitions, playerPerks,
                                                out playerSkills, out playerActionBars);
            // Defaults apply when there is no slot, when the read fails, or when the slot holds no
            // skills and no bars. A slot with 0 skills but 1 bar keeps its own data.
            if (!hasSlotData || (playerSkills.Count == 0 && playerActionBars.Count == 0))
            {
                GetHeroDefaults(playerPerks, out playerSkills, out ActionBarSettings bar);
                // Skills the current perks do not unlock are dropped from both the list and the
                // bar before it becomes the only bar.
                SkillUnlocks.DropLocked(playerPerks, playerSkills, bar);
                playerActionBars = new List<ActionBarSettings> { bar };
            }

            if (game != null)
                Debug.Log($"[Singleplayer] slot {game.slot} loaded: act {boundary.act}, " +
                          $"chapter {game.story.chapter}, level {game.story.level}, " +
                          $"{playerSkills.Count} skills, {playerActionBars.Count} bars");
        }

        public override void SavePlayerData()
        {
            // Saves the mode's copies; the overload below saves a unit's live skills and bars
            // instead.
            SaveSlot(playerSkills, playerActionBars);
        }

        public override bool SavePlayerData(UnitPlayer _unit)
        {
            // A null unit returns false without touching the slot.
            return _unit is not null && SaveSlot(_unit.skills, _unit.GetActionBars());
        }

        // Perks and builds in one save; single writer: SingleplayerSaves.Save.
        private bool SaveSlot(List<Skill> _skills, List<ActionBarSettings> _bars)
        {
            // False means nothing was saved: closing, no slot, or an exception that is logged
            // below. Fields assigned before a throw stay assigned on the slot object.
            if (state == GameModeState.Closing) return false;
            if (game == null) return false;
            try
            {
                // gatedByRace is passed in with the perks, so the capture can see the state race
                // gating recorded before taking perks back.
                game.character.perks = SlotPerks.Capture(playerPerks, gatedByRace);
                game.character.skills = PlayerData.WriteSkills(_skills);
                game.character.actionBars = PlayerData.WriteActionBars(_bars);
                SingleplayerSaves.Current.Save(game);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Singleplayer] saving slot {game.slot} failed: {ex}");
                return false;
            }
        }

        protected void LoadPlayerPerks()
        {
            // A fresh dictionary comes from the definitions on each load. Counters are bound from
            // the slot, or from a new set without one.
            playerPerks = PerkState.MakePerkStateDictionary(perkDefinitions);
            LifetimeCounters.Bind(playerPerks, game?.character.counters ?? new LifetimeCounters());
            // The race played is fixed to Human.
            LifetimeCounters.Of(playerPerks).playing = CustomizableRace.Human;
            // The default perks are loaded under Human gating, and the map this returns starts
            // gatedByRace.
            gatedByRace = GameMode_helpers.LoadDefaultPerks(playerPerks, perksConfigDefault,
                0, -1, CustomizableRace.Human,
                null, RaceGating.LevelSnapshot(playerPerks));

            // The slot's perks first, the race second
            if (game != null) SlotPerks.Apply(playerPerks, game.character.perks);
            // Gating runs again after the slot's perks are applied. Its entries overwrite same-key
            // entries from the default step.
            var written = RaceGating.Enforce(playerPerks, CustomizableRace.Human, RaceGating.LevelSnapshot(playerPerks), false);
            foreach (var gate in written) gatedByRace[gate.Key] = gate.Value;
        }

        // An out-of-range chapter is clamped, with a warning
        private void ApplyChapter(int _chapter)
        {
            // Valid chapters run from 0 to last. With 5 chapters last is 4, so 7 becomes 4 and -2
            // becomes 0.
            int last = ChapterDefinition.gameChapters.Count - 1;
            if (_chapter < 0 || _chapter > last)
            {
                Debug.LogWarning($"[Singleplayer] chapter {_chapter} does not exist - using chapter {Math.Clamp(_chapter, 0, last)}");
                _chapter = Math.Clamp(_chapter, 0, last);
            }

            // The boundary then supplies the act and perk caps for the content rules.
            boundary = ChapterBoundary.FastForward(ChapterDefinition.gameChapters, _chapter);
            ContentRegistry.ApplyRules(perkDefinitions, skillDefinitions, boundary.act, perkLevelCap, treeVisibility, boundary.perkCaps);
            if (game != null)
            {
                // The slot stores the boundary's chapter and act, so a clamped chapter is the one
                // that gets saved.
                game.story.chapter = boundary.chapter;
                game.story.act = boundary.act;
            }
        }

        /// <summary>
        /// The three vitals are resources keyed by PerkID and the rest are scalars keyed by StatID.
        /// PerkID.Health and StatID.Health are both 1, so either cast gives the same key. Charisma
        /// gets no stat here.
        /// </summary>
        protected override Dictionary<int, Stat> MakeStatsDict(Dictionary<int, PerkState> _perksDict)
        {
            return Stat.MakeStatDictionary(new List<Stat>()
            {
                // Living resources - bounds from perks
                new StatResource((int)PerkID.Health, 0f, null, _perksDict),
                new StatScalar((int)StatID.HealthReg, _perksDict),
                new StatResource((int)PerkID.Mana, 0f, null, _perksDict),
                new StatScalar((int)StatID.ManaReg, _perksDict),
                new StatResource((int)PerkID.Stamina, 0f, null, _perksDict),
                new StatScalar((int)StatID.StaminaReg, _perksDict),

                new StatScalar((int)StatID.Strength, _perksDict),
                new StatScalar((int)StatID.Dexterity, _perksDict),
                new StatScalar((int)StatID.Constitution, _perksDict),
                new StatScalar((int)StatID.Intelligence, _perksDict),
                new StatScalar((int)StatID.Wisdom, _perksDict),

                new StatScalar((int)StatID.Soul, _perksDict),
                new StatScalar((int)StatID.Wind, _perksDict),
                new StatScalar((int)StatID.Earth, _perksDict),
                new StatScalar((int)StatID.FirePlus, _perksDict),
                new StatScalar((int)StatID.FireMinus, _perksDict),
                new StatScalar((int)StatID.Water, _perksDict),

                new StatScalar((int)StatID.Resist_Piercing, _perksDict),
                new StatScalar((int)StatID.Resist_Slashing, _perksDict),
                new StatScalar((int)StatID.Resist_Blunt, _perksDict),
                new StatScalar((int)StatID.Resist_Heat, _perksDict),
                new StatScalar((int)StatID.Resist_Cold, _perksDict),
                new StatScalar((int)StatID.Resist_Electric, _perksDict),
                new StatScalar((int)StatID.Resist_Poison, _perksDict),
                new StatScalar((int)StatID.Resist_Radiation, _perksDict),
                new StatScalar((int)StatID.Resist_Gas, _perksDict),
                new StatScalar((int)StatID.Resist_Acid, _perksDict),
                new StatScalar((int)StatID.Resist_Bleed, _perksDict),

                new StatScalar((int)StatID.Walk_Speed, _perksDict),
                new StatScalar((int)StatID.Run_Consumption, _perksDict),
                new StatScalar((int)StatID.Run_Speed, _perksDict),
                new StatScalar((int)StatID.Jump_Consumption, _perksDict),
                new StatScalar((int)StatID.Jump_Height, _perksDict),
        });}
    }
}
