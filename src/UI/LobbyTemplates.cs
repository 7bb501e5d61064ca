using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Mathf = UnityEngine.Mathf;

namespace chronicle.UI {
    /// <summary>
    /// The three template slots of the race editor: a card per slot, a name field for the open slot, a SAVE and a DELETE. It passes the player's actions to its host and shows what came back.
    /// </summary>
    [UxmlElement]
    public partial class LobbyTemplates : VisualElement {
        public const int SLOTS = 3;
        /// <summary>The longest name a template keeps.</summary>
        public const int NAME_MAX = 10;

        public const string TITLE_KEY = "menu.multiplayer.customize.templates.title";
        public const string NAME_KEY = "menu.multiplayer.customize.templates.name";
        public const string SAVED_KEY = "menu.multiplayer.customize.templates.saved";
        public const string DELETED_KEY = "menu.multiplayer.customize.templates.deleted";
        public const string FAILED_KEY = "menu.multiplayer.customize.templates.failed";
        public const string UNREACHABLE_KEY = "menu.multiplayer.customize.templates.unreachable";
        public const string LOAD_FAILED_KEY = "menu.multiplayer.customize.templates.loadFailed";
        public const string DELETE_KEY = "menu.multiplayer.customize.templates.confirm.delete";
        public const string SLOT_NAMED_KEY = "menu.multiplayer.customize.templates.slotNamed";
        public const string ACTIVE_KEY = "menu.multiplayer.customize.templates.active";
        public const string LOADING_KEY = "menu.multiplayer.customize.templates.loading";
        public const string LEGACY_KEY = "menu.multiplayer.customize.templates.legacy";
        public const string NAME_TOO_LONG_KEY = "menu.multiplayer.customize.templates.nameTooLong";
        public const string SLOT_NAME_TOO_LONG_KEY = "menu.multiplayer.customize.templates.slotNameTooLong";
        public const string LEGACY_REPLACES_KEY = "menu.multiplayer.customize.templates.legacyReplaces";
        public const string LEGACY_QUESTION_KEY = "menu.multiplayer.customize.templates.legacyQuestion";

        /// <summary>Every string key the screen translates, for the host's subscription to them.</summary>
        public static readonly string[] LABEL_KEYS = {
            TITLE_KEY, NAME_KEY, SAVED_KEY, DELETED_KEY, FAILED_KEY,
            UNREACHABLE_KEY, LOAD_FAILED_KEY, DELETE_KEY, SLOT_NAMED_KEY,
            ACTIVE_KEY, LOADING_KEY, LEGACY_KEY, LEGACY_REPLACES_KEY, LEGACY_QUESTION_KEY,
            NAME_TOO_LONG_KEY, SLOT_NAME_TOO_LONG_KEY,
            "menu.multiplayer.customize.templates.slot",
            "menu.multiplayer.customize.templates.empty",
            "menu.multiplayer.customize.templates.save",
            "menu.multiplayer.customize.templates.delete",
            "menu.multiplayer.customize.templates.confirm.yes",
            "menu.multiplayer.customize.templates.confirm.no"
        };

        /// <summary>Refusal codes for which the screen shows its own words rather than the server's.</summary>
        private static readonly HashSet<string> KnownRefusals = new HashSet<string> { "VALIDATION_FAILED", "RACE_LOCKED", "PROFILE_NOT_FOUND", "INTERNAL" };

        /// <summary>The slot that is open.</summary>
        public int Current { get; private set; }

        /// <summary>The slot that is equipped, or null while none is.</summary>
        public int? Active { get; private set; }

        private readonly FormField nameField;
        private readonly Button saveButton, deleteButton;
        private readonly Label status;
        private readonly TemplateSlotCard[] cards = new TemplateSlotCard[SLOTS];
        /// <summary>
        /// Cached looks by slot; null marks an empty slot and is what IsFilled and the delete
        /// button go by.
        /// </summary>
        private readonly JObject[] looks = new JObject[SLOTS];
        private bool busy;

        /// <summary>What the name field holds, as typed.</summary>
        public string NameInput { get => nameField.Value; set => nameField.Value = value; }

        /// <summary>What the name field holds with surrounding blanks taken off.</summary>
        public string SubmittedName => NameInput?.Trim() ?? "";

        /// <summary>Whether what is typed is longer than a name may be.</summary>
        public bool NameTooLong => IsTooLong(NameInput);

        /// <summary>Whether a name, without surrounding blanks, is longer than NAME_MAX.</summary>
        public static bool IsTooLong(string _name) => (_name?.Trim().Length ?? 0) > NAME_MAX;

        public string Status => StatusText.ToString();
        public UiText StatusText { get; private set; }

        /// <summary>
        /// Focus goes to the card of the open slot.
        /// </summary>
        public VisualElement DefaultFocus => cards[Current].FocusTarget;

        /// <summary>The player pressed on slot <paramref name="_slot"/>'s card.</summary>
        public event Action<int> onSlotClicked;

        /// <summary>The player pressed SAVE on slot <paramref name="_slot"/> with the given name.</summary>
        public event Action<int, string> onSave;

        /// <summary>The player pressed DELETE on a filled slot.</summary>
        public event Action<int> onDelete;

        public LobbyTemplates() {
            VisualTreeAsset _ui = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyTemplates/LobbyTemplates");
            _ui.CloneTree(this);

            for(int _i = 0; _i < SLOTS; _i++) {
                cards[_i] = this.Q<TemplateSlotCard>("Slot" + _i);
                cards[_i].Slot = _i;
                cards[_i].onSelect += ClickSlot;
            }
            nameField = this.Q<FormField>("TemplateName");
            // This is the default limit; SetCurrent raises it for a name already longer.
            nameField.MaxLength = NAME_MAX; //the field refuses a letter past the limit
            saveButton = this.Q<Button>("TemplateSave");
            deleteButton = this.Q<Button>("TemplateDelete");
            status = this.Q<Label>("TemplateStatus");

            saveButton.clicked += SubmitSave;
            deleteButton.clicked += SubmitDelete;
            SetStatus((string)null);
            SetSlots(null);
        }

        /// <summary>The words a failed call wants on this screen: unreachable when nothing came back, nothing for a 401, the screen's own words for a rate limit, a too long name or a known refusal, and otherwise the server's own line when it wrote one.</summary>
        public static UiText ProblemFor<T>(ApiResult<T> _result, string _failedKey = FAILED_KEY) {
            if(_result == null || AccountErrors.IsUnreachable(_result)) return UiText.ForKey(UNREACHABLE_KEY);
            // A 401 shows nothing here.
            if(_result.Status == 401) return UiText.None;
            if(_result.Code == "RATE_LIMITED") return UiText.ForKey("menu.multiplayer.account.problem.rateLimited");
            // A validation refusal on the name shows the screen's own too-long line rather than
            // the server's.
            if(_result.Code == "VALIDATION_FAILED" && _result.Field == "name") return UiText.ForKey(NAME_TOO_LONG_KEY);
            if(_result.Code == null) return UiText.ForKey(_failedKey);
            // Known refusals and blank server text both fall back to the given failure key, so the
            // raw code is never shown.
            if(IsKnownRefusal(_result.Code) || string.IsNullOrEmpty(_result.Error)) return UiText.ForKey(_failedKey);
            return UiText.FromServer(_result.Error);
        }

        public static bool IsKnownRefusal(string _code) => _code != null && KnownRefusals.Contains(_code);

        /// <summary>Fills the cards from the account's looks, in slot order.</summary>
        public void SetSlots(IReadOnlyList<JObject> _templates) {
            for(int _i = 0; _i < SLOTS; _i++) {
                // A missing or shorter list leaves the remaining slots empty; entries past the
                // third are ignored.
                looks[_i] = _templates != null && _i < _templates.Count ? _templates[_i] : null;
                cards[_i].SetLook(looks[_i]);
            }
            // Reopens the same slot so the name field and buttons follow the new looks.
            SetCurrent(Current);
        }

        /// <summary>Opens <paramref name="_slot"/>, clamped to the slots there are: its name goes into the field.</summary>
        public void SetCurrent(int _slot) {
            Current = Mathf.Clamp(_slot, 0, SLOTS - 1);
            for(int _i = 0; _i < SLOTS; _i++) cards[_i].Selected = _i == Current;

            //a name already longer than the limit stays whole in the field
            string _existing = cards[Current].TemplateName ?? "";
            // With a 14-letter stored name the limit becomes 14, so the field still shows it
            // whole; a shorter name keeps the limit at NAME_MAX.
            nameField.MaxLength = Mathf.Max(NAME_MAX, _existing.Length);
            NameInput = _existing;
            UpdateActions();
        }

        /// <summary>Shows which slot is equipped: none when the slot is out of range or null.</summary>
        public void SetActive(int? _slot) {
            // Anything outside 0 to 2 counts as nothing equipped.
            Active = _slot is >= 0 and < SLOTS ? _slot : null;
            for(int _i = 0; _i < SLOTS; _i++) cards[_i].Active = Active == _i;
        }

        /// <summary>Whether a slot holds a look.</summary>
        public bool IsFilled(int _slot) => 0 <= _slot && _slot < SLOTS && looks[_slot] != null;

        /// <summary>A copy of a slot's look, or null when it is empty: a copy, so the cached look is left as it is.</summary>
        public JObject Look(int _slot) => IsFilled(_slot) ? (JObject)looks[_slot].DeepClone() : null;

        /// <summary>The name of a slot, or null out of range.</summary>
        public string NameOf(int _slot) => 0 <= _slot && _slot < SLOTS ? cards[_slot].TemplateName : null;

        /// <summary>The heading of a slot: its name when it has one, its number otherwise.</summary>
        public string SlotTitle(int _slot) {
            // Slots are numbered from 1 for the player, so slot 0 reads as "1".
            string _number = (_slot + 1).ToString();
            string _template = NameOf(_slot);
            return _template == null
                ? LabelManager.Translate("menu.multiplayer.customize.templates.slot", new Dictionary<string, string> { { "n", _number } }) ?? _number
                : LabelManager.Translate(SLOT_NAMED_KEY, new Dictionary<string, string> { { "name", _template } }) ?? "\"" + _template + "\"";
        }

        public void SetStatus(string _key) => SetStatus(_key == null ? UiText.None : UiText.ForKey(_key));

        public void SetStatus(UiText _status) {
            StatusText = _status;
            status.SetText(_status);
            status.style.display = _status.IsEmpty ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>While a call to the site is in flight every action dims.</summary>
        public void SetBusy(bool _busy) {
            busy = _busy;
            UpdateActions();
        }

        public void ClickSlot(int _slot) {
            // Ignored while busy or for a slot out of range, so the host only ever gets 0 to 2.
            if(!busy && 0 <= _slot && _slot < SLOTS) onSlotClicked?.Invoke(_slot);
        }

        public void SubmitSave() {
            // Saving is allowed on an empty slot too; the host gets the trimmed name, which may be
            // empty.
            if(!busy) onSave?.Invoke(Current, SubmittedName);
        }

        public void SubmitDelete() {
            if(!busy && IsFilled(Current)) onDelete?.Invoke(Current);
        }

        private void UpdateActions() {
            saveButton.SetEnabled(!busy);
            // Delete stays off for an empty slot, matching the check in SubmitDelete.
            deleteButton.SetEnabled(!busy && IsFilled(Current));
        }
    }
}
