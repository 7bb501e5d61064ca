/*
 * Lets a player pick a race and one of three saved look slots, and shows the result in a character
 * preview. The constructor clones a layout from Resources and wires up three slot cards and a race
 * selector. Open stores the catalog and preview, subscribes to the account's profile-loaded event
 * and calls Refresh. Refresh rebuilds the selector, the cards and the preview from an AccountLooks
 * built on the current profile. Slot clicks and race changes write through AccountLooks and then
 * call Refresh again, and each Refresh raises onChanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class LobbyLookPicker : VisualElement
    {
        public const string TITLE_KEY = "menu.multiplayer.look.title";

        private readonly CharacterPreviewView previewView;
        private readonly SelectBox raceSelect;
        /// <summary>
        /// Refresh reads the template array with these same three indices, so any templates result
        /// must have at least three entries.
        /// </summary>
        private readonly TemplateSlotCard[] cards = new TemplateSlotCard[3];

        private ICharacterPreview preview;
        private CustomizableCatalog catalog;
        private AccountLooks looks;
        private CustomizableRace race;
        private List<CustomizableRace> races = new List<CustomizableRace>();
        private bool opened;
        /// <summary>
        /// Keeps the account whose onProfileLoaded points at Refresh, so StopListening detaches
        /// from that same instance even if AccountManager.Instance changes later.
        /// </summary>
        private AccountManager listening;

        public bool IsOpen => opened;
        public CustomizableRace Race => race;
        public SelectBox RaceSelect => raceSelect;
        public int? ActiveSlot => looks?.ActiveSlot(race);

        public event Action onChanged;


        // Supplies the profile; defaults to the active account.
        public Func<ProfileData> AccountProfile {
            get;
            set;
        } = () => AccountManager.Instance?.Profile;

        public LobbyLookPicker()
        {
            Resources.Load<VisualTreeAsset>($"2D/UI/Components/Extended/Lobby/{nameof(LobbyLookPicker)}/{nameof(LobbyLookPicker)}").CloneTree(this);

            previewView = this.Q<CharacterPreviewView>("LookPreview");
            raceSelect = this.Q<SelectBox>("LookRace");

            // Each card's slot number is its index, matching the elements named LookSlot0 to
            // LookSlot2.
            for (int _index = 0; _index < cards.Length; _index++) {
                cards[_index] = this.Q<TemplateSlotCard>($"LookSlot{_index}");
                cards[_index].Slot = _index;
                cards[_index].onSelect += ClickSlot;
            }

            raceSelect.onValueChanged += OnRaceChanged;
            // Removing the element from its panel runs Close, which releases the preview and the
            // profile subscription.
            RegisterCallback<DetachFromPanelEvent>(_event => Close(), TrickleDown.NoTrickleDown);
        }

        // Show the editor; the profile loads from the account.
        public void Open(ICharacterPreview _preview) => Open(_preview, CustomizableCatalog.Default);

        public void Open(ICharacterPreview _preview, CustomizableCatalog _catalog)
        {
            // Drops the subscription from any earlier Open, so reopening never attaches Refresh
            // twice.
            StopListening();

            catalog = _catalog;
            preview = _preview;
            previewView.Preview = _preview;
            opened = true;

            AccountManager _account = AccountManager.Instance;
            if (_account != null) {
                listening = _account;
                _account.onProfileLoaded += Refresh;
            }

            Refresh();

            preview?.Frame(PreviewFraming.Full);
            preview?.SetActive(true);
        }

        // Release the preview.
        public void Close()
        {
            if (!opened) {
                return;
            }

            opened = false;
            StopListening();
            preview?.SetActive(false);
        }

        // Rebuild both the cards and the preview from the profile.
        public void Refresh()
        {
            // Before the first Open there is no catalog, so a call here does nothing.
            if (catalog == null) {
                return;
            }

            ProfileData _profile = AccountProfile?.Invoke();
            looks = _profile == null ? null : new AccountLooks(catalog, _profile);
            // With no profile, only the catalog's default race is offered and the templates are
            // three nulls, so every card is empty and disabled.
            race = looks == null ? catalog.DefaultRace : looks.LoadSelectedRace();
            races = looks == null ? new List<CustomizableRace> { catalog.DefaultRace } : looks.PlayableRaces();

            raceSelect.Choices = races.ConvertAll(AppearanceLabels.Race);
            // IndexOf gives -1 when the loaded race is not in the playable list.
            raceSelect.Index = races.IndexOf(race);
            // With one listed race that is also the current one, there is nothing to pick, so the
            // selector is disabled; a current race missing from the list keeps it enabled so the
            // user can move off it.
            raceSelect.SetEnabled(races.Count > 1 || !races.Contains(race));

            JObject[] _jsons = looks == null ? new JObject[3] : looks.Templates(race);
            int? _active = looks?.ActiveSlot(race);
            bool _selectable = CanSwitch();

            for (int _index = 0; _index < cards.Length; _index++) {
                cards[_index].SetLook(_jsons[_index]);
                cards[_index].Active = _active == _index;
                // A card is clickable only when its slot holds a template and CanSwitch allows
                // switching.
                cards[_index].SetEnabled(_jsons[_index] != null && _selectable);
            }

            preview?.Apply(looks == null ? HeroLooks.ForSingleplayer(catalog) : looks.Load(race));
            onChanged?.Invoke();
        }

        // Switch to a slot.
        public void ClickSlot(int _slot)
        {
            if (!opened || !CanSwitch()) {
                return;
            }

            // A false result means the change was refused, so nothing is rebuilt.
            if (!looks.SetActiveSlot(race, _slot)) {
                return;
            }

            Refresh();
        }

        // Switch the shown race.
        public void ChooseRace(CustomizableRace _race)
        {
            // Picking the race already shown is ignored, so no write or rebuild happens.
            if (!opened || looks == null || _race == race) {
                return;
            }

            if (!looks.SetSelectedRace(_race)) {
                return;
            }

            Refresh();
        }

        private bool CanSwitch()
        {
            // Switching needs a profile, a current race from the playable list, and LegacyWaits
            // returning false for that race.
            return looks != null && races.Contains(race) && !looks.LegacyWaits(race);
        }

        private void OnRaceChanged(int _index)
        {
            // Indices outside races, such as -1, are ignored.
            if (_index < 0 || _index >= races.Count) {
                return;
            }

            ChooseRace(races[_index]);
        }

        private void StopListening()
        {
            if (listening == null) {
                return;
            }

            listening.onProfileLoaded -= Refresh;
            listening = null;
        }
    }
}
