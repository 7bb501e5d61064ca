using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// The account's looks - per race three template slots, an active slot
    /// and a legacy character - read and written by every place that needs
    /// one, so the editor and the game resolve a race's look the same way.
    /// </summary>
    public class AccountLooks : ILookSource
    {
        /// <summary>
        /// Decides which races are valid and supplies the default race and appearance; every look
        /// passes through its Sanitize.
        /// </summary>
        private readonly CustomizableCatalog catalog;

        /// <summary>The server's profile, held so a race untouched on this
        /// screen is written back exactly as it came in.</summary>
        public ProfileData Profile { get; private set; }

        public AccountLooks(CustomizableCatalog _catalog, ProfileData _profile)
        {
            catalog = _catalog;
            SetProfile(_profile);
        }

        /// <summary>Start again with a freshly fetched profile.</summary>
        public void SetProfile(ProfileData _profile)
        {
            // A null profile or looks map is replaced with an empty one, so later lookups never
            // need a null check.
            Profile = _profile ?? new ProfileData();
            if (Profile.looks is null)
                Profile.looks = new Dictionary<string, RaceLooksData>();
        }

        /// <summary>
        /// The character for a race's current look: the template in the
        /// active slot, otherwise the legacy character, otherwise the race's
        /// defaults. A race that is not in the catalog falls back to the
        /// default race.
        /// </summary>
        public CharacterAppearance Load(CustomizableRace _race)
        {
            // A race outside the catalog is swapped for the default before any lookup, so its
            // stored data is never read.
            if (!catalog.Races.Contains(_race))
                _race = catalog.DefaultRace;

            int? activeSlot = ActiveSlot(_race);
            // ActiveSlot only returns an occupied slot, so indexing the templates here cannot give
            // null, and the legacy look is used only when no slot is active.
            JObject template = activeSlot.HasValue ? Templates(_race)[activeSlot.Value] : LegacyLook(_race);

            if (template is not null)
                return Sanitized(_race, template);

            // Nothing valid is held - fall back to the race's defaults.
            return catalog.Defaults(_race, catalog.DefaultGender(_race));
        }

        /// <summary>The race the account plays - the stored choice when it is
        /// in the catalog, otherwise the default.</summary>
        public CustomizableRace LoadSelectedRace()
        {
            foreach (CustomizableRace race in catalog.Races)
            {
                // Matches on the enum's name string; renaming a race member orphans the stored
                // choice, which falls back to the default.
                if (race.ToString() == Profile.selectedRace)
                    return race;
            }
            return catalog.DefaultRace;
        }

        /// <summary>The occupied slot a race plays under, or <c>null</c> when
        /// its state is the legacy character / default fallback.</summary>
        public int? ActiveSlot(CustomizableRace _race)
        {
            int? slot = Find(_race)?.activeSlot;
            // An out-of-range or empty stored slot reads as no slot, so the legacy character or
            // the defaults take over.
            return slot is >= 0 and < 3 && Templates(_race)[slot.Value] is not null ? slot : null;
        }

        /// <summary>The pre-template character for a race, or <c>null</c> when
        /// a template is the active look.</summary>
        public JObject LegacyLook(CustomizableRace _race)
            => ActiveSlot(_race).HasValue ? null : Find(_race)?.active;

        /// <summary>True while the legacy character is the race's look.</summary>
        public bool LegacyWaits(CustomizableRace _race) => LegacyLook(_race) is not null;

        /// <summary>The sanitized character in a slot, or <c>null</c> when the
        /// slot is empty.</summary>
        public CharacterAppearance SlotLook(CustomizableRace _race, int _slot)
        {
            JObject[] templates = Templates(_race);
            return _slot >= 0 && _slot < templates.Length && templates[_slot] is not null
                ? Sanitized(_race, templates[_slot])
                : null;
        }

        /// <summary>A race's three templates - short or missing arrays read as
        /// empty slots.</summary>
        public JObject[] Templates(CustomizableRace _race)
        {
            JObject[] stored = Find(_race)?.templates;
            // Any length other than three is replaced with three empty slots; the stored array is
            // not repaired, and writes into the returned fresh array are lost.
            return stored is not null && stored.Length == 3 ? stored : new JObject[3];
        }

        /// <summary>
        /// Which races this account may play: the unlocked races in the
        /// catalog, or the default race when none is unlocked.
        /// </summary>
        public List<CustomizableRace> PlayableRaces()
        {
            List<string> unlocked = Profile.unlocked?.races ?? new List<string>();
            // Unlocked names that are not in the catalog are ignored, and catalog order is kept.
            List<CustomizableRace> playable = catalog.Races.FindAll(r => unlocked.Contains(r.ToString()));
            // Never empty, so a selection check always has at least the default race.
            if (playable.Count == 0)
                playable.Add(catalog.DefaultRace);
            return playable;
        }

        // ILookSource: the look the game plays with.
        public CharacterAppearance GameLook() => Load(LoadSelectedRace());

        /// <summary>Point a race's play at a slot. Refused for an empty slot -
        /// there is nothing to play there.</summary>
        public bool SetActiveSlot(CustomizableRace _race, int _slot)
        {
            // Checked before Ensure, so a refused call never creates a record for the race.
            if (_slot is < 0 or >= 3 || Templates(_race)[_slot] is null)
                return false;

            // Ensure is needed because the race may have no record yet; only activeSlot changes
            // here.
            Ensure(_race).activeSlot = _slot;
            return true;
        }

        /// <summary>Choose the race to play. Refused for a race the account may
        /// not play, so the client can never record an illegal choice.</summary>
        public bool SetSelectedRace(CustomizableRace _race)
        {
            if (!PlayableRaces().Contains(_race))
                return false;

            Profile.selectedRace = _race.ToString();
            return true;
        }

        /// <summary>
        /// Replace one race's data wholesale; a null record becomes an empty one.
        /// </summary>
        public void SetRaceLooks(CustomizableRace _race, RaceLooksData _looks)
        {
            // Keyed by race name, as Find reads it; no check against the catalog is made.
            Profile.looks[_race.ToString()] = _looks ?? new RaceLooksData();
        }

        /// <summary>
        /// Adopt a save answer for a race. The active slot held before survives
        /// the adoption as long as the answer still has a template in it;
        /// every other field is the answer's.
        /// </summary>
        public void TakeSlotData(CustomizableRace _race, RaceLooksData _answer)
        {
            // Read before the record is replaced, because the answer's own activeSlot overwrites
            // it.
            int? slot = Find(_race)?.activeSlot;

            RaceLooksData fresh = _answer ?? new RaceLooksData();
            Profile.looks[_race.ToString()] = fresh;

            // Templates is read after the replacement, so the slot is kept only if the answer
            // still holds a template there.
            if (slot.HasValue && slot.Value is >= 0 and < 3 && Templates(_race)[slot.Value] is not null)
                fresh.activeSlot = slot;
        }

        /// <summary>A character made for one race never stands in for
        /// another.</summary>
        private CharacterAppearance Sanitized(CustomizableRace _race, JObject _look)
        {
            CharacterAppearance a = CharacterAppearance.FromJson(_look);
            // The race is forced after parsing, so a look stored under one race always plays as
            // that race.
            a.race = _race;
            return catalog.Sanitize(a);
        }

        private RaceLooksData Find(CustomizableRace _race)
            => Profile.looks.TryGetValue(_race.ToString(), out RaceLooksData data) ? data : null;

        private RaceLooksData Ensure(CustomizableRace _race)
        {
            RaceLooksData data = Find(_race);
            if (data is null)
            {
                data = new RaceLooksData();
                Profile.looks[_race.ToString()] = data;
            }
            return data;
        }
    }
}
