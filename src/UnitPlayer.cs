/*
 * Runs the player hero as a networked unit. The host keeps the perks, stats, action bars, looks
 * and name in networked properties, and clients rebuild their own copies in Setup once the game
 * mode is known. Action bars are eight bars of eight slots, mirrored into unitActionBarSkills at
 * index bar*8+slot. The host writes that array directly, while the input-authority client sends
 * its edits by RPC and the host checks them against unlocked skills and weapons. Level and XP
 * arrive by host RPC, and level syncs that come before initialization are held until Setup. A
 * client may adopt the host's bars while barsFromHost is set, then reports back so the host clears
 * the flag.
 */
using chronicle.UI;
using Fusion;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static chronicle.Skill;

namespace chronicle
{
    /// <summary>
    /// Besides the base unit behaviour, it answers the hold calls (HeldObjectValid, DespawnHeld,
    /// ReturnFromHold) and turns local-hero setup on or off as input authority is gained or lost.
    /// </summary>
    public class UnitPlayer : UnitBase, IHeldHeroObject, IInputAuthorityGained, IInputAuthorityLost
    {
        /// Action bars carried per hero, the count the control layout expects.
        public const int MAX_ACTION_BARS = 8;
        /// Perk slots a hero reserves for its full kit.
        public const int INITIAL_PERK_CAPACITY = 200;

        [Header("Core")]
        [SerializeField] private Customizable customizableModel;

        /// <summary>
        /// The host fills only perks with level or XP above zero, in dictionary order. For example,
        /// 3 trained perks fill entries 0 to 2, and the rest keep the struct's default values.
        /// </summary>
        [Networked, Capacity(INITIAL_PERK_CAPACITY)]
        public NetworkArray<PerkState.PerkStateNetworked> initialPerkData { get; }
        /// <summary>
        /// Sixty-four entries, one per slot: bar b, slot s sits at b*8+s, so bar 2 slot 3 is entry
        /// 19. The host writes it, and FixedUpdateNetwork compares it with the local bars.
        /// </summary>
        [Networked, Capacity(MAX_ACTION_BARS * MAX_ACTION_BARS)]
        public NetworkArray<SkillNetworked> unitActionBarSkills { get; }
        /// <summary>
        /// Only the host moves it, in ScrollActionBar. Readers clamp it to the bars actually
        /// present.
        /// </summary>
        [Networked]
        public byte activeActionBar { get; set; }
        /// <summary>
        /// Raised by the host in NoteWeaponSwitch. Being a byte, it wraps from 255 back to 0.
        /// </summary>
        [Networked]
        public byte weaponSwitchCounter { get; set; }
        /// The player's appearance from the customization screen, as packed bytes.
        [Networked, Capacity(25)]
        private NetworkArray<byte> networkLook { get; }
        /// The sanitized name the host validated.
        [Networked]
        private NetworkString<_32> networkName { get; set; }
        /// <summary>
        /// ReturnFromHold sets it to the freshly collected buttons, so buttons held on return are
        /// not read as new presses.
        /// </summary>
        [Networked]
        public NetworkButtons previousButtons { get; set; }
        /// <summary>
        /// Set by the host in SetBarsFromHostByHost and cleared by RPC_BarsAdopted. While it is
        /// set, LoadOwnConfig adopts the host's bars and RPC_SyncActionBar drops whole-bar passes.
        /// </summary>
        [Networked]
        public NetworkBool barsFromHost { get; set; }
        /// <summary>
        /// The host's copy of each bar's weapon step, kept current by MirrorBarWeapons. An adopting
        /// client reads it when it builds its bars.
        /// </summary>
        [Networked, Capacity(MAX_ACTION_BARS)]
        public NetworkArray<sbyte> barWeaponSteps { get; }

        /// <summary>
        /// Null until InitPlayerByHost or InitPlayerByClient runs. Both paths, and the own-config
        /// load, leave exactly eight bars.
        /// </summary>
        private List<ActionBarSettings> actionBars;
        /// <summary>
        /// Exists only while this is the local hero, and is replaced after a quiet level sync.
        /// </summary>
        private UnlockNotifier unlockNotifier;
        /// <summary>
        /// Set in Spawned when a remote hero arrives before the game mode. Render then runs Setup
        /// once and clears it.
        /// </summary>
        private bool pendingSetup;
        /// <summary>
        /// Set when SendBarsAdopted fell during resimulation. Render retries until the send goes
        /// through.
        /// </summary>
        private bool barsAdoptedPending;
        /// <summary>
        /// Set when SyncActionBarsToServer fell during resimulation. Render retries until the send
        /// goes through.
        /// </summary>
        private bool barSyncPending;
        private readonly PlayerNameBook.HeroNote heroNote = new PlayerNameBook.HeroNote();
        /// <summary>
        /// Holds level syncs that reach an uninitialized hero. Setup drains them on clients.
        /// </summary>
        private readonly LevelSyncBuffer heldLevelSyncs = new LevelSyncBuffer();
        /// <summary>
        /// BecomeLocalHero goes ahead only when TryBegin allows it. InputAuthorityLost tears down
        /// only when End reports that setup had run.
        /// </summary>
        private readonly LocalHeroSetup localSetup = new LocalHeroSetup();
        /// <summary>
        /// The last name Render saw, so heroNote.Read runs only when the networked name changes.
        /// </summary>
        private NetworkString<_32> readName;

        /// Set while applying a quiet level sync, so the changes are not announced.
        private bool quietLevelSync;

        public override Animator currentAnimator { get => customizableModel.animator; }

        /// Heroes die and wait on the spot, so dying must not put the body away the way
        /// an enemy's does.
        public override bool keepsBodyOnDeath { get => true; }

        public bool initialized { get; protected set; }

        // Head aiming state.
        private HeroHeadLook headLook;

        /// <summary>
        /// Null when no input is held. ReturnFromHold clears it before collecting a fresh frame.
        /// </summary>
        public FusionInput? currentInput { get; set; }
        public override Vector2 DashMoveInput
        {
            get => currentInput != null ? currentInput.Value.direction : Vector2.zero;
        }

        /// Zero until the stats exist, so callers can tell "still arriving" from a
        /// hero that genuinely moves at zero.
        public override float currentMoveSpeed
        {
            get => statsDict != null ? base.currentMoveSpeed : 0f;
        }

        public override void FixedUpdateNetwork()
        {
            // The base tick runs first, so the checks below see this tick's state.
            base.FixedUpdateNetwork();

            // The host keeps the KCC's active state in line with the out-of-world flag.
            if (Object.HasStateAuthority && kcc != null && kcc.IsActive == OutOfWorld)
            {
                // The condition means the KCC is active while out of world, or inactive while in
                // it, so it is written only when the two disagree.
                kcc.SetActive(!OutOfWorld);
            }

            if (Object.HasStateAuthority)
            {
                // Run every host tick, so barWeaponSteps follows any weapon change, including
                // changes made outside the RPCs.
                MirrorBarWeapons();
            }

            // Mark slots whose networked skill differs from the local one as pending
            if (initialized && GetActionBar() is ActionBarSettings bar)
            {
                // Start of the active bar's block in the networked array. Active bar 2 gives 16,
                // so slots 0 to 7 compare with entries 16 to 23.
                int baseActionSlot = GetActiveActionBarIndex() * MAX_ACTION_BARS;
                for (int i = 0; i < bar.slots.Count; i++)
                {
                    // A slot is pending while the host's entry differs from the local slot's
                    // networked value. An empty local slot compares as null.
                    bar.SetPending(i, !SkillNetworked.IsEqual(unitActionBarSkills[baseActionSlot + i], bar.slots[i]?.networked));
                }
            }
        }

        public override void Render()
        {
            // Setup deferred in Spawned runs once the game mode is known.
            if (pendingSetup && IsGameModeKnown())
            {
                pendingSetup = false;
                // Setup runs once from here, the first frame after the game mode appears.
                Setup();
            }

            // Reapplied every frame so clients follow the networked flag.
            ApplyWorldPresence(InWorld);

            // A hero that is out of world skips the base rendering.
            if (InWorld)
                base.Render();

            // Use IsValid guard for networked properties
            if (Object != null && Object.IsValid && Object.HasInputAuthority && isDead)
            {
                // While the match is frozen, elapsed time since death is measured to MatchFreeze's
                // view tick instead of the live tick.
                if (MatchFreeze.IsFrozen)
                {
                    DeathFade.Show(DeathSequence.FadeWeight(
                        MatchClock.ElapsedSeconds(diedAtTick, MatchFreeze.ViewTick(Runner.Tick.Raw), Runner.DeltaTime)));
                }
                else
                {
                    DeathFade.Show(DeathSequence.FadeWeight(
                        MatchClock.ElapsedSeconds(diedAtTick, Runner.Tick.Raw, Runner.DeltaTime)));
                }
                // The body is shown again in first person so the death view can show it.
                customizableModel.hideInFPS = false;
                CameraManager.Instance.ShowDeathView(this);
            }

            if (Object != null && Object.IsValid)
            {
                // The networked name is read once into a local copy and compared with the last one
                // seen.
                NetworkString<_32> current = networkName;
                if (current != readName)
                {
                    readName = current;
                    heroNote.Read(current.Value);
                }
                // Keep runs every frame with the input authority's player id, whether or not the
                // name changed.
                heroNote.Keep(Object.InputAuthority.PlayerId);
            }

            if (Object != null && Object.IsValid && InWorld)
                unitSfx.RenderPlayer(this);

            // Retries a bar sync that was deferred during resimulation.
            if (Object != null && Object.IsValid && barSyncPending)
                SyncActionBarsToServer();

            // Retries an adoption notice that was deferred during resimulation.
            if (Object != null && Object.IsValid && barsAdoptedPending)
                SendBarsAdopted();

            // Unlock notices are drained only while a UI manager exists. While none exists, Flush
            // is not called and nothing is announced.
            if (unlockNotifier != null && UIManager.Exists)
                foreach (UnlockKey key in unlockNotifier.Flush())
                    NotifyUnlock(key, unlockNotifier.CauseOf(key));
        }

        public void SetOutOfWorldByHost(bool _out)
        {
            // Host only. Called on a client or on an invalid object, it does nothing.
            if (Object == null || !Object.IsValid || !Object.HasStateAuthority)
                return;

            // Setting the same state again changes nothing, so the KCC and telekinesis are left
            // alone.
            if (OutOfWorld == _out)
                return;

            OutOfWorld = _out;

            if (kcc != null)
                kcc.SetActive(!_out);

            // Anything held by telekinesis is released when the hero leaves the world.
            if (_out && telekinesis != null)
                telekinesis.ReleaseAll();

            // Presence is applied at once on the host instead of waiting for the next Render.
            ApplyWorldPresence(!_out);
        }

        private readonly WorldPresence presence = new WorldPresence();

        private void ApplyWorldPresence(bool _inWorld)
        {
            // Passes the name plate only when there is one. The predicate singles out colliders
            // whose object is named KCCCollider.
            presence.Apply(gameObject, _inWorld,
                plate != null ? plate.gameObject : null,
                delegate (Collider _collider) { return _collider.gameObject.name == "KCCCollider"; });
        }

        /// <summary>
        /// `this != null` uses Unity's overloaded equality, so a destroyed component reads as
        /// invalid.
        /// </summary>
        public bool HeldObjectValid { get => this != null && Object != null && Object.IsValid; }

        public void DespawnHeld()
        {
            // An already destroyed hero has nothing left to despawn.
            if (this == null)
                return;

            // Removal goes through ChronicleObject instead of a direct despawn.
            ChronicleObject.DestroyChronicleObject(gameObject);
        }

        public void ReturnFromHold(int _liveTicks)
        {
            // Host only. On clients it does nothing.
            if (Object == null || !Object.IsValid || !Object.HasStateAuthority)
                return;

            // The tick shift runs before the hero re-enters the world, so world presence is
            // restored after it.
            ShiftTicks(_liveTicks);
            SetOutOfWorldByHost(false);

            // The input poller collected frames while the hero sat out of world; replaying them
            // as live input would fire every held action the instant they arrive.
            currentInput = null;
            PlayerController controller = GetComponent<PlayerController>();
            if (controller != null)
            {
                // Collects one fresh input frame now, so currentInput holds the present buttons
                // and not the held backlog.
                controller.Manual_CollectInput();
            }

            // If collection produced no input, previousButtons keeps its old value.
            if (currentInput != null)
                previousButtons = currentInput.Value.buttons;
        }

        /// Host decides whether this hero's bars follow the host's copy.
        public void SetBarsFromHostByHost(bool _on)
        {
            if (Object == null || !Object.IsValid || !Object.HasStateAuthority)
                return;

            // Bring the replicated weapon steps up to date before the bars change hands.
            MirrorBarWeapons();
            barsFromHost = _on;
        }

        /// Keeps the replicated weapon step equal to each bar's.
        private void MirrorBarWeapons()
        {
            // Nothing is mirrored before the bars exist.
            if (actionBars == null)
                return;

            // Bounded by both the bar list and the eight networked entries.
            int count = Mathf.Min(actionBars.Count, barWeaponSteps.Length);
            for (int i = 0; i < count; i++)
            {
                sbyte step = actionBars[i].weaponAxisStep;
                // Writes only changed entries, so unchanged steps are not rewritten each tick.
                if (barWeaponSteps[i] != step)
                    barWeaponSteps.Set(i, step);
            }
        }

        /// The looks an adopted hero wears, resolved from the host copy's wire.
        public CharacterAppearance DecodeNetworkLook(CustomizableCatalog _catalog)
        {
            // The caller supplies the catalog, so the same bytes can be decoded against any model.
            return LookWire.Decode(_catalog, GetNetworkLook());
        }

        /// The levels an adopted hero's own data was seeded from in place of this spawn.
        public byte[] InitialLevelBaseline()
        {
            // Perk ids are collected in definition order, then paired with every initialPerkData
            // entry, including default ones the host never filled.
            List<int> perkIds = PerkDefinition.gamePerkDefinitions.ConvertAll(delegate (PerkDefinition d) { return d.id; });
            List<(int, int)> levels = new List<(int, int)>();
            for (int i = 0; i < initialPerkData.Length; i++)
                levels.Add(((int)initialPerkData[i].id, (int)initialPerkData[i].level));
            return HeroAdoption.LevelBaseline(perkIds, levels);
        }

        private static bool IsKccCollider(Collider _collider)
        {
            return _collider.gameObject.name == "KCCCollider";
        }

        public override void Spawned()
        {
            base.Spawned();

            // Real multiplayer can spawn a remote player before the GameMode object
            // replicates, and Setup needs it. Wait rather than read null.
            if (!Object.HasStateAuthority && !IsGameModeKnown())
            {
                // Remote heroes wait for Render to run Setup. The host always sets up at once.
                pendingSetup = true;
                return;
            }

            Setup();
        }

        private void Setup()
        {
            // The object name carries the network id, which tells heroes apart in the scene.
            name = $"Player [{Object.Id.Raw}]";

            if (!Object.HasStateAuthority)
            {
                // Clients build perks, stats and empty bars from the game mode, then apply any
                // level syncs held while uninitialized. Debug.LogException is the error handler.
                InitPlayerByClient();
                heldLevelSyncs.Drain(ApplyLevelSync, Debug.LogException);
            }

            ReplaceBaseStats();

            // The local hero becomes the camera target. Remote heroes show their name plate,
            // except in server mode.
            bool isLocal = Object.HasInputAuthority;
            if (isLocal)
                BecomeLocalHero();
            else if (!ServerMode.IsActive && plate != null)
                plate.gameObject.SetActive(true);

            // The look comes from the networked bytes, so every peer decodes the same appearance.
            ApplyNetworkLook();

            if (customizableModel != null)
            {
                // Only the local hero hides its model in first person.
                customizableModel.hideInFPS = isLocal;

                eyes = customizableModel.eyes;

                spellSpawn = customizableModel.spawnPoint_spell;
                weaponSpawnRight = customizableModel.spawnPoint_weaponRight;
                weaponSpawnLeft = customizableModel.spawnPoint_weaponLeft;

                // headLook stays null when the model has no HeroHeadLook, and SetHeadLook then
                // does nothing.
                headLook = customizableModel.GetComponent<HeroHeadLook>();

                // No culling, so head aim keeps applying when the body is off-screen
                if (currentAnimator != null)
                    currentAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // initialized is set only after everything above. RPC_SyncXP and InputAuthorityGained
            // ignore a hero until then, and level syncs are held.
            initialized = true;
            Register();
        }

        private void BecomeLocalHero()
        {
            // A second call while local setup is active returns here, so nothing below is done
            // twice.
            if (!localSetup.TryBegin())
                return;

            CameraManager.Instance.target = this.gameObject;
            DeathFade.Clear();
            CursorManager.SetGameplayActive(true);

            // Report level-ups
            foreach (KeyValuePair<int, PerkState> kvPair in perksDict)
                kvPair.Value.notifyLevelUp = true;

            // The shared display source is pointed at this hero's perks.
            Skill.displayPerks = perksDict;

            // Subscribe to stats
            unlockNotifier?.Dispose();
            // Any earlier notifier is disposed before a new one is built from the current perks.
            unlockNotifier = new UnlockNotifier(perksDict);

            // Each stat subscribes to the perks, and InputAuthorityLost and OnDestroy undo this
            // with false.
            foreach (KeyValuePair<int, Stat> kvPair in statsDict)
                kvPair.Value.SubscribeToPerkDict(perksDict, true);

            // Disable our own plate
            if (plate != null)
                plate.gameObject.SetActive(false);

            // The presence helper is told to drop the plate once it is hidden for the local hero.
            presence.ForgetPlate();

            if (customizableModel != null)
                customizableModel.hideInFPS = true;

            // Load the own config once, if InitPlayerByClient has not already done it.
            if (!Object.HasStateAuthority && !ownConfigLoaded)
                LoadOwnConfig();
        }

        public void InputAuthorityGained()
        {
            // Input authority gained before Setup is handled there; this covers gaining it afterwards.
            if (!initialized || Object == null || !Object.IsValid || !Object.HasInputAuthority)
                return;

            // Authority gained after Setup goes through the same path that Setup uses.
            BecomeLocalHero();
        }

        public void InputAuthorityLost()
        {
            // If local setup never began, there is nothing to undo.
            if (!localSetup.End())
                return;

            // Skipped when either dictionary is missing, so losing authority early does not throw.
            if (statsDict != null && perksDict != null)
            {
                // Keep the dictionaries intact for remote clients, but release local subscriptions.
                foreach (KeyValuePair<int, Stat> kvPair in statsDict)
                    kvPair.Value.SubscribeToPerkDict(perksDict, false);
            }

            unlockNotifier?.Dispose();
            // Cleared so later Renders and level syncs see no notifier.
            unlockNotifier = null;
        }

        /// Feeds the two-axis aim from GameplayInputCommands into the head rig.
        public void SetHeadLook(Vector2 _look)
        {
            if (headLook == null)
                return;

            // Whether the head aims is decided by HeadLookMath from initialized and isDead.
            headLook.Aim(_look.x, _look.y, chronicle.HeadLookMath.IsActive(initialized, isDead));
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Stats unsubscribe on destroy whether or not this was the local hero.
            if (statsDict != null)
            {
                foreach (KeyValuePair<int, Stat> kvPair in statsDict)
                    kvPair.Value.SubscribeToPerkDict(perksDict, false);
            }

            unlockNotifier?.Dispose();
            unlockNotifier = null;
        }

        public void InitPlayerByHost(Dictionary<int, PerkState> _perks, Dictionary<int, Stat> _stats, List<SkillDefinition> _learnableSkills, List<Skill> _skills, List<ActionBarSettings> _actionBars)
        {
            // Calling this on a client throws instead of silently writing host state.
            if (!Object.HasStateAuthority)
                throw new UnityException("InitPlayerByHost was called without Authority");

            perksDict = _perks;
            statsDict = _stats;
            skillList = _learnableSkills;
            skills = _skills;
            // The given lists become the hero's own. The bar list is padded or trimmed in place,
            // so the caller's list changes with it.
            actionBars = _actionBars ?? new List<ActionBarSettings>();

            // A saved config can carry more bars than the control layout has, so trim first and pad after.
            while (actionBars.Count < MAX_ACTION_BARS)
                actionBars.Add(new ActionBarSettings());
            if (actionBars.Count > MAX_ACTION_BARS)
            {
                Debug.LogWarning($"Player config held {actionBars.Count} action bars, trimming to {MAX_ACTION_BARS}");
                // Example: a config with 10 bars loses bars 8 and 9.
                actionBars.RemoveRange(MAX_ACTION_BARS, actionBars.Count - MAX_ACTION_BARS);
            }
            // Bars whose weapon is locked are reset to the fallback before anything is replicated.
            RefreshLockedWeapons();

            int counter = 0;
            foreach (KeyValuePair<int, PerkState> kvpair in perksDict)
            {
                // Untouched perks are skipped, so only trained perks use the 200 entries.
                if (kvpair.Value.level > 0 || kvpair.Value.currentXP > 0)
                {
                    // Past capacity, the remaining perks are left out with a warning instead of
                    // throwing.
                    if (counter >= initialPerkData.Length)
                    {
                        Debug.LogWarning($"initialPerkData is full at {initialPerkData.Length} entries, dropping the remaining perks");
                        break;
                    }
                    initialPerkData.Set(counter, PerkState.PerkStateNetworked.FromPerkState(kvpair.Value));
                    counter++;
                }
            }

            SeedNetworkedVitals();

            // Every one of the 64 entries is written, and empty slots are sent as CreateEmpty.
            for (int ab = 0; ab < actionBars.Count; ab++)
                for (int sl = 0; sl < MAX_ACTION_BARS; sl++)
                    unitActionBarSkills.Set(ab * MAX_ACTION_BARS + sl, actionBars[ab].slots[sl]?.networked ?? SkillNetworked.CreateEmpty());
        }

        /// Host side of the per-hero looks.
        public void SetLookByHost(byte[] _wire)
        {
            if (!Object.HasStateAuthority)
                throw new UnityException("SetLookByHost was called without Authority");

            // Always writes all 25 bytes. A 20-byte wire leaves bytes 20 to 24 at zero, and a null
            // wire zeroes all of them; bytes past 25 are dropped.
            for (int i = 0; i < 25; i++)
                networkLook.Set(i, _wire != null && i < _wire.Length ? _wire[i] : (byte)0);
        }

        /// Reads the wire off the state synchronisation, so every client gets the same
        /// decode of the same bytes.
        public byte[] GetNetworkLook()
        {
            // Copies into a fresh array, so callers cannot change the networked bytes.
            byte[] wire = new byte[networkLook.Length];
            for (int i = 0; i < wire.Length; i++)
                wire[i] = networkLook[i];
            return wire;
        }

        public void SetNameByHost(string _name)
        {
            if (!Object.HasStateAuthority)
                throw new UnityException("SetNameByHost was called without Authority");

            // The name is passed through PlayerNames.Valid before storing, and GetNetworkName runs
            // it through again on read.
            networkName = PlayerNames.Valid(_name);
        }

        public string GetNetworkName()
        {
            return PlayerNames.Valid(networkName.Value);
        }

        private int GetActiveActionBarIndex()
        {
            if (actionBars == null || actionBars.Count == 0)
                return 0;

            // An out-of-range value is clamped to the bars present. With 8 bars, an
            // activeActionBar of 9 reads as bar 7.
            return Mathf.Clamp(activeActionBar, 0, actionBars.Count - 1);
        }

        public ActionBarSettings GetActionBar()
        {
            if (actionBars == null || actionBars.Count == 0)
                return null;

            return actionBars[GetActiveActionBarIndex()];
        }

        public List<ActionBarSettings> GetActionBars()
        {
            return actionBars;
        }

        public override WeaponInfo GetCurrentWeapon()
        {
            ActionBarSettings activeBar = GetActionBar();
            // Null when there is no bar. Otherwise the weapon comes from the bar's axis step.
            return activeBar != null ? WeaponCatalog.ForBar(activeBar.weaponAxisStep) : null;
        }

        public List<int> GetUnlockedWeaponSteps()
        {
            return SoulWeapons.UnlockedSteps(WeaponCatalog.All, perksDict);
        }

        public bool IsWeaponUnlocked(int _axisStep)
        {
            // The unlocked list is rebuilt on every call.
            return GetUnlockedWeaponSteps().Contains(_axisStep);
        }

        public sbyte GetFallbackWeapon()
        {
            // Returns sbyte.MinValue when no fallback weapon is available.
            return SoulWeapons.TryFallback(WeaponCatalog.All, perksDict, out int fallback) ? (sbyte)fallback : sbyte.MinValue;
        }

        public void RefreshLockedWeapons()
        {
            if (actionBars == null)
                return;

            sbyte fallback = GetFallbackWeapon();
            // Every bar gets the same fallback, computed once.
            actionBars.ForEach(bar => bar.ResetLockedWeapon(IsWeaponUnlocked, fallback));
        }

        public void UnlockSoulLevel(int _level)
        {
            // Host only.
            if (Object == null || !Object.HasStateAuthority)
                return;

            // A false return means nothing was raised, so stats and weapons are left as they are.
            if (!SoulLevel.Raise(perksDict, _level, true))
                return;

            // The revision is bumped before recalculating, so each stat sees the new perk state.
            perkRevision++;
            foreach (KeyValuePair<int, Stat> stat in statsDict)
                stat.Value.Recalculate(perkRevision);

            // The new level may unlock weapons, so locked bar weapons are checked again.
            RefreshLockedWeapons();
        }

        public void SetActionBarWeapon(int _bar, sbyte _axisStep)
        {
            // Unlike SetActionBarSlot, negative bar numbers are rejected here too.
            if (_bar < 0 || _bar >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBar ID");

            // A locked weapon is ignored without an error.
            if (!IsWeaponUnlocked(_axisStep))
                return;

            // The step before the change is kept for the switch check.
            sbyte previousStep = actionBars[_bar].weaponAxisStep;
            actionBars[_bar].SetWeapon(_axisStep);
            NoteWeaponSwitch(_bar, previousStep);
            // A client applies the change locally, then asks the host, which checks the weapon
            // again and may substitute the fallback.
            if (!Runner.IsServer)
                RPC_SyncActionBarWeapon((byte)_bar, _axisStep);
        }

        /// Host counts the switch a sound should play for, at the order it applies it.
        private void NoteWeaponSwitch(int _bar, int _before)
        {
            // Only the host counts switches, so clients never raise the counter.
            if (Object == null || !Object.HasStateAuthority)
                return;
            if (!chronicle.SfxRules.IsWeaponSwitch(_bar, activeActionBar, _before, actionBars[_bar].weaponAxisStep))
                return;
            // Counted only when SfxRules judges it a switch.
            weaponSwitchCounter++;
        }

        /// Whether the slot's skill is toggled on, in this slot or in any slot holding the same skill.
        public bool IsSlotToggleActive(int _slot)
        {
            // With no toggle active at all, no slot can be on.
            if (activeToggleMask == 0)
                return false;

            if (IsToggleActive(_slot))
                return true;

            // The scan is capped at the 64 networked slots, and a slot outside that range is never
            // on.
            int count = Mathf.Min(64, unitActionBarSkills.Length);
            if (_slot < 0 || _slot >= count)
                return false;

            SkillNetworked skill = unitActionBarSkills[_slot];
            if (skill.skillId == 0)
                return false;

            // Any other active slot holding an equal skill counts. For example, the same skill on
            // bar 0 slot 2 and bar 3 slot 2 shares the toggle.
            for (int i = 0; i < count; i++)
            {
                if (!IsToggleActive(i))
                    continue;

                if (SkillNetworked.IsEqual(unitActionBarSkills[i], skill))
                    return true;
            }
            return false;
        }

        public bool IsActionBarEmpty(int _bar)
        {
            ActionBarSettings bar = GetActionBar(_bar);
            // A bar number out of range counts as empty.
            if (bar == null)
                return true;

            for (int i = 0; i < bar.slots.Count; i++)
            {
                if (bar.slots[i] != null)
                    return false;
            }

            return true;
        }

        public bool CanScrollActionBar(int _direction)
        {
            // Zero direction, missing bars or a single bar rule out scrolling.
            if (_direction == 0 || actionBars == null || actionBars.Count <= 1)
                return false;

            int direction = _direction > 0 ? 1 : -1;
            // Wraps around. With 8 bars, moving +1 from bar 7 gives (7+1+8)%8 = 0, and moving -1
            // from bar 0 gives (0-1+8)%8 = 7.
            int targetBar = (activeActionBar + direction + actionBars.Count) % actionBars.Count;
            // Scrolling is allowed when either the target or the current bar has a skill, so it is
            // blocked only between two empty bars.
            return !IsActionBarEmpty(targetBar) || !IsActionBarEmpty(activeActionBar);
        }

        public void ScrollActionBar(int _direction)
        {
            // Host only. Clients cannot move the active bar.
            if (Object == null || !Object.HasStateAuthority)
                return;

            // Checked again on the host, whatever the caller already checked.
            if (!CanScrollActionBar(_direction))
                return;

            int direction = _direction > 0 ? 1 : -1;
            activeActionBar = (byte)((activeActionBar + direction + actionBars.Count) % actionBars.Count);
        }

        public ActionBarSettings GetActionBar(int _actionBarID)
        {
            if (actionBars == null)
                return null;

            if (_actionBarID < 0 || _actionBarID >= actionBars.Count)
                return null;

            return actionBars[_actionBarID];
        }

        public void RemoveSkill(Skill _skill)
        {
            // The skill leaves the bars before it leaves the list.
            RemoveSkillFromActionBars(_skill);
            skills.Remove(_skill);
        }

        public void AddSkill(Skill _skill)
        {
            // A skill already held is not added again.
            if (!skills.Contains(_skill))
                skills.Add(_skill);
        }

        public void RemoveSkillFromActionBars(Skill _skill)
        {
            actionBars.ForEach(ab => ab.RemoveSkill(_skill));
        }

        public void SetActionBarSlot(int _bar, int _slot, Skill _skill)
        {
            // Only the upper bound is checked for both bar and slot.
            if (_bar >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBar ID");

            if (_slot >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBarSlot ID");

            // The toggle check reads the networked entry before SlotUpdated overwrites it.
            StopToggleForSlot(_bar, _slot, _skill);
            actionBars[_bar].SetSlot(_slot, _skill);
            // The host writes the networked entry, and a client sends the slot by RPC.
            SlotUpdated(_bar, _slot, _skill);
        }

        public void BarsUpdated()
        {
            // Host sync
            if (this.Runner.IsServer)
            {
                // The host rewrites every slot of every bar.
                for (int ab = 0; ab < actionBars.Count; ab++)
                {
                    for (int sl = 0; sl < MAX_ACTION_BARS; sl++)
                    {
                        unitActionBarSkills.Set(ab * MAX_ACTION_BARS + sl, actionBars[ab].slots[sl]?.networked ?? SkillNetworked.CreateEmpty());
                    }
                }
            }
            else
            {
                // A client sends all its bars to the host instead.
                SyncActionBarsToServer();
            }
        }

        private void NotifyUnlock(UnlockKey _key, PerkState _cause)
        {
            // Keys for unknown skills are dropped without a notice.
            if (!SkillDefinition.gameSkillDefintions.TryGetValue(_key.skill, out SkillDefinition skillDef))
                return;

            // Each key names one slot, so the bonus line has at most one parameter behind it.
            string slotParameter = "";
            // Slot 0 stands for the skill itself. Any other slot names a bonus parameter, whose
            // translated name fills the notice.
            if (_key.slot != 0)
            {
                SkillParameter param = skillDef.slotParameters.Find(x => x.slot == _key.slot);
                if (param != null)
                    slotParameter = LabelManager.Translate(param.GetParameterName(perksDict), null);
            }

            string titleKey = _key.slot == 0 ? "notification.skill.unlock" : "notification.slot.unlock";
            // Example: a slot unlock with no cause uses "notification.slot.unlock.textNoCause",
            // and a skill unlock always uses its ".text" key.
            string textKey = _key.slot != 0 && _cause == null ? $"{titleKey}.textNoCause" : $"{titleKey}.text";

            NotificationList.QueueNotification(skillDef.icon, LabelManager.Translate($"{titleKey}.title", null),
                LabelManager.Translate(textKey, new Dictionary<string, string>
                {
                    { "skill", LabelManager.Translate(skillDef.name, null) },
                    { "slot", slotParameter },
                    { "cause", _cause == null ? "" : $"{LabelManager.Translate(_cause.definition.name, null)} {_cause.level}" },
                }, null), 10u, null, OpenResearchOn(_cause));
        }

        /// The Research panel, opened on the line that caused the unlock so the unassigned
        /// skill card is visible rather than buried. Null when nothing raised the pool to
        /// meet the level, since there is no single line to point at.
        private static System.Action OpenResearchOn(PerkState _cause)
        {
            if (_cause == null)
                return null;

            // Only the perk id is captured, so the delegate opens Research on it later without
            // keeping the PerkState.
            int perkID = _cause.id;
            return delegate
            {
                // The panel opens only if a UI manager still exists when the notice is acted on.
                if (UIManager.Exists)
                    UIManager.Instance.OpenResearch(perkID);
            };
        }

        protected void SyncActionBarsToServer()
        {
            // Only the input authority sends its bars.
            if (Object == null || !Object.HasInputAuthority)
                return;

            // No sending during resimulation; Render retries while the flag is set.
            if (Runner.IsResimulation)
            {
                barSyncPending = true;
                return;
            }
            barSyncPending = false;

            // Sends one RPC per bar, carrying the bar's weapon step and all eight slots, with
            // empty slots as CreateEmpty.
            for (int i = 0; i < actionBars.Count; i++)
            {
                SkillNetworked[] slotsToSend = new SkillNetworked[MAX_ACTION_BARS];
                for (int j = 0; j < MAX_ACTION_BARS; j++)
                    slotsToSend[j] = actionBars[i].slots[j]?.networked ?? SkillNetworked.CreateEmpty();

                RPC_SyncActionBar((byte)i, actionBars[i].weaponAxisStep, slotsToSend);
            }
        }

        private void ApplyNetworkLook()
        {
            if (customizableModel == null)
                return;

            // The catalog is built from this hero's model.
            CharacterAppearance look = LookWire.Decode(new CustomizableCatalog(customizableModel), GetNetworkLook());
            // If decoding yields nothing, the model keeps its current appearance.
            if (look != null)
                customizableModel.Apply(look);
        }

        protected void InitPlayerByClient()
        {
            // Throws on the host, which uses InitPlayerByHost instead.
            if (Object.HasStateAuthority)
                throw new UnityException("InitPlayerByClient was called from Host");

            // A game mode that cannot supply client perks stops Setup with an exception.
            if (!(GameModeManager.Instance.gameMode is IGameMode_initUnitPlayer gameMode))
                throw new UnityException("GameMode doesnt support Player initUnitPlayer");

            gameMode.InitUnitPlayerFromClient(this, out Dictionary<int, PerkState> perks, out Dictionary<int, Stat> stats, out List<SkillDefinition> learnableSkills);

            perksDict = perks;
            statsDict = stats;
            skillList = learnableSkills;

            // Clients start with no skills and eight empty bars until a config or host sync fills
            // them.
            skills = new List<Skill>();
            actionBars = new List<ActionBarSettings>();

            for (int i = 0; i < MAX_ACTION_BARS; i++)
                actionBars.Add(new ActionBarSettings());

            // Only the local client loads a saved config. Remote heroes keep the empty bars.
            if (Object.HasInputAuthority)
                LoadOwnConfig();
        }

        /// Loads the local player's saved config, or adopts the host's bars when the host
        /// is driving them.
        private bool ownConfigLoaded;
        private void LoadOwnConfig()
        {
            // When the game mode supports configs and the host drives the bars, the bars are
            // adopted. Otherwise the own config loads. With no config support, nothing loads and
            // ownConfigLoaded stays false.
            if (GameModeManager.Instance.gameMode is IGameMode_loadPlayerConfig gameMode && (bool)barsFromHost)
            {
                ownConfigLoaded = true;

                // Adopt instead of play: perks stay local, bars come from the host.
                gameMode.LoadClientPlayerConfig(perksDict, out List<Skill> adoptedSkills, out _);
                // Skills come from the local config, and the saved bars are discarded.
                skills = adoptedSkills;
                // Each bar is rebuilt from the host's networked slots and weapon steps. Errors in
                // single entries are logged instead of thrown.
                actionBars = HeroAdoption.BarsFromHost(MAX_ACTION_BARS,
                    i => unitActionBarSkills[i].ToSkill(perksDict),
                    i => barWeaponSteps[i],
                    Debug.LogException);

                // Tell the host the bars were adopted.
                SendBarsAdopted();
            }
            else if (GameModeManager.Instance.gameMode is IGameMode_loadPlayerConfig ownGameMode)
            {
                ownConfigLoaded = true;

                ownGameMode.LoadClientPlayerConfig(perksDict, out List<Skill> ownSkills, out List<ActionBarSettings> ownBars);

                skills = ownSkills;
                // A missing config gives eight empty bars. More than eight are trimmed, as on the
                // host.
                actionBars = ownBars ?? new List<ActionBarSettings>();
                while (actionBars.Count < MAX_ACTION_BARS)
                    actionBars.Add(new ActionBarSettings());
                if (actionBars.Count > MAX_ACTION_BARS)
                {
                    Debug.LogWarning($"Player config held {actionBars.Count} action bars, trimming to {MAX_ACTION_BARS}");
                    actionBars.RemoveRange(MAX_ACTION_BARS, actionBars.Count - MAX_ACTION_BARS);
                }
                // Locked weapons fall back before the bars are sent to the host.
                RefreshLockedWeapons();

                // Tell the server about the action bars
                SyncActionBarsToServer();
            }
        }

        protected void SetActionBarSlotInternal(int _bar, int _slot, Skill _skill)
        {
            // Same checks and toggle handling as SetActionBarSlot, but a client does not send
            // anything.
            if (_bar >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBar ID");

            if (_slot >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBarSlot ID");

            StopToggleForSlot(_bar, _slot, _skill);
            actionBars[_bar].SetSlot(_slot, _skill);

            // Host sync
            if (Runner.IsServer)
            {
                // Example: bar 1, slot 4 gives index 12.
                int idx = _bar * MAX_ACTION_BARS + _slot;
                unitActionBarSkills.Set(idx, _skill?.networked ?? SkillNetworked.CreateEmpty());
            }
        }

        /// Editing a slot whose skill is toggled on turns the toggle off.
        private void StopToggleForSlot(int _bar, int _slot, Skill _next)
        {
            // The toggle decision weighs the current networked entry at this index against the
            // incoming skill.
            int index = _bar * MAX_ACTION_BARS + _slot;
            if (HeroAdoption.SlotEditStopsToggle(IsToggleActive(index), unitActionBarSkills[index], _next?.networked))
                ToggleSkill(index, null);
        }

        protected void SlotUpdated(int _bar, int _slot, Skill _skill)
        {
            if (Runner.IsServer)
            {
                // The host writes the replicated entry straight away.
                unitActionBarSkills.Set(_bar * MAX_ACTION_BARS + _slot, _skill?.networked ?? SkillNetworked.CreateEmpty());
            }
            else
            {
                // A client asks the host by RPC, and the host checks the slot before placing it.
                RPC_SyncActionBarSlot((byte)_bar, (byte)_slot, _skill?.networked ?? SkillNetworked.CreateEmpty());
            }
        }

        [Rpc(sources: RpcSources.InputAuthority, targets: RpcTargets.StateAuthority)]
        public void RPC_SyncActionBar(byte _bar, sbyte _weapon, SkillNetworked[] _slots)
        {
            // Runs on the host. A bad bar number or slot count throws instead of writing past the
            // bars.
            if (_bar >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBar ID");

            if (_slots.Length != MAX_ACTION_BARS)
                throw new UnityException("Invalid number of ActionBarSlots");

            // While the host drives this hero's bars, a whole-bar pass from the client is dropped.
            if (!HeroAdoption.WholeBarSyncApplies(barsFromHost))
            {
                Debug.Log($"{name}: whole-bar sync {_bar} dropped - the adopted hero keeps the host's bars");
                return;
            }

            for (int i = 0; i < _slots.Length; i++)
            {
                // A placement naming something the host cannot back stays empty rather than
                // turning into a skill that errors when it fires.
                Skill skill = _slots[i].ToAcceptedSkill(perksDict);
                // Placing through SetActionBarSlot also updates the host's networked entry.
                SetActionBarSlot(_bar, i, skill);
            }

            // A locked weapon is replaced by the fallback. This path does not count a weapon
            // switch.
            actionBars[_bar].SetWeapon(IsWeaponUnlocked(_weapon) ? _weapon : GetFallbackWeapon());
        }

        [Rpc(sources: RpcSources.InputAuthority, targets: RpcTargets.StateAuthority)]
        public void RPC_SyncActionBarSlot(byte _bar, byte _slot, SkillNetworked _skill)
        {
            if (_bar >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBar ID");

            if (_slot >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBarSlot ID");

            // As in the whole-bar pass, the skill is first accepted against the host's perks.
            Skill skill = _skill.ToAcceptedSkill(perksDict);
            // A skill that cannot be placed leaves the slot unchanged, with no reply to the
            // client.
            if (!SkillUnlocks.CanPlace(skill, perksDict))
                return;

            SetActionBarSlot(_bar, _slot, skill);
        }

        [Rpc(sources: RpcSources.InputAuthority, targets: RpcTargets.StateAuthority)]
        public void RPC_SyncActionBarWeapon(byte _bar, sbyte _axisStep)
        {
            if (_bar >= MAX_ACTION_BARS)
                throw new UnityException("Invalid ActionBar ID");

            // The step before the change is kept so a switch can be counted.
            sbyte previousStep = actionBars[_bar].weaponAxisStep;
            // If nothing is unlocked, the fallback may be sbyte.MinValue.
            actionBars[_bar].SetWeapon(IsWeaponUnlocked(_axisStep) ? _axisStep : GetFallbackWeapon());
            NoteWeaponSwitch(_bar, previousStep);
        }

        /// Tells the host this client adopted its bars, so the host stops driving them.
        private void SendBarsAdopted()
        {
            // Only the input authority reports adoption.
            if (Object == null || !Object.HasInputAuthority)
                return;

            // No sending during resimulation; Render retries while the flag is set.
            if (Runner.IsResimulation)
            {
                barsAdoptedPending = true;
                return;
            }

            barsAdoptedPending = false;
            // The flag is cleared before sending, so Render does not send again.
            RPC_BarsAdopted();
        }

        [Rpc(sources: RpcSources.InputAuthority, targets: RpcTargets.StateAuthority)]
        public void RPC_BarsAdopted()
        {
            // From here, whole-bar syncs from the client apply again.
            barsFromHost = false;
        }

        /// Host push of XP, one float per changed perk that gains XP, in definition order.
        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.InputAuthority, InvokeLocal = false)]
        public void RPC_SyncXP(byte[] _changedMask, float[] _xp)
        {
            // XP reaching an uninitialized hero is dropped, not held like level syncs.
            if (!initialized)
                return;

            // The mask picks perks from the definitions that gain XP, in definition order.
            var changedPerks = PerkState.NetworkHelper.GetChangedPerksFromMask(_changedMask, PerkDefinition.gamePerkDefinitionsWithXP, perksDict);
            // A mask that selects nothing, or an XP array whose length differs from the selected
            // perks, drops the whole message.
            if (changedPerks.Count == 0 || _xp == null || _xp.Length != changedPerks.Count)
                return;

            for (int i = 0; i < changedPerks.Count; i++)
                    changedPerks[i].SetXP(_xp[i], true);
        }

        /// Host push of the 1-byte level snapshot in definition order, paired with the XP
        /// of the perks that gain it, so level and XP land together.
        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.InputAuthority, InvokeLocal = false)]
        public void RPC_SyncLevel(byte[] _changedMask, byte[] _level, float[] _xp)
        {
            if (!initialized)
            {
                // Held until Setup drains it on a client.
                heldLevelSyncs.Hold(_changedMask, _level, _xp);
                return;
            }

            ApplyLevelSync(_changedMask, _level, _xp);
        }

        /// As RPC_SyncLevel, but applied without announcing each change, so a
        /// catching-up client does not report every level it already has.
        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.InputAuthority, InvokeLocal = false)]
        public void RPC_SyncLevelQuiet(byte[] _changedMask, byte[] _level, float[] _xp)
        {
            if (!initialized)
            {
                heldLevelSyncs.Hold(_changedMask, _level, _xp);
                return;
            }

            // try/finally restores normal announcing even if the apply throws.
            quietLevelSync = true;
            try
            {
                ApplyLevelSync(_changedMask, _level, _xp);
            }
            finally
            {
                quietLevelSync = false;
            }
        }

        private void ApplyLevelSync(byte[] _changedMask, byte[] _level, float[] _xp)
        {
            // Here the mask runs over all perk definitions, not only those with XP.
            var changedPerks = PerkState.NetworkHelper.GetChangedPerksFromMask(_changedMask, PerkDefinition.gamePerkDefinitions, perksDict);
            // A level count that does not match the selected perks drops the whole sync.
            if (changedPerks.Count == 0 || _level == null || changedPerks.Count != _level.Length)
                return;

            // A separate XP cursor, since only perks with XP have an entry in _xp. For changed
            // perks A (XP), B (none) and C (XP), A takes _xp[0] and C takes _xp[1].
            int t = 0;
            for (int i = 0; i < changedPerks.Count; i++)
            {
                PerkState perk = changedPerks[i];
                if (quietLevelSync)
                    HeroAdoption.Quietly(perk, () => perk.SetLevel(_level[i], perksDict, true));
                else
                    perk.SetLevel(_level[i], perksDict, true);

                if (perk.definition.hasXP)
                {
                    perk.SetXP(_xp[t], true);
                    t++;
                }
            }

            // Movement stats are recalculated after all levels land, then locked bar weapons are
            // checked again.
            RecalculateMovementStats();
            RefreshLockedWeapons();

            // These unlocks already existed, so a catch-up application would announce them all.
            if (quietLevelSync && unlockNotifier != null)
            {
                // Only the local hero has a notifier, so remote heroes skip this step.
                unlockNotifier.Dispose();
                unlockNotifier = new UnlockNotifier(perksDict);
            }
        }
    }
}
