/*
 * Runs the lobby's character customization screen. It clones its layout from a resource, binds an
 * AppearanceDraft to part steppers and color swatch rows, and pushes every draft change to a
 * character preview. The account's per-race looks (AccountLooks) decide which template slot the
 * avatar starts on. Clicking, saving and deleting slots go through prompts and then an async send
 * to LooksService. The flags asking, pendingTemplate, pendingSwitch, IsSaving and awaitingProfile
 * are combined by UpdateLocks to disable the window while anything is pending. draft and
 * accountLooks stay null until Open, and Close bumps a visit counter so late service replies no
 * longer touch the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
    [UxmlElement]
    public partial class LobbyCustomize : VisualElement {
        /// <summary>
        /// The style class turned on for the gender button that matches the gender Build last laid
        /// out.
        /// </summary>
        public const string GENDER_SELECTED = "multiplayerMenu_tab--selected";
        /// <summary>
        /// Localization keys. The switch text is the switch prompt's default question, and the
        /// save-to key takes a "slot" placeholder that SaveToText fills with a slot title.
        /// </summary>
        public const string SWITCH_TEXT_KEY = "menu.multiplayer.customize.switch.text";
        public const string SAVE_TO_KEY = "menu.multiplayer.customize.switch.saveTo";

        /// <summary>
        /// A part type's position here is its sort key in Build. Types missing from the list get
        /// int.MaxValue, so they come after all listed ones, ordered by enum value.
        /// </summary>
        public static readonly IReadOnlyList<CustomizablePartType> DisplayOrder = Array.AsReadOnly(new[] {
            CustomizablePartType.Hat, CustomizablePartType.Hair, CustomizablePartType.Eyebrows,
            CustomizablePartType.Face, CustomizablePartType.FacialHair,
            CustomizablePartType.Body, CustomizablePartType.Arms, CustomizablePartType.Glove,
            CustomizablePartType.Back, CustomizablePartType.Belt, CustomizablePartType.Legs, CustomizablePartType.Shoe,
        });

        /// <summary>
        /// The same ordering rule as DisplayOrder, applied to the color palettes.
        /// </summary>
        public static readonly IReadOnlyList<CustomizableColorType> ColorDisplayOrder = Array.AsReadOnly(new[] {
            CustomizableColorType.Hair, CustomizableColorType.Skin, CustomizableColorType.Primary,
            CustomizableColorType.Secondary, CustomizableColorType.LeatherPrimary, CustomizableColorType.LeatherSecondary,
            CustomizableColorType.MetalPrimary, CustomizableColorType.MetalSecondary, CustomizableColorType.MetalDark,
            CustomizableColorType.BodyArt,
        });

        /// <summary>
        /// How the open window shows the avatar - for the whole sitting, never remembered.
        /// </summary>
        public static PreviewFramingMode SessionFramingMode { get; set; } = PreviewFramingMode.WholeBody;

        /// <summary>Every piece work shows by - the whole stage for the ones that read across the avatar.</summary>
        public static PreviewFraming FramingOf(CustomizablePartType _type) =>
            GroupOf(_type) switch {
                CustomizeGroup.Head => PreviewFraming.Head,
                CustomizeGroup.Upper => PreviewFraming.UpperBody,
                CustomizeGroup.Lower => PreviewFraming.LowerBody,
                _ => PreviewFraming.Full,
            };

        /// <summary>
        /// Only hair color frames the head. Skin and every other color frame the whole avatar,
        /// because the Skin arm returns the same value as the default arm.
        /// </summary>
        public static PreviewFraming FramingOf(CustomizableColorType _type) =>
            _type switch {
                CustomizableColorType.Hair => PreviewFraming.Head,
                CustomizableColorType.Skin => PreviewFraming.Full,
                _ => PreviewFraming.Full,
            };

        public static readonly string[] LABEL_KEYS = {
            SWITCH_TEXT_KEY, SAVE_TO_KEY,
            "menu.multiplayer.customize.switch.discard",
            "menu.multiplayer.customize.switch.cancel",
        };
        /// <summary>Where each body piece sits, so its row can show it alone. Null for the rest.</summary>
        public static CustomizeGroup? GroupOf(CustomizablePartType _type) =>
            (int) _type switch {
                >= 1 and <= 5 => CustomizeGroup.Head,
                >= 10 and <= 13 => CustomizeGroup.Upper,
                >= 20 and <= 22 => CustomizeGroup.Lower,
                _ => null,
            };

        /// <summary>
        /// Elements found by name in the cloned layout. The constructor assigns them once and never
        /// replaces them.
        /// </summary>
        readonly Window window;
        readonly SelectBox raceSelect;
        readonly VisualElement genderField;
        readonly VisualElement genderSwitch;
        /// <summary>
        /// The three category boxes keyed by body group. Build clears and refills each one with the
        /// steppers whose part type GroupOf places in that group.
        /// </summary>
        readonly Dictionary<CustomizeGroup, CategoryBox> groups = new();
        readonly CategoryBox colors;
        readonly CharacterPreviewView previewView;
        readonly Button randomize;
        readonly Button reset;
        readonly VisualElement confirm;
        readonly Button confirmSave;
        readonly Button confirmDiscard;
        readonly LobbyTemplates templates;
        readonly VisualElement templateConfirm;
        readonly Label templateConfirmText;
        readonly Button templateConfirmYes;
        readonly VisualElement switchConfirm;
        readonly Label switchConfirmText;
        readonly Button switchSaveCurrent;
        readonly Button switchSaveClicked;

        /// <summary>
        /// The rows Build made for the current race and gender. Refresh writes the draft's values
        /// into them, and FramingOfRowHolding searches them to find framing.
        /// </summary>
        readonly List<PartStepper> steppers = new();
        readonly List<ColorSwatchRow> swatchRows = new();
        /// <summary>
        /// Backs the race dropdown. A dropdown index maps straight to an entry here, so BuildRaces
        /// must refill this list and the dropdown choices together.
        /// </summary>
        readonly List<CustomizableRace> races = new();
        /// <summary>
        /// genders and genderHalves are parallel lists: the button at index i selects genders[i].
        /// </summary>
        readonly List<CustomizableGender> genders = new();
        readonly List<Button> genderHalves = new();
        /// <summary>
        /// One generator reused for every randomize, rather than a new seed on each click.
        /// </summary>
        readonly System.Random random = new();

        AppearanceDraft draft;
        ICharacterPreview preview;
        /// <summary>
        /// The race and gender the rows were last built for. OnDraftChanged compares the draft
        /// against these to decide whether a full rebuild is needed.
        /// </summary>
        CustomizableRace builtRace;
        CustomizableGender builtGender;
        /// <summary>
        /// The action run once the save-or-discard prompt is settled. It is cleared whenever that
        /// prompt hides.
        /// </summary>
        Action pendingLeave;
        /// <summary>
        /// Separate retry handles: focusing serves the save prompt, and templateFocusing serves the
        /// template prompt, the switch prompt and the return to the card. Starting a new retry on a
        /// handle pauses the old one.
        /// </summary>
        IVisualElementScheduledItem focusing;
        IVisualElementScheduledItem templateFocusing;
        /// <summary>
        /// The framing of the row last worked on. It stays null until a row is touched or default
        /// focus sits in a row, and CurrentFraming then falls back to the full view.
        /// </summary>
        PreviewFraming? rowFraming;
        bool asking;
        bool opened;
        Action pendingTemplate;
        /// <summary>
        /// The slot clicked while the draft was dirty or a loose look was waiting. While it holds a
        /// value, the switch prompt is up.
        /// </summary>
        int? pendingSwitch;
        AccountLooks accountLooks;
        /// <summary>
        /// Raised on every Begin and Close. SendSlotChange captures it before awaiting, so a reply
        /// that comes back after a close or reopen is recognized as stale.
        /// </summary>
        int visit;
        /// <summary>
        /// A leave asked for while a save is in flight. When that save answers, it runs on success
        /// or reopens the save prompt on failure.
        /// </summary>
        Action deferredLeave;
        /// <summary>
        /// Set when the screen opened before the profile was settled. While set, edits, race and
        /// gender picks and template clicks are ignored.
        /// </summary>
        bool awaitingProfile;
        /// <summary>
        /// Counts the writes started for each race. Only the reply of the newest write for a race
        /// is copied into the account's looks.
        /// </summary>
        readonly Dictionary<CustomizableRace, int> raceWrites = new();
        int currentSlot;
        /// <summary>
        /// The last legacy notice shown. ShowLegacyNotice clears the status only while it still
        /// displays this exact notice, so other messages survive.
        /// </summary>
        UiText legacyNotice;
        /// <summary>
        /// The manager whose profile events this view subscribed to. StopListening unhooks both
        /// events and clears this field.
        /// </summary>
        AccountManager listening;

        public bool IsOpen => opened;
        /// <summary>
        /// False while no draft is loaded, so nothing counts as unsaved before Open.
        /// </summary>
        public bool HasUnsavedChanges => draft != null && draft.IsDirty;
        public bool IsAsking => asking;

        /// <summary>Named characters the account keeps for the loaded race.</summary>
        public LobbyTemplates Templates => templates;

        public AppearanceDraft Draft => draft;
        /// <summary>
        /// True from SetSaving(true) until a still-current reply arrives. Close and Begin also
        /// reset it.
        /// </summary>
        public bool IsSaving { get; private set; }
        public bool IsAskingTemplate => pendingTemplate != null;

        /// <summary>The look on the avatar this moment - to save into, or switch on from, that template.</summary>
        public int CurrentSlot => currentSlot;

        /// <summary>The wording of the open prompt - what the player is being asked.</summary>
        public string TemplateQuestion { get; private set; }

        /// <summary>The three-way prompt that guards a template click over unsaved customizations.</summary>
        public bool IsAskingSwitch => pendingSwitch.HasValue;
        /// <summary>
        /// These read the labels AskSwitch last set, which are translated "save to" texts for the
        /// current slot and the clicked slot.
        /// </summary>
        public string SwitchSaveCurrentText => switchSaveCurrent.Label;
        public string SwitchSaveClickedText => switchSaveClicked.Label;

        /// <summary>Where the templates came from - tests stand in for the network with this.</summary>
        public ILooksService LooksService { get; set; } = new ApiLooksService();

        /// <summary>The profile that is logged in, or null before anyone has loaded one.</summary>
        public Func<ProfileData> AccountProfile { get; set; } = CurrentAccountProfile;

        /// <summary>Whether that profile is settled - tests stand this in, the manager answers otherwise.</summary>
        public Func<bool> ProfileReady { get; set; } = () =>
            AccountManager.Instance != null && AccountManager.Instance.Profile != null;

        /// <summary>Whether the templates are shown for the avatar on the stage - not while the profile is pending.</summary>
        public bool TemplatesReady => accountLooks != null && !awaitingProfile;

        /// <summary>The one element the screen should be holding at this moment - read at the moment it opens or a list closes back.</summary>
        public VisualElement PendingFocus { get; private set; }

        /// <summary>
        /// The control work belongs on as it opens or a list closes back, whichever part holds it.
        /// </summary>
        public VisualElement DefaultFocus {
            get {
                // Priority order: the switch prompt, then the save prompt, then the race dropdown
                // (only when there is more than one race to pick), then the first part stepper,
                // and finally the randomize button.
                if (pendingSwitch.HasValue) {
                    // Picks the UI Toolkit button under the custom button, since that is the
                    // element focus can land on.
                    return switchSaveCurrent.Q<UnityEngine.UIElements.Button>();
                }
                if (asking) {
                    return confirmSave.Q<UnityEngine.UIElements.Button>();
                }
                if (races.Count > 1) {
                    return raceSelect.Q<DropdownField>();
                }
                if (steppers.Count > 0) {
                    return steppers[0].FocusTarget;
                }
                return randomize.Q<UnityEngine.UIElements.Button>();
            }
        }

        public LobbyCustomize() {
            // The layout is cloned into this element first. Every query below looks for a named
            // element in that cloned tree.
            var resource = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyCustomize/LobbyCustomize");
            resource.CloneTree(this);

            window = this.Q<Window>("CustomizeWindow");
            raceSelect = this.Q<SelectBox>("RaceSelect");
            genderField = this.Q<VisualElement>("GenderField");
            genderSwitch = this.Q<VisualElement>("GenderSwitch");
            groups[CustomizeGroup.Head] = this.Q<CategoryBox>("GroupHead");
            groups[CustomizeGroup.Upper] = this.Q<CategoryBox>("GroupUpper");
            groups[CustomizeGroup.Lower] = this.Q<CategoryBox>("GroupLower");
            colors = this.Q<CategoryBox>("Colors");
            previewView = this.Q<CharacterPreviewView>("Preview");
            randomize = this.Q<Button>("Randomize");
            reset = this.Q<Button>("Reset");
            confirm = this.Q<VisualElement>("Confirm");
            confirmSave = this.Q<Button>("ConfirmSave");
            confirmDiscard = this.Q<Button>("ConfirmDiscard");
            templates = this.Q<LobbyTemplates>("Templates");
            templateConfirm = this.Q<VisualElement>("TemplateConfirm");
            templateConfirmText = this.Q<Label>("TemplateConfirmText");
            templateConfirmYes = this.Q<Button>("TemplateConfirmYes");
            switchConfirm = this.Q<VisualElement>("SwitchConfirm");
            switchConfirmText = this.Q<Label>("SwitchConfirmText");
            switchSaveCurrent = this.Q<Button>("SwitchSaveCurrent");
            switchSaveClicked = this.Q<Button>("SwitchSaveClicked");

            // Wires the controls and template events to this view's handlers. The view subscribes
            // once in the constructor and never unsubscribes.
            raceSelect.onValueChanged += OnRaceChanged;
            randomize.clicked += RandomizeDraft;
            reset.clicked += ResetDraft;
            confirmSave.clicked += ConfirmSave;
            confirmDiscard.clicked += ConfirmDiscard;
            templateConfirmYes.clicked += ConfirmTemplate;
            this.Q<Button>("TemplateConfirmNo").clicked += CancelTemplate;
            switchSaveCurrent.clicked += SwitchSaveCurrent;
            switchSaveClicked.clicked += SwitchSaveClicked;
            this.Q<Button>("SwitchDiscard").clicked += SwitchDiscard;
            this.Q<Button>("SwitchCancel").clicked += CancelSwitch;
            templates.onSave += OnTemplateSave;
            templates.onSlotClicked += ClickSlot;
            templates.onDelete += OnTemplateDelete;
            previewView.onFramingModeChanged += OnFramingModeChanged;

            // Removing the element from its panel closes the screen. This turns off the preview
            // and marks any in-flight save as stale.
            RegisterCallback<DetachFromPanelEvent>(_ => Close());
            // Starts with every prompt hidden and the locks computed. With no draft yet,
            // UpdateActions disables reset and randomize.
            HideConfirm();
            HideTemplateConfirm();
            HideSwitch();
            UpdateActions();
        }

        /// <summary>
        /// Records the row's framing. The preview only moves when the session's framing mode is
        /// BodyPart.
        /// </summary>
        public void FollowRow(CustomizablePartType _type) => Follow(FramingOf(_type));
        public void FollowRow(CustomizableColorType _type) => Follow(FramingOf(_type));

        /// <summary>The gender half the player picked - everything else refits to it.</summary>
        public void ChooseGender(CustomizableGender _gender) {
            // Ignored while the profile is pending. Otherwise the draft's change event triggers a
            // rebuild through OnDraftChanged.
            if (awaitingProfile) {
                return;
            }
            draft?.SetGender(_gender);
        }

        /// <summary>The race the player picked - kept when a draft is waiting on an answer.</summary>
        public void ChooseRace(CustomizableRace _race) {
            // Ignored with no draft, while the profile is pending, or while the switch prompt is
            // up.
            if (draft == null || awaitingProfile || pendingSwitch.HasValue) {
                return;
            }
            // Picking the race already shown, or a race outside the current list, does nothing.
            if (_race == draft.Race || !races.Contains(_race)) {
                return;
            }
            // With unsaved edits the race change waits behind the save-or-discard prompt. Saving
            // stores the edits first, and discarding resets them; either way SwitchRace runs
            // afterwards.
            if (draft.IsDirty) {
                AskSaveOrDiscard(() => SwitchRace(_race));
                return;
            }
            SwitchRace(_race);
        }

        /// <summary>
        /// Returns null when nobody is logged in. A logged-in account whose profile has not arrived
        /// yet gets an empty ProfileData, so the screen can open and then wait for the real
        /// profile.
        /// </summary>
        static ProfileData CurrentAccountProfile() {
            var manager = AccountManager.Instance;
            if (manager == null || !manager.IsLoggedIn) {
                return null;
            }
            return manager.Profile ?? new ProfileData();
        }

        public void Open(ICharacterPreview _preview) => Open(_preview, CustomizableCatalog.Default);

        public void Open(ICharacterPreview _preview, CustomizableCatalog _catalog) {
            // Without a profile the screen does not open at all.
            var profile = AccountProfile?.Invoke();
            if (profile == null) {
                return;
            }

            // The screen opens at once from whatever profile was given. If ProfileReady is unset,
            // the profile is treated as settled.
            OpenForAccount(_preview, _catalog, profile);
            if (ProfileReady?.Invoke() ?? true) {
                return;
            }
            // Otherwise the screen stays locked behind a loading status until ProfileArrived runs.
            awaitingProfile = true;
            templates.SetStatus("menu.multiplayer.customize.templates.loading");
            UpdateLocks();
            var manager = AccountManager.Instance;
            // Without a manager the screen stays locked until someone calls ProfileArrived
            // directly.
            if (manager == null) {
                return;
            }
            // Subscribes before EnsureProfile, so a load that finishes inside that call still
            // reaches this view.
            listening = manager;
            manager.onProfileLoaded += OnProfileLoaded;
            manager.onProfileLoadFailed += ProfileFailed;
            manager.EnsureProfile();
        }

        /// <summary>For a profile this view owns outright - tests pass one rather than the manager's.</summary>
        public void OpenForAccount(ICharacterPreview _preview, CustomizableCatalog _catalog, ProfileData _profile) {
            // Each open builds a fresh AccountLooks and draft from the profile given.
            accountLooks = new AccountLooks(_catalog, _profile);
            var opening = new AppearanceDraft(_catalog, accountLooks);
            // The slot's look is loaded before Begin subscribes to the draft, so no change event
            // fires and Begin builds the rows only once. The templates and notice are applied
            // after Begin, because Begin clears the status.
            currentSlot = PlaceOnSlot(opening);
            Begin(_preview, opening);
            ApplyTemplates();
            ShowLegacyNotice();
        }

        public void Close() {
            // Safe to call repeatedly: a second call returns early.
            if (!opened) {
                return;
            }
            opened = false;
            // Raising visit marks any in-flight save as stale. Its reply still updates the
            // account's looks but no longer touches this screen.
            visit++;
            deferredLeave = null;
            StopListening();
            IsSaving = false;
            templates.SetBusy(false);
            HideConfirm();
            HideTemplateConfirm();
            HideSwitch();
            preview?.SetActive(false);
        }

        /// <summary>
        /// A somewhere else is about to take the avatar while there are unsaved
        /// changes - ask whether to keep them. Nothing leaves until Save or Discard.
        /// </summary>
        public void AskSaveOrDiscard(Action _proceed) {
            // During a save the leave is parked rather than prompted. Only the latest one is kept.
            if (IsSaving) {
                deferredLeave = _proceed;
                return;
            }
            // The save prompt replaces an open switch prompt, so the two are never up together.
            if (pendingSwitch.HasValue) {
                HideSwitch();
            }
            pendingLeave = _proceed;
            asking = true;
            confirm.style.display = DisplayStyle.Flex;
            UpdateLocks();
            // Stops any earlier focus retry before scheduling a new one.
            focusing?.Pause();
            focusing = null;
            var target = confirmSave.Q<UnityEngine.UIElements.Button>();
            var tries = 0;
            // Tries every 16 ms, at most 10 times, until the button holds focus. Each try only
            // focuses if the prompt is still up and the button can grab focus.
            focusing = target.schedule.Execute(() => {
                tries++;
                if (asking && target.canGrabFocus) {
                    target.Focus();
                }
            }).Every(16).Until(() => HoldsFocus(target) || tries >= 10);
        }

        public void ConfirmSave() {
            if (!asking) {
                return;
            }
            // Read before HideConfirm clears it. The leave then runs only as the follow-up of a
            // successful save.
            var proceed = pendingLeave;
            HideConfirm();
            SaveToSlot(currentSlot, templates.SubmittedName, proceed);
        }

        public void ConfirmDiscard() {
            if (!asking) {
                return;
            }
            // Restores the draft to its base, then runs whatever leave was waiting.
            draft?.Reset();
            FinishLeave();
        }

        public void ResetDraft() {
            if (awaitingProfile) {
                return;
            }
            draft?.Reset();
        }

        public void RandomizeDraft() {
            if (awaitingProfile) {
                return;
            }
            draft?.Randomize(random);
        }

        /// <summary>The player agreed whatever the open prompt was asking.</summary>
        public void ConfirmTemplate() {
            // Captured before HideTemplateConfirm clears it. Focus goes back to the card before
            // the agreed action runs.
            var yes = pendingTemplate;
            HideTemplateConfirm();
            ReturnFocusToCard();
            yes?.Invoke();
        }

        public void CancelTemplate() {
            HideTemplateConfirm();
            ReturnFocusToCard();
        }

        void AskTemplate(string _question, Action _onYes) {
            pendingTemplate = _onYes;
            TemplateQuestion = _question;
            // The question arrives already translated, so the label must not translate it again.
            templateConfirmText.TranslateLabel = false;
            templateConfirmText.LabelText = _question;
            templateConfirm.style.display = DisplayStyle.Flex;
            UpdateLocks();
            FocusSoon(templateConfirmYes.Q<UnityEngine.UIElements.Button>(), () => pendingTemplate != null);
        }

        void HideTemplateConfirm() {
            pendingTemplate = null;
            templateConfirm.style.display = DisplayStyle.None;
            UpdateLocks();
        }

        void ReturnFocusToCard() => FocusSoon(templates.DefaultFocus, () => opened && pendingTemplate == null);

        /// <summary>Same settling as the save prompt - the grid stays locked until the pick lands.</summary>
        void FocusSoon(VisualElement _target, Func<bool> _still) {
            // PendingFocus is recorded even when it is null. A new request always cancels the
            // previous retry.
            PendingFocus = _target;
            templateFocusing?.Pause();
            templateFocusing = null;
            if (_target == null) {
                return;
            }
            var tries = 0;
            templateFocusing = _target.schedule.Execute(() => {
                tries++;
                if (_still() && _target.canGrabFocus) {
                    _target.Focus();
                }
            }).Every(16).Until(() => HoldsFocus(_target) || !_still() || tries >= 10);
        }

        /// <summary>The avatar comes off this race's active template, or off the loose look when it has none.</summary>
        int PlaceOnSlot(AppearanceDraft _draft) {
            // There are three cases. An active slot is loaded as is. Otherwise, if a loose legacy
            // look exists, it goes onto the avatar and the draft is rebased on the first empty
            // slot; if every slot is full, GetValueOrDefault gives slot 0. Otherwise the first
            // filled slot is used, or slot 0 when none is filled.
            var race = _draft.Race;
            var active = accountLooks.ActiveSlot(race);
            if (active.HasValue) {
                _draft.LoadLook(accountLooks.SlotLook(race, active.Value));
                return active.Value;
            }
            if (accountLooks.LegacyLook(race) != null) {
                var slot = FirstSlot(race, false).GetValueOrDefault();
                _draft.LoadLook(accountLooks.Load(race));
                _draft.Rebase(accountLooks.SlotLook(race, slot));
                return slot;
            }
            var first = FirstSlot(race, true).GetValueOrDefault();
            // With every slot empty, first is 0 and SlotLook is null, so the race's loose look is
            // loaded instead.
            _draft.LoadLook(accountLooks.SlotLook(race, first) ?? accountLooks.Load(race));
            return first;
        }

        /// <summary>The lowest slot with or without a look in it - the place a fresh save goes.</summary>
        int? FirstSlot(CustomizableRace _race, bool _filled) {
            // Example: for slots [filled, null, filled], FirstSlot(race, false) returns 1 and
            // FirstSlot(race, true) returns 0. It returns null when no slot matches.
            var slots = accountLooks.Templates(_race);
            for (var i = 0; i < slots.Length; i++) {
                if ((slots[i] != null) == _filled) {
                    return i;
                }
            }
            return null;
        }

        void SwitchRace(CustomizableRace _race) {
            // LoadRace fires the draft's change event, which rebuilds the rows and reapplies the
            // templates. The slot for the new race is placed after that.
            draft.LoadRace(_race);
            accountLooks.SetSelectedRace(_race);
            currentSlot = PlaceOnSlot(draft);
            ApplyTemplates();
            ShowLegacyNotice();
        }

        void TakeEmptySlot(int _slot) {
            currentSlot = _slot;
            // The avatar keeps its current look. Rebasing on null leaves the draft with no slot
            // look behind it, and a later save goes into this slot.
            draft.Rebase(null);
            ApplyTemplates();
            ShowLegacyNotice();
        }

        bool LegacyWaits(CustomizableRace _race) => accountLooks != null && accountLooks.LegacyWaits(_race);

        /// <summary>Put a slot on the avatar at once.</summary>
        void ActivateInRam(int _slot) {
            var race = draft.Race;
            // Local only: nothing is sent. It does nothing if the race is not playable or the
            // looks refuse the slot.
            if (!SetActiveInRam(race, _slot)) {
                return;
            }
            currentSlot = _slot;
            draft.LoadLook(accountLooks.SlotLook(race, _slot));
            ApplyTemplates();
        }

        /// <summary>The ram side of a switch, kept apart so tests get it without the network behind it.</summary>
        bool SetActiveInRam(CustomizableRace _race, int _slot) =>
            accountLooks.PlayableRaces().Contains(_race) && accountLooks.SetActiveSlot(_race, _slot);

        public void ClickSlot(int _slot) {
            // Slot clicks are ignored until templates are ready, and while a save, the profile
            // load or any prompt is pending.
            if (!TemplatesReady || draft == null || IsSaving || asking || pendingTemplate != null || pendingSwitch.HasValue) {
                return;
            }
            // Only slots 0 to 2 exist, and clicking the slot already in use does nothing.
            if (_slot < 0 || _slot >= 3 || _slot == currentSlot) {
                return;
            }
            templates.SetStatus(null);
            // An empty slot is taken without a prompt, and any unsaved edits carry over to it.
            if (!templates.IsFilled(_slot)) {
                TakeEmptySlot(_slot);
                return;
            }
            // A clean draft with no legacy look waiting switches at once. Anything else goes
            // through the three-way switch prompt.
            if (!draft.IsDirty && !LegacyWaits(draft.Race)) {
                ActivateInRam(_slot);
                return;
            }
            AskSwitch(_slot);
        }

        /// <summary>Keep what is on the avatar as its own template, then take the one clicked.</summary>
        public void SwitchSaveCurrent() {
            if (!pendingSwitch.HasValue) {
                return;
            }
            // The clicked slot is read before HideSwitch clears it. The current slot is saved
            // under its typed name, and only after that save succeeds does the clicked slot go
            // onto the avatar.
            var to = pendingSwitch.Value;
            HideSwitch();
            SaveToSlot(currentSlot, templates.SubmittedName, () => ActivateInRam(to));
        }

        public void SwitchSaveClicked() {
            if (!pendingSwitch.HasValue) {
                return;
            }
            var clicked = pendingSwitch.Value;
            HideSwitch();
            // Writes the avatar's look over the clicked slot and keeps that slot's stored name. On
            // success, the save handler makes the clicked slot current.
            SaveToSlot(clicked, templates.NameOf(clicked), null);
        }

        public void SwitchDiscard() {
            if (!pendingSwitch.HasValue) {
                return;
            }
            var clicked = pendingSwitch.Value;
            HideSwitch();
            // The edits are dropped before the clicked slot goes onto the avatar.
            draft.Reset();
            ActivateInRam(clicked);
        }

        public void CancelSwitch() {
            if (!pendingSwitch.HasValue) {
                return;
            }
            HideSwitch();
            ReturnFocusToCard();
            // ClickSlot cleared the status, so the legacy notice is put back if a loose look still
            // waits.
            ShowLegacyNotice();
        }

        void AskSwitch(int _slot) {
            pendingSwitch = _slot;
            // When a loose look is waiting, the prompt asks about replacing it instead of asking
            // about unsaved edits.
            switchConfirmText.LabelText = LegacyWaits(draft.Race)
                ? "menu.multiplayer.customize.templates.legacyQuestion"
                : SWITCH_TEXT_KEY;
            switchSaveCurrent.Label = SaveToText(currentSlot);
            switchSaveClicked.Label = SaveToText(_slot);
            switchConfirm.style.display = DisplayStyle.Flex;
            UpdateLocks();
            FocusSoon(switchSaveCurrent.Q<UnityEngine.UIElements.Button>(), () => pendingSwitch.HasValue);
        }

        void HideSwitch() {
            pendingSwitch = null;
            switchConfirm.style.display = DisplayStyle.None;
            UpdateLocks();
        }

        string SaveToText(int _slot) {
            var title = templates.SlotTitle(_slot);
            // Falls back to the bare slot title when the key has no translation.
            return LabelManager.Translate(SAVE_TO_KEY,
                new Dictionary<string, string> { ["slot"] = title }) ?? title;
        }

        UiText SlotNameTooLong(int _slot) {
            var title = templates.SlotTitle(_slot);
            // If the key has no translation, an English sentence built from the slot title is
            // used.
            return UiText.FromServer(LabelManager.Translate("menu.multiplayer.customize.templates.slotNameTooLong",
                    new Dictionary<string, string> { ["slot"] = title })
                ?? $"The name of {title} is longer than 10 characters - open that template and shorten it to save.");
        }

        /// <summary>Tells the player a loose look is waiting for a template, and clears that word once it is not.</summary>
        void ShowLegacyNotice() {
            if (accountLooks == null || draft == null) {
                return;
            }
            // Shows the notice while the race has a loose look waiting.
            if (LegacyWaits(draft.Race)) {
                legacyNotice = LegacyNotice();
                templates.SetStatus(legacyNotice);
                return;
            }
            // Clears the status only if it still shows the notice, so save and error messages are
            // left alone.
            if (!legacyNotice.IsEmpty && templates.StatusText.Equals(legacyNotice)) {
                templates.SetStatus(null);
            }
        }

        UiText LegacyNotice() {
            // An empty current slot gets the plain notice. A filled one gets a notice naming the
            // slot the loose look would replace.
            if (!templates.IsFilled(currentSlot)) {
                return UiText.ForKey("menu.multiplayer.customize.templates.legacy");
            }
            var title = templates.SlotTitle(currentSlot);
            return UiText.FromServer(LabelManager.Translate("menu.multiplayer.customize.templates.legacyReplaces",
                new Dictionary<string, string> { ["slot"] = title }) ?? title);
        }

        /// <summary>The profile reached the screen - the grid is whole, the race is in order, and it says nothing more.</summary>
        public void ProfileArrived(ProfileData _profile) {
            // Ignored unless the screen is open and still waiting, so a late or repeated load
            // changes nothing.
            if (!opened || !awaitingProfile || accountLooks == null || _profile == null) {
                return;
            }
            StopListening();
            accountLooks.SetProfile(_profile);
            awaitingProfile = false;
            // The race selected in the fresh profile wins. Loading a different race fires the
            // draft's change event and rebuilds the rows.
            var race = accountLooks.LoadSelectedRace();
            if (draft.Race != race) {
                draft.LoadRace(race);
            }
            // The playable races now come from the settled profile instead of the placeholder one.
            BuildRaces();
            // The profile this retries is fresher than the one everything began from.
            currentSlot = PlaceOnSlot(draft);
            // Clears the loading status before the grid and the legacy notice are shown.
            templates.SetStatus(null);
            ApplyTemplates();
            UpdateLocks();
            ShowLegacyNotice();
        }

        /// <summary>The read came back with nothing in it - the player is told rather than shown blanks.</summary>
        public void ProfileFailed() {
            // Does nothing unless the screen is open and waiting. The screen stays locked and
            // subscribed, so a later successful load can still arrive.
            if (!opened || !awaitingProfile) {
                return;
            }
            templates.SetStatus("menu.multiplayer.customize.templates.loadFailed");
        }

        string DeleteQuestion(int _slot) {
            var name = templates.SlotTitle(_slot);
            return LabelManager.Translate("menu.multiplayer.customize.templates.confirm.delete",
                new Dictionary<string, string> { ["slot"] = name }) ?? name;
        }

        /// <summary>Keeps the look in the clicked slot - under its own box's name - as its own save.</summary>
        void SaveToSlot(int _slot, string _name, Action _then) {
            // A name that is too long stops the save before anything is sent, and _then is not
            // run.
            if (LobbyTemplates.IsTooLong(_name)) {
                // The one on the avatar is typed into its own box; another slot's is in the store already.
                templates.SetStatus(_slot == currentSlot
                    ? UiText.ForKey("menu.multiplayer.customize.templates.nameTooLong")
                    : SlotNameTooLong(_slot));
                return;
            }
            var race = draft.Race;
            // The look is taken at the moment of the call, so edits made during the await are not
            // part of this save.
            var look = draft.Current.ToJson();
            if (!string.IsNullOrEmpty(_name)) {
                // The name is written into the look only when one was given.
                look["name"] = _name;
            }
            SendSlotChange(
                race,
                () => LooksService.SaveSlot(race, _slot, look),
                () => {
                    // On success the saved slot becomes active and current, and the draft reloads
                    // the slot's stored look from the account's copy.
                    SetActiveInRam(race, _slot);
                    currentSlot = _slot;
                    draft.LoadLook(accountLooks.SlotLook(race, _slot));
                },
                "menu.multiplayer.customize.templates.saved",
                _then);
        }

        /// <summary>
        /// Captures the race at click time. After the delete, PlaceOnSlot picks the avatar's slot
        /// again from the updated looks.
        /// </summary>
        void DeleteSlot(int _slot) {
            var race = draft.Race;
            SendSlotChange(
                race,
                () => LooksService.DeleteSlot(race, _slot),
                () => currentSlot = PlaceOnSlot(draft),
                "menu.multiplayer.customize.templates.deleted",
                null);
        }

        /// <summary>
        /// Shared by save and delete. Nothing is sent while another copy is in flight, and a leave asked
        /// for meanwhile waits for that copy to answer.
        /// </summary>
        async void SendSlotChange(CustomizableRace _race, Func<Awaitable<ApiResult<RaceLooksData>>> _request,
            Action _onTaken, string _doneKey, Action _then) {
            // Only one send runs at a time for the open screen. A second request while saving is
            // dropped.
            if (draft == null || accountLooks == null || IsSaving) {
                return;
            }
            // Captures the visit and the looks instance, so the code after the await can tell
            // whether the screen was closed or reopened meanwhile.
            var at = visit;
            var looks = accountLooks;
            // Example: if raceWrites holds 2 for this race, this send is write 3. If a reopened
            // screen starts write 4 before this reply arrives, this reply is not applied.
            raceWrites.TryGetValue(_race, out var completed);
            var write = completed + 1;
            raceWrites[_race] = write;
            templates.SetStatus(null);
            SetSaving(true);
            ApiResult<RaceLooksData> result = null;
            try {
                // A thrown request is logged, and a null result is then treated as a failure.
                result = await _request();
            } catch (Exception _e) {
                Debug.LogException(_e);
            }
            var current = StillCurrent(at, looks);
            Action deferred = null;
            // Only a still-current reply clears the saving state and takes the parked leave. A
            // stale reply leaves the new visit's state alone.
            if (current) {
                SetSaving(false);
                deferred = deferredLeave;
                deferredLeave = null;
            }
            try {
                // Kept whether or not the screen still shows this account - the manager's copy
                // has to keep up or a reopened customization starts from the old one.
                var done = result is { Ok: true, Data: not null };
                if (done && raceWrites[_race] == write) {
                    looks.TakeSlotData(_race, result.Data);
                }
                if (!current) {
                    return;
                }
                // On failure the service's problem is shown, and a parked leave brings the save
                // prompt back instead of running.
                if (!done) {
                    templates.SetStatus(LobbyTemplates.ProblemFor(result, "menu.multiplayer.customize.templates.failed"));
                    if (deferred != null) {
                        AskSaveOrDiscard(deferred);
                    }
                    return;
                }
                // Only when still holding this race - another may have been loaded meanwhile, and
                // taking this one then would put it back under the player's hands.
                if (draft.Race == _race) {
                    _onTaken?.Invoke();
                    ApplyTemplates();
                }
                templates.SetStatus(_doneKey);
                // A parked leave takes the place of the caller's follow-up. Only one of the two
                // runs.
                var next = deferred ?? _then;
                next?.Invoke();
            } catch (Exception _e) {
                Debug.LogException(_e);
            }
        }

        /// <summary>
        /// Current means the screen is still open, on the same visit, and backed by the same
        /// AccountLooks instance.
        /// </summary>
        bool StillCurrent(int _visit, AccountLooks _looks) =>
            opened && _visit == visit && _looks != null && ReferenceEquals(_looks, accountLooks);

        void SetSaving(bool _saving) {
            IsSaving = _saving;
            templates.SetBusy(_saving);
            UpdateLocks();
            UpdateActions();
        }

        /// <summary>Locks the window and the templates while a prompt, a save or the profile is pending.</summary>
        void UpdateLocks() {
            // Everything stays enabled only when no prompt, save or profile load is pending.
            var open = !asking && !IsSaving && pendingTemplate == null && !pendingSwitch.HasValue && !awaitingProfile;
            window.SetEnabled(open);
            templates.SetEnabled(open);
        }

        /// <summary>The race's templates - or nothing at all before an account and a draft are loaded.</summary>
        void ApplyTemplates() {
            // With no account or draft, the template grid is cleared and no slot is marked active.
            var race = accountLooks != null && draft != null ? draft.Race : (CustomizableRace?) null;
            templates.SetSlots(race.HasValue ? accountLooks.Templates(race.Value) : null);
            templates.SetCurrent(currentSlot);
            templates.SetActive(race.HasValue ? accountLooks.ActiveSlot(race.Value) : null);
        }

        /// <summary>Lays out races, genders, parts and colors for the race and gender on the draft.</summary>
        void Build() {
            // Records the race and gender first, so OnDraftChanged sees the rows as up to date for
            // this draft.
            var catalog = draft.Catalog;
            var race = draft.Race;
            var gender = draft.Gender;
            builtRace = race;
            builtGender = gender;

            BuildRaces();
            BuildGenderToggle(catalog.Genders(race).ToList());
            // The gender field is hidden when the race offers only one gender.
            genderField.style.display = genders.Count > 1 ? DisplayStyle.Flex : DisplayStyle.None;

            steppers.Clear();
            foreach (var group in groups.Values) {
                group.Clear();
            }
            foreach (var category in catalog.Categories(race, gender)
                         .OrderBy(_category => DisplayIndex(_category.type))
                         .ThenBy(_category => (int) _category.type)) {
                // Categories with no group or no selectable part get no row.
                var options = category.parts == null ? 0 : category.GetSelectableParts().Count;
                if (GroupOf(category.type) is not {} group || options == 0) {
                    continue;
                }
                var type = category.type;
                var stepper = new PartStepper();
                stepper.Bind(race, gender, type);
                // Stepping is enabled when there are at least two choices, counting "none".
                // Example: 1 part with allowNone gives 2 choices, so stepping is on; 1 part
                // without it gives 1, so stepping is off.
                stepper.SetStepEnabled(options + (category.allowNone ? 1 : 0) > 1);
                // Each closure captures its own type. Steps are ignored while the profile is
                // pending.
                stepper.onStep += _delta => {
                    if (awaitingProfile) {
                        return;
                    }
                    draft.StepPart(type, _delta);
                    FollowRow(type);
                };
                stepper.RegisterCallback<FocusInEvent>(_ => FollowRow(type));
                // Registered for the trickle-down phase, so the framing follows the row before the
                // row itself handles the press.
                stepper.RegisterCallback<PointerDownEvent>(_ => FollowRow(type), TrickleDown.TrickleDown);
                groups[group].Add(stepper);
                steppers.Add(stepper);
            }
            foreach (var group in groups.Values) {
                // Groups left with no rows are hidden.
                group.style.display = group.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }

            swatchRows.Clear();
            colors.Clear();
            foreach (var palette in catalog.Palettes(race, gender)
                         .OrderBy(_palette => ColorDisplayIndex(_palette.type))
                         .ThenBy(_palette => (int) _palette.type)) {
                // A palette with fewer than two colors offers nothing to choose, so it gets no
                // row.
                if (palette.colors == null || palette.colors.Count < 2) {
                    continue;
                }
                var type = palette.type;
                var row = new ColorSwatchRow();
                row.Bind(palette);
                row.onSelect += _id => {
                    if (awaitingProfile) {
                        // While the profile is pending, the pick is undone by snapping the row
                        // back to the draft's color.
                        row.SetValue(draft.ColorId(type));
                        return;
                    }
                    draft.SetColor(type, _id);
                    FollowRow(type);
                };
                row.RegisterCallback<FocusInEvent>(_ => FollowRow(type));
                colors.Add(row);
                swatchRows.Add(row);
            }
            colors.style.display = swatchRows.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void BuildRaces() {
            races.Clear();
            // Before an account is loaded, the catalog's races are offered.
            races.AddRange(accountLooks != null ? accountLooks.PlayableRaces() : draft.Catalog.Races);
            raceSelect.Choices = races.ConvertAll(AppearanceLabels.Race);
            // Gives -1 when the draft's race is not in the list.
            raceSelect.Index = races.IndexOf(draft.Race);
        }

        void BuildGenderToggle(List<CustomizableGender> _offered) {
            // The buttons are rebuilt only when the offered genders change. The selected highlight
            // below is refreshed on every build.
            if (!_offered.SequenceEqual(genders)) {
                genders.Clear();
                genders.AddRange(_offered);
                genderSwitch.Clear();
                genderHalves.Clear();
                foreach (var gender in genders) {
                    var half = new Button {
                        name = $"Gender_{gender}",
                        Label = AppearanceLabels.Gender(gender),
                        Uppercase = true,
                        PlaySound = true,
                    };
                    half.AddToClassList("multiplayerMenu_tab");
                    half.AddToClassList("lobbyCustomize_gender");
                    half.clicked += () => ChooseGender(gender);
                    genderSwitch.Add(half);
                    genderHalves.Add(half);
                }
            }
            for (int i = 0; i < genderHalves.Count; i++) {
                genderHalves[i].EnableInClassList(GENDER_SELECTED, genders[i] == builtGender);
            }
        }

        /// <summary>
        /// Example: Hat gives 0, Shoe gives 11, and any unlisted type gives int.MaxValue.
        /// </summary>
        static int DisplayIndex(CustomizablePartType _type) {
            for (int i = 0; i < DisplayOrder.Count; i++) {
                if (DisplayOrder[i] == _type) {
                    return i;
                }
            }
            return int.MaxValue;
        }

        static int ColorDisplayIndex(CustomizableColorType _type) {
            for (int i = 0; i < ColorDisplayOrder.Count; i++) {
                if (ColorDisplayOrder[i] == _type) {
                    return i;
                }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Pushes the draft's current values into every row and the preview, then refreshes which
        /// actions are enabled.
        /// </summary>
        void Refresh() {
            foreach (var stepper in steppers) {
                stepper.SetValue(draft.PartId(stepper.Type));
            }
            foreach (var row in swatchRows) {
                row.SetValue(draft.ColorId(row.Type));
            }
            preview?.Apply(draft.Current);
            UpdateActions();
        }

        void UpdateActions() {
            // Reset depends on the draft reporting that it can reset. Randomize only needs a
            // draft.
            reset.SetEnabled(draft != null && draft.CanReset);
            randomize.SetEnabled(draft != null);
        }

        void FinishLeave() {
            // Read before HideConfirm clears it.
            var leave = pendingLeave;
            HideConfirm();
            leave?.Invoke();
        }

        void HideConfirm() {
            pendingLeave = null;
            asking = false;
            confirm.style.display = DisplayStyle.None;
            UpdateLocks();
            // Stops the focus retry so it cannot pull focus back to a hidden prompt.
            focusing?.Pause();
            focusing = null;
            // While the prompt was up the changer was locked and showed the one that was ours.
            if (draft != null) {
                raceSelect.Index = races.IndexOf(draft.Race);
            }
        }

        void OnDraftChanged() {
            // Rows are rebuilt only when the race or gender changes, and the templates are
            // reapplied only on a race change. A plain part or color step just refreshes.
            if (draft.Race != builtRace || draft.Gender != builtGender) {
                var raceChanged = draft.Race != builtRace;
                Build();
                if (raceChanged) {
                    ApplyTemplates();
                }
            }
            Refresh();
        }

        void OnTemplateSave(int _slot, string _name) {
            if (!TemplatesReady || draft == null || IsSaving) {
                return;
            }
            // Saves into the current slot under the given name, with no follow-up.
            SaveToSlot(currentSlot, _name, null);
        }

        void OnTemplateDelete(int _slot) {
            // Deleting needs a filled current slot. The slot is captured, so the prompt's answer
            // deletes the slot that was shown when it was asked.
            if (!TemplatesReady || draft == null || IsSaving || !templates.IsFilled(currentSlot)) {
                return;
            }
            var slot = currentSlot;
            templates.SetStatus(null);
            AskTemplate(DeleteQuestion(slot), () => DeleteSlot(slot));
        }

        void OnFramingModeChanged(PreviewFramingMode _mode) {
            // Kept for the rest of the session, so the next open starts in the same mode.
            SessionFramingMode = _mode;
            preview?.Frame(CurrentFraming());
        }

        /// <summary>True when focus actually sits on this element or a descendant of it.</summary>
        static bool HoldsFocus(VisualElement _element) {
            // An element with no focus controller, or a panel with nothing focused, counts as not
            // holding focus.
            return _element.focusController?.focusedElement is VisualElement focused
                && (ReferenceEquals(focused, _element) || _element.Contains(focused));
        }

        void OnRaceChanged(int _index) {
            // Out-of-range indexes are ignored, such as -1 from a dropdown with no selection.
            if (_index < 0 || _index >= races.Count) {
                return;
            }
            ChooseRace(races[_index]);
        }

        void Begin(ICharacterPreview _preview, AppearanceDraft _draft) {
            // Unhooks the previous draft, so a reopen does not leave two drafts feeding this view.
            if (draft != null) {
                draft.onChanged -= OnDraftChanged;
            }
            draft = _draft ?? throw new ArgumentNullException(nameof(_draft));
            draft.onChanged += OnDraftChanged;
            preview = _preview;
            previewView.Preview = _preview;
            opened = true;
            // Each open is a new visit, and any earlier profile wait is dropped. Open sets
            // awaitingProfile again afterwards if needed.
            visit++;
            deferredLeave = null;
            StopListening();
            awaitingProfile = false;
            IsSaving = false;
            templates.SetBusy(false);
            // Restores the session's framing mode before the first frame is chosen.
            previewView.SetFramingMode(SessionFramingMode);
            HideConfirm();
            HideTemplateConfirm();
            HideSwitch();
            templates.SetStatus(null);
            Build();
            // When default focus lands in a row, the first frame follows that row.
            rowFraming = FramingOfRowHolding(DefaultFocus);
            preview?.Frame(CurrentFraming());
            Refresh();
            preview?.SetActive(true);
        }

        void OnProfileLoaded() {
            // Reads the profile from the manager that raised the event.
            if (listening != null) {
                ProfileArrived(listening.Profile);
            }
        }

        void StopListening() {
            if (listening == null) {
                return;
            }
            listening.onProfileLoaded -= OnProfileLoaded;
            listening.onProfileLoadFailed -= ProfileFailed;
            listening = null;
        }

        void Follow(PreviewFraming _framing) {
            // rowFraming is updated even outside BodyPart mode, so switching to that mode later
            // frames the last row worked on.
            rowFraming = _framing;
            if (SessionFramingMode == PreviewFramingMode.BodyPart) {
                preview?.Frame(_framing);
            }
        }

        /// <summary>Which framing the element - or one of its rows - is in, null when neither.</summary>
        PreviewFraming? FramingOfRowHolding(VisualElement _element) {
            // Returns the framing of the first stepper or swatch row that contains the element,
            // checking steppers first.
            if (_element == null) {
                return null;
            }
            foreach (var stepper in steppers) {
                if (stepper.Contains(_element)) {
                    return FramingOf(stepper.Type);
                }
            }
            foreach (var row in swatchRows) {
                if (row.Contains(_element)) {
                    return FramingOf(row.Type);
                }
            }
            return null;
        }

        /// <summary>The whole stage whenever the setting is off, or nothing has been worked on yet.</summary>
        PreviewFraming CurrentFraming() =>
            SessionFramingMode == PreviewFramingMode.BodyPart && rowFraming.HasValue ? rowFraming.Value : PreviewFraming.Full;
    }
}
