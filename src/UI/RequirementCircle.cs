using UnityEngine;
using UnityEngine.UIElements;
using static chronicle.RequirementChip;

namespace chronicle.UI {
    /// A round stand in for one requirement a timeline card has still to meet: the hover
    /// tooltip names it in words, the circle just marks how many remain and what each is
    /// about, at a glance. Created once and reused across the nodes that show them.
    public class RequirementCircle : VisualElement {
        private readonly VisualElement icon;                        // full bleed art
        private readonly UnityEngine.UIElements.Label glyph;        // the stand in when no art backs the circle

        /// The art this circle is currently showing.
        public Texture2D Art => icon.style.backgroundImage.value.texture;

        /// The fallback glyph's text. Empty when art shows instead.
        public string Glyph => glyph.text;

        public RequirementCircle() {
            name = "Requirement";

            focusable = false;
            AddToClassList("unlockCard_requirement");

            icon = new VisualElement {
                name = "RequirementIcon",
                pickingMode = PickingMode.Ignore
            };
            icon.AddToClassList("unlockCard_requirementIcon");
            Add(icon);

            glyph = new UnityEngine.UIElements.Label {
                name = "RequirementGlyph",
                pickingMode = PickingMode.Ignore
            };
            glyph.AddToClassList("unlockCard_requirementGlyph");
            Add(glyph);
        }

        /// Bind one chip: art where its kind has art to give, the glyph where it does not.
        public void Show(RequirementChip _chip) {
            var _art = ArtOf(_chip);

            icon.style.backgroundImage = _art != null ? new StyleBackground(_art) : new StyleBackground(StyleKeyword.None);
            icon.style.display = _art != null ? DisplayStyle.Flex : DisplayStyle.None;

            // Art and glyph never show together: the text is emptied too, so Glyph reports empty
            // whenever art shows.
            glyph.text = _art != null ? "" : _chip.Glyph;
            glyph.style.display = _art != null ? DisplayStyle.None : DisplayStyle.Flex;
            EnableInClassList("unlockCard_requirement--met", _chip.met);
        }

        /// Where each requirement kind's art lives.
        /// null where there is none, and the glyph shows instead.
        public static Texture2D ArtOf(RequirementChip _chip) {
            // A missing icon manager makes every non-perk kind fall back to the glyph.
            var _icons = IconManager.Exists ? IconManager.Instance.ui : null;

            switch (_chip.icon) {
                case RequirementIcon.Perk: {
                        // an artless perk falls back on the glyph
                        return PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_chip.iconPerk, out var _definition)
                            ? _definition.icon
                            : null;
                    }
                case RequirementIcon.Xp:    return _icons?.xpRequirement;
                case RequirementIcon.Act:   return _icons?.actRequirement;
                case RequirementIcon.Quest: return _icons?.questRequirement;
                default:                    return null;
            }
        }
    }
}
