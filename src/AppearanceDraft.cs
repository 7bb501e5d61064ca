/*
 * Holds an editable copy of a character look beside the last saved look, so the editor can tell
 * whether there are unsaved changes and revert them. The constructor loads the stored look for the
 * source's selected race. Every part and color setter checks its input against the catalog for the
 * current race and gender, ignores options the catalog does not offer, and returns without raising
 * onChanged when the value is already set. Current hands out a clone, so callers cannot edit the
 * draft except through these methods.
 */
using System;
using System.Collections.Generic;

namespace chronicle
{
    public class AppearanceDraft
    {
        readonly CustomizableCatalog catalog;
        readonly ILookSource source;
        CharacterAppearance saved;
        CharacterAppearance current;

        public event Action onChanged;

        public AppearanceDraft(CustomizableCatalog _catalog, ILookSource _source)
        {
            catalog = _catalog ?? throw new ArgumentNullException(nameof(_catalog));
            source = _source ?? throw new ArgumentNullException(nameof(_source));
            saved = source.Load(source.LoadSelectedRace());
            current = saved.Clone();
        }

        public CustomizableCatalog Catalog => catalog;

        public CustomizableRace Race => current.race;
        public CustomizableGender Gender => current.gender;

        public CharacterAppearance Current => current.Clone();

        /// <summary>
        /// A null saved look, left by Rebase(null), counts as dirty so there is something to save,
        /// while CanReset is false because there is nothing to revert to.
        /// </summary>
        public bool IsDirty => saved == null || !current.SameAs(saved);

        public bool CanReset => saved != null && !current.SameAs(saved);

        public string PartId(CustomizablePartType _type)
        {
            return current.parts.TryGetValue(_type, out string id) ? id : null;
        }

        public string ColorId(CustomizableColorType _type)
        {
            return current.colors.TryGetValue(_type, out string id) ? id : null;
        }

        public void SetPart(CustomizablePartType _type, string _id)
        {
            CustomizableCategory category = catalog.FindCategory(current.race, current.gender, _type);
            if (category == null)
                return;
            // A named part must exist in the category and be selectable; null clears the slot and
            // is accepted only when the category allows no part.
            if ((_id != null && (category.FindPart(_id)?.selectable != true)) || (_id == null && !category.allowNone))
                return;
            if (PartId(_type) == _id)
                return;
            if (_id == null)
                current.parts.Remove(_type);
            else
                current.parts[_type] = _id;
            Raise();
        }

        public void StepPart(CustomizablePartType _type, int _direction)
        {
            CustomizableCategory category = catalog.FindCategory(current.race, current.gender, _type);
            if (category == null)
                return;
            string at = PartId(_type);
            // The cycle starts with a null entry when the category allows none, then lists each
            // selectable part. The current part is kept even if it is not selectable, so stepping
            // starts from its position.
            List<string> cycle = new List<string>();
            if (category.allowNone)
                cycle.Add(null);
            foreach (CustomizablePart part in category.parts)
            {
                if (part.selectable || part.id == at)
                    cycle.Add(part.id);
            }
            if (cycle.Count == 0)
                return;
            int direction = _direction < 0 ? -1 : 1;
            int first = cycle.IndexOf(PartId(_type));
            // If the current id is not in the cycle, stepping forward lands on index 0 and
            // stepping backward lands on the last entry.
            if (first < 0)
                first = direction > 0 ? -1 : 0;
            // The double modulo wraps both ways: with 3 entries, going back from index 0 gives (-1
            // % 3 + 3) % 3 = 2.
            int next = ((first + direction) % cycle.Count + cycle.Count) % cycle.Count;
            SetPart(_type, cycle[next]);
        }

        public void SetColor(CustomizableColorType _type, string _id)
        {
            CustomizableColorPalette palette = catalog.FindPalette(current.race, current.gender, _type);
            if (palette == null || _id == null || palette.FindColor(_id) == null)
                return;
            if (ColorId(_type) == _id)
                return;
            current.colors[_type] = _id;
            Raise();
        }

        public void SetGender(CustomizableGender _gender)
        {
            if (_gender == current.gender)
                return;
            if (!catalog.Genders(current.race).Contains(_gender))
                return;
            // Starts from the new gender's defaults and keeps an old part or color only where the
            // new gender offers it.
            CharacterAppearance look = catalog.Defaults(current.race, _gender);
            foreach (CustomizableCategory category in catalog.Categories(current.race, _gender))
            {
                if (current.parts.TryGetValue(category.type, out string id) && catalog.HasOption(current.race, _gender, category.type, id))
                    look.parts[category.type] = id;
            }
            foreach (CustomizableColorPalette palette in catalog.Palettes(current.race, _gender))
            {
                if (current.colors.TryGetValue(palette.type, out string id) && palette.FindColor(id) != null)
                    look.colors[palette.type] = id;
            }
            current = look;
            Raise();
        }

        public void Randomize(Random _random)
        {
            current = catalog.Randomize(current.race, current.gender, _random);
            Raise();
        }

        public void Reset()
        {
            if (!CanReset)
                return;
            current = saved.Clone();
            Raise();
        }

        public void MarkSaved(CharacterAppearance _saved)
        {
            if (_saved == null)
                return;
            CharacterAppearance confirmed = _saved.Clone();
            // The confirmed look keeps the draft's race whatever race it arrived with, then is
            // sanitized so saved and current hold only options the catalog accepts.
            confirmed.race = current.race;
            saved = catalog.Sanitize(confirmed);
            current = saved.Clone();
            Raise();
        }

        public void LoadLook(CharacterAppearance _look)
        {
            if (_look == null)
                return;
            CharacterAppearance loaded = catalog.Sanitize(_look.Clone());
            // Skips the event when saved and current both already match the loaded look.
            bool unchanged = saved != null && saved.SameAs(loaded) && current.SameAs(loaded);
            saved = loaded;
            current = loaded.Clone();
            if (!unchanged)
                Raise();
        }

        public void Rebase(CharacterAppearance _saved)
        {
            // Replaces only the baseline and leaves current edits in place, so IsDirty and
            // CanReset are now measured against the new saved look.
            saved = _saved == null ? null : catalog.Sanitize(_saved.Clone());
            Raise();
        }

        public void LoadRace(CustomizableRace _race)
        {
            // Discards any unsaved edits and switches to the stored look for that race.
            saved = source.Load(_race);
            current = saved.Clone();
            Raise();
        }

        public void Apply(CharacterAppearance _look)
        {
            if (_look == null)
                return;
            CharacterAppearance look = _look.Clone();
            // The draft's race always wins, and an unsupported gender falls back to the current
            // one, so applying a look never switches race.
            look.race = current.race;
            if (!catalog.Genders(look.race).Contains(look.gender))
                look.gender = current.gender;
            CharacterAppearance sanitized = catalog.Sanitize(look);
            if (sanitized.SameAs(current))
                return;
            current = sanitized;
            Raise();
        }

        void Raise()
        {
            onChanged?.Invoke();
        }
    }
}
