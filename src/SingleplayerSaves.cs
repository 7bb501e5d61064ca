using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The singleplayer save folder (docs/architecture/metagame.md "Save
    /// format"): three slot folders, each holding the
    /// <see cref="SaveSlotFiles"/> three files, the active one held in memory.
    ///
    /// <b>Singleton.</b> Created on first access; <see cref="UseRoot"/> is the
    /// test seam.
    ///
    /// A slot is written into a temporary folder first and then swapped in,
    /// so an interrupted write leaves either the old save or the new one.
    /// </summary>
    public class SingleplayerSaves
    {
        /// <summary>Slot count. The design says three.</summary>
        public const int SLOT_COUNT = 3;

        /// <summary>The level a new slot starts on.</summary>
        public const string FIRST_LEVEL = "Singleplayer_1_1_1";

        /// <summary>
        /// Null until the first access to Current; UseRoot(null) resets it so the next access
        /// rebuilds it on DefaultRoot.
        /// </summary>
        private static SingleplayerSaves current;
        private readonly Func<DateTime>  clock;

        /// <summary>
        /// Label key for the default display name a new slot is born with;
        /// {n} is the slot's number.
        /// </summary>
        public const string SLOT_NAME_KEY = "menu.singleplayer.slot.name";

        /// <summary>The shared save root this install reads (test-injectable — never
        /// build this path inline).</summary>
        public static string DefaultRoot => EvraRex.File.GetPersistentDataPath(Path.Combine("user", "singleplayer"));

        /// <summary>The game's save folders, created on FIRST access.</summary>
        public static SingleplayerSaves Current => current
            ?? (current = new SingleplayerSaves(DefaultRoot));

        /// <summary>
        /// Test seam only: each test builds a fresh folder. <c>null</c>
        /// returns to the shared root.
        /// </summary>
        public static void UseRoot(string _root)
        {
            // A test root gets the default UTC clock; use the constructor directly when a test
            // needs a fixed clock.
            current = _root == null ? null : new SingleplayerSaves(_root);
        }

        /// <summary>The shared save folder.</summary>
        public string Root { get; }

        // -- What is loaded -----------------------------------------------------

        /// <summary>The slot being played, or null at the main menu.</summary>
        public SaveGame Active { get; private set; }

        /// <summary>Seconds of play accumulated since the last write — added to
        /// playTimeSeconds on save, not before, so the counter the file shows is
        /// always the file's own.</summary>
        public double PendingPlayTime { get; private set; }

        /// <param name="_root">the shared persistent folder</param>
        /// <param name="_clock">the game's one clock — injected so tests never
        /// wait</param>
        public SingleplayerSaves(string _root, Func<DateTime> _clock = null)
        {
            Root  = _root;
            // The default clock is UTC, matching the UTC form Iso writes.
            clock = _clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>slot-n, path only.</summary>
        public string SlotFolder(int _slot)
        {
            return Path.Combine(Root, $"slot-{_slot}");
        }

        // -- Reading ------------------------------------------------------------

        /// <summary>Every slot, in order — what the screen is drawn from.</summary>
        public List<SlotInfo> List()
        {
            List<SlotInfo> _slots = new List<SlotInfo>(SLOT_COUNT);
            for (int _n = 1; _n <= SLOT_COUNT; ++_n)
                _slots.Add(Info(_n));
            return _slots;
        }

        /// <summary>One slot. Never throws — an unreadable slot is
        /// <see cref="SlotState.Damaged"/>, not an exception.</summary>
        public SlotInfo Info(int _slot)
        {
            // A slot number out of range throws here, before the try, so it is never mistaken for
            // a damaged slot.
            CheckSlot(_slot);
            try
            {
                // A save interrupted between its two renames must not read as
                // a character that vanished.
                Recover(_slot);

                string _dir = SlotFolder(_slot);
                if (!Directory.Exists(_dir))
                    return new SlotInfo { slot = _slot, state = SlotState.Empty };

                // Only a folder that reads fully and names its own slot is Filled; any exception
                // below makes it Damaged.
                return new SlotInfo { slot = _slot, state = SlotState.Filled, game = Read(_slot, _dir) };
            }
            catch (Exception _exception)
            {
                // Recorded, not swallowed — a screen showing "damaged" with no
                // reason left in the log is a bug nobody can reproduce.
                Debug.LogWarning($"[Singleplayer] slot {_slot} is damaged: {_exception.Message}");
                return new SlotInfo { slot = _slot, state = SlotState.Damaged };
            }
        }

        // -- The active save ------------------------------------------------------

        /// <summary>
        /// A fresh slot, named and written, becomes the active save. The name is
        /// the translated default; <see cref="SlotMeta.slot"/> is the identity,
        /// the name a display string.
        /// </summary>
        /// <exception cref="InvalidOperationException">the slot holds a save</exception>
        public SaveGame Create(int _slot, string _level = FIRST_LEVEL)
        {
            CheckSlot(_slot);
            // A damaged slot is not empty, so Create refuses it; it must be deleted first.
            if (Info(_slot).state != SlotState.Empty)
                throw new InvalidOperationException($"slot {_slot} is not empty");

            DateTime _now = clock();
            SaveGame _game = new SaveGame();
            _game.meta.slot        = _slot;
            // The third argument is the fallback name when no translation is found.
            _game.meta.displayName = LabelManager.Translate(
                    SLOT_NAME_KEY, new System.Collections.Generic.Dictionary<string, string> { { "n", _slot.ToString() } },
                    $"Slot {_slot}");
            _game.meta.created     = _now;
            _game.meta.lastSaved   = _now;
            _game.story.level      = _level;
            _game.meta.levelKey    = SingleplayerLabels.LevelKey(_level);

            // The slot is written before it becomes active; if Write throws, Active and pending
            // time are unchanged.
            Write(_game);
            Active          = _game;
            PendingPlayTime = 0;
            return _game;
        }

        /// <summary>
        /// Loads a slot as the active save. null for an empty or damaged slot —
        /// the player must not be warped into a game that is not there.
        /// </summary>
        public SaveGame Load(int _slot)
        {
            SlotInfo _info = Info(_slot);
            if (_info.state != SlotState.Filled)
                return null;

            // Loading discards time pending from a previously active save without writing it.
            Active          = _info.game;
            PendingPlayTime = 0;
            return Active;
        }

        /// <summary>
        /// Writes a save to its slot and stamps lastSaved. The active save also
        /// takes the play time gathered since its last write.
        /// </summary>
        /// <exception cref="System.ArgumentException">the slot is out of
        /// range</exception>
        public void Save(SaveGame _game)
        {
            if (_game == null)
                throw new ArgumentNullException(nameof(_game));
            CheckSlot(_game.slot);

            // Stamped before the write, so a failed write still leaves the new time in memory.
            _game.meta.lastSaved = clock();

            // Pending time is compared by reference, so an equal copy of the active save never
            // takes it.
            if (ReferenceEquals(_game, Active))
            {
                _game.meta.playTimeSeconds += PendingPlayTime;
                PendingPlayTime = 0;
            }

            // The label key naming the level on disk follows the story's level.
            if (!string.IsNullOrEmpty(_game.story.level))
                _game.meta.levelKey = SingleplayerLabels.LevelKey(_game.story.level);

            Write(_game);
        }

        /// <summary>
        /// Deletes a slot. Deleting the slot that is loaded closes the save:
        /// Active pointing at files that are not there is the exact split-brain
        /// this class exists to prevent.
        /// </summary>
        public void Delete(int _slot)
        {
            CheckSlot(_slot);

            string _dir = SlotFolder(_slot);
            // The .tmp and .old leftovers are removed too, or Recover could restore a deleted slot
            // from .old.
            foreach (string _path in new[] { _dir, _dir + ".tmp", _dir + ".old" })
            {
                if (Directory.Exists(_path))
                    Directory.Delete(_path, true);
            }

            if (Active != null && Active.slot == _slot)
                CloseActive();
        }

        /// <summary>
        /// Play time gathered during a live game; it lands in the file on the
        /// next save of the active slot.
        /// </summary>
        public void AddPlayTime(double _seconds)
        {
            // Time added with no active save, or zero or negative seconds, is dropped.
            if (Active != null && _seconds > 0)
                PendingPlayTime += _seconds;
        }

        /// <summary>Drops the active save and its pending play time.</summary>
        public void CloseActive()
        {
            Active          = null;
            PendingPlayTime = 0;
        }

        // -- File I/O -----------------------------------------------------------

        private void Write(SaveGame _game)
        {
            string _dir = SlotFolder(_game.slot);
            string _tmp = _dir + ".tmp";
            string _old = _dir + ".old";

            // Any earlier interrupted write is settled first, so the .old cleared below is never
            // the only surviving copy.
            Recover(_game.slot);

            Directory.CreateDirectory(Root);
            if (Directory.Exists(_tmp))
                Directory.Delete(_tmp, true);
            Directory.CreateDirectory(_tmp);

            WriteJson(Path.Combine(_tmp, SaveSlotFiles.META),      SaveSlotFiles.WriteMeta(_game.meta));
            WriteJson(Path.Combine(_tmp, SaveSlotFiles.CHARACTER), SaveSlotFiles.WriteCharacter(_game.character));
            WriteJson(Path.Combine(_tmp, SaveSlotFiles.STORY),     SaveSlotFiles.WriteStory(_game.story));

            // The order matters: the old slot is moved aside, then the new one moved in. A crash
            // between the two leaves only .old, which Recover moves back.
            if (Directory.Exists(_old))
                Directory.Delete(_old, true);
            if (Directory.Exists(_dir))
                Directory.Move(_dir, _old);
            Directory.Move(_tmp, _dir);
            if (Directory.Exists(_old))
                Directory.Delete(_old, true);
        }

        private void Recover(int _slot)
        {
            string _dir = SlotFolder(_slot);
            string _old = _dir + ".old";
            string _tmp = _dir + ".tmp";

            // With slot-n present, .old is a leftover and is deleted; without it, .old is the last
            // complete save and is restored.
            if (Directory.Exists(_old))
            {
                if (Directory.Exists(_dir))
                    Directory.Delete(_old, true);
                else
                    Directory.Move(_old, _dir);
            }
            // A .tmp is never trusted: it may have been cut off mid-write.
            if (Directory.Exists(_tmp))
                Directory.Delete(_tmp, true);
        }

        private static SaveGame Read(int _slot, string _dir)
        {
            SaveGame _game = new SaveGame
            {
                meta      = SaveSlotFiles.ReadMeta(ReadJson(Path.Combine(_dir, SaveSlotFiles.META))),
                character = SaveSlotFiles.ReadCharacter(ReadJson(Path.Combine(_dir, SaveSlotFiles.CHARACTER))),
                story     = SaveSlotFiles.ReadStory(ReadJson(Path.Combine(_dir, SaveSlotFiles.STORY)))
            };

            // A meta that names another slot than the folder it lies in is damaged.
            if (_game.meta.slot != _slot)
                throw new SaveFormatException(
                    $"{SaveSlotFiles.META}: says slot {_game.meta.slot}, lies in slot {_slot}");

            return _game;
        }

        private static JObject ReadJson(string _path)
        {
            // Any read, parse or format error propagates; Info turns it into a damaged slot.
            return SaveSlotFiles.Parse(File.ReadAllText(_path, System.Text.Encoding.UTF8));
        }

        private static void WriteJson(string _path, JObject _json)
        {
            // UTF-8 without a byte order mark.
            File.WriteAllText(_path, _json.ToString(Formatting.Indented),
                new System.Text.UTF8Encoding(false));
        }

        private static void CheckSlot(int _slot)
        {
            if (_slot < 1 || _slot > SLOT_COUNT)
                throw new ArgumentOutOfRangeException(nameof(_slot), _slot, $"slots are 1-{SLOT_COUNT}");
        }
    }

    /// <summary>
    /// Conversion between a character's perks and what a slot stores.
    /// </summary>
    public static class SlotPerks
    {
        public static Dictionary<int, PerkSave> Capture(Dictionary<int, PerkState> _perks)
        {
            return Capture(_perks, null);
        }

        /// <summary>
        /// Captures a level's perks into what the slot stores. A perk found in
        /// <paramref name="_gated"/> keeps that stored value instead of its
        /// live level and xp.
        /// </summary>
        public static Dictionary<int, PerkSave> Capture(Dictionary<int, PerkState> _perks,
                                                        IReadOnlyDictionary<int, PerkSave> _gated)
        {
            Dictionary<int, PerkSave> _out = new Dictionary<int, PerkSave>();
            foreach (var _pair in _perks)
                _out[_pair.Key] = _gated != null && _gated.TryGetValue(_pair.Key, out PerkSave _kept) ? _kept
                                  : new PerkSave(_pair.Value.level, _pair.Value.currentXP);
            return _out;
        }

        /// <summary>
        /// Hands a character's stored perks to a fresh perk dictionary, then
        /// checks every perk once more.
        /// </summary>
        public static void Apply(Dictionary<int, PerkState> _perks, Dictionary<int, PerkSave> _saved)
        {
            foreach (var _pair in _saved)
            {
                // Stored perks that this session does not have are skipped, not kept.
                if (!_perks.TryGetValue(_pair.Key, out PerkState _state))
                    continue;

                // Clamped to this session's own cap: a banked level above it
                // would report xp pending for a tier the player cannot reach.
                _state.SetLevel(Math.Clamp(_pair.Value.level, 0, _state.effectiveMaxLevel), _perks, false);
                // Negative stored xp is raised to zero; xp has no upper clamp here.
                _state.SetXP(Math.Max(0f, _pair.Value.xp), false);
            }

            // The false arguments leave the final check to this one pass, after every level and xp
            // is set.
            PerkState.CheckAll(_perks);
        }
    }

    /// <summary>
    /// The match-progress service implementation over the API class, so a
    /// test can slot another implementation in without a server.
    /// </summary>
    public sealed class ApiMatchProgressApi : IMatchProgressApi
    {
        public UnityEngine.Awaitable<ApiResult<MatchProgressData>> Redeem(string _xpToken, MatchProgressPayload _payload)
        {
            return API.RedeemMatchProgress(_xpToken, _payload);
        }
    }
}
