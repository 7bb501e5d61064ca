using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {

    /// Basic perk display in a small card: its art, name, level, and xp progress bar.
    [UxmlElement]
    public partial class RootCard : VisualElement {
        private VisualElement card;

        private VisualElement icon;
        private Label cardName;

        private Label level;
        private Label act;  // when the tree is still sealed behind an act gate, name the act rather than a bare lock

        private XPBar bar;

        public Dictionary<int, PerkState> Perks { get; set; }
        public VisualElement FocusTarget => icon;

        private PerkState perk;

        public RootCard() {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Research/RootCard/RootCard").CloneTree(this);

            card = this.Q<VisualElement>("Card");

            icon = this.Q<VisualElement>("Icon");
            cardName = this.Q<Label>("Name");

            level = this.Q<Label>("Level");
            act = this.Q<Label>("Act");

            bar = this.Q<XPBar>("XPBar");

            new GildedSurface(card, card).AddToClassList("rootCard_surface");

            icon.focusable = true;
            UI_Tooltip.RegisterTooltip(icon, TooltipText);

            // Start hidden with no perk bound, so an unbound card never shows stale template text.
            Set(null, null);
        }

        /// The tooltip is looked up at the moment it is asked for, so a level earned after the
        /// panel was built still shows the right numbers. Until the perk has a level above
        /// zero, the tooltip lists what it still requires.
        private KeyValuePair<string, string> TooltipText() {
            // No perk bound yields an empty pair, which the tooltip treats as nothing to show.
            if (perk is null) return default;
            if (perk.level >= 1) return new KeyValuePair<string, string>(perk.GenerateTooltipText(), null);

            // Below level one the tooltip lists requirements instead; a null result means there is
            // nothing to list.
            var _progress = ResearchModel.Requirements(perk.id, Perks);
            if (_progress is null) return default;

            var _met = ColorManager.Instance?.tooltipInfo2 ?? UnlockCard.MetFallback;
            return _progress.Format(_met, UnlockCard.UnmetColor);
        }

        /// Show a live perk card.
        public void Set(RootCardData _data, PerkState _perk) {
            // Stored before the null check so the tooltip also goes quiet when the card is hidden.
            perk = _perk;

            if (_data is null || _perk is null) {
                style.display = DisplayStyle.None;
                return;
            }

            style.display = DisplayStyle.Flex;

            var _def = _perk.definition;
            icon.style.backgroundImage = _def.icon;

            EnableInClassList("rootCard--locked", _data.level == 0);

            cardName.LabelText = LabelManager.Translate(_def.name, _def.name);
            level.LabelText = LabelManager.Translate("general.research.rootLevel", new() { { "level", _data.level.ToString() }, { "max", _data.maxLevel.ToString() } }, $"{_data.level} / {_data.maxLevel}");

            // The bar hides at max level and when no next threshold exists, so it never divides by
            // a zero maximum.
            var _showBar = _data.nextXP > 0 && _data.level < _data.maxLevel;
            bar.style.display = _showBar ? DisplayStyle.Flex : DisplayStyle.None;
            if (_showBar) {
                // Clamped to at least 1, so a fractional nextXP below one still gives a nonzero
                // maximum after truncation.
                bar.MaxValue = Mathf.Max(1, (int)_data.nextXP);
                bar.Current = (int)_data.xp;
            }

            // name the act that gates this tree, if any
            act.style.display = _data.act is null ? DisplayStyle.None : DisplayStyle.Flex;
            // The label is only written when an act is present; otherwise it keeps old text but
            // stays hidden.
            if (_data.act is Act _act) act.LabelText = new Condition_Act(_act).Describe();
        }
    }
}
