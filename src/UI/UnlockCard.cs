using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
    [UxmlElement]
    public partial class UnlockCard : VisualElement {

        private VisualElement card;

        private VisualElement icon;
        private VisualElement body;
        private VisualElement unknown;
        private VisualElement requirements;

        private Label kicker;
        private Label cardName;
        private Label level;

        /// Created once and reused across nodes.
        private ForgeBadge forgeBadge;

        private UnlockCardData data;

        /// Re-templates on every assignment.
        public UnlockCardData Data {
            get => data;
            set {
                // Every set re-templates, even to the same value, so callers can reassign to
                // refresh.
                data = value;
                UpdateControl();
            }
        }

        public Dictionary<int, PerkState> Perks { get; set; }

        /// Fired on a click, or on the shared navigation submit (gamepad, keyboard),
        /// whenever the card is visible and carries a perk to choose. Never fired for a
        /// leaf or a hidden node.
        public event Action<UnlockCardData, bool> onChoose;

        public UnlockCard() {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Research/UnlockCard/UnlockCard").CloneTree(this);

            card = this.Q<VisualElement>("Card");

            icon = this.Q<VisualElement>("Icon");
            body = this.Q<VisualElement>("Body");
            unknown = this.Q<VisualElement>("Unknown");
            requirements = this.Q<VisualElement>("Requirements");

            kicker = this.Q<Label>("Kicker");
            cardName = this.Q<Label>("Name");
            level = this.Q<Label>("Level");

            new GildedSurface(card, card).AddToClassList("unlockCard_surface");

            forgeBadge = new ForgeBadge();
            icon.Add(forgeBadge);

            AddToClassList("unlockCardHost");

            // Focusable either way, so the shared navigation submit path (gamepad, keyboard) can reach
            // a leaf too, where it does nothing: Choose() keeps its kind guard regardless.
            focusable = true;

            RegisterCallback<ClickEvent>(_ => Choose(_viaKeyboard: false));
            RegisterCallback<NavigationSubmitEvent>(_ => Choose(_viaKeyboard: true));

            UI_Tooltip.RegisterTooltip(this, TooltipText);

            UpdateControl();
        }

        /// Which visual state the data calls for.
        private void UpdateControl() {
            var _bound = data is not null;
            var _hidden = _bound && data.state == NodeState.Hidden;
            var _leaf = _bound && data.kind != UnlockKind.Perk;
            var _visible = _bound && !_hidden;

            // Class flags are set before the visibility early return so hidden and unbound cards
            // drop stale state.
            EnableInClassList("unlockCard--unlocked", _bound && data.state == NodeState.Unlocked);
            EnableInClassList("unlockCard--next", _bound && data.state == NodeState.Next);
            EnableInClassList("unlockCard--hidden", _hidden);
            EnableInClassList("unlockCard--leaf", _leaf);
            EnableInClassList("unlockCard--chooseable", _visible && !_leaf);
            EnableInClassList("unlockCard--slot", _visible && data.kind == UnlockKind.Slot);
            EnableInClassList("unlockCard--hasRequirements", _visible && data.others.Count > 0);

            // Cleared for every non-slot so a reused card does not keep the last slot's symbol.
            if (_visible && data.kind == UnlockKind.Slot) forgeBadge.Show(data.slotIcon);
            else forgeBadge.ClearArt();

            ShowRequirements(_visible ? data.others : null);

            unknown.style.display = _hidden ? DisplayStyle.Flex : DisplayStyle.None;
            icon.style.display = _visible ? DisplayStyle.Flex : DisplayStyle.None;
            body.style.display = _visible ? DisplayStyle.Flex : DisplayStyle.None;

            if (!_visible) return;

            icon.style.backgroundImage = IconOf(data);
            // _bound is always true past the return above, so the kicker always shows here.
            kicker.style.display = _bound ? DisplayStyle.Flex : DisplayStyle.None;

            // What this unlocks: a perk level, a skill, the forge. The name beneath stays
            // the node's real name.
            kicker.LabelText = data.kind switch {
                UnlockKind.Skill    => "general.research.kicker.skill",
                UnlockKind.Slot     => "general.research.kicker.slot",
                _                   => "general.research.kicker.perk",
            };
            cardName.LabelText = data.name;

            var _showLevel = data.kind == UnlockKind.Perk && data.level > 0;
            level.style.display = _showLevel ? DisplayStyle.Flex : DisplayStyle.None;
            if (_showLevel) level.LabelText = LabelManager.Translate("general.research.level", new() { { "level", data.level.ToString() } }, data.level.ToString());
        }

        /// One circle per unmet requirement. The same cached circles are reshown rather
        /// than new ones allocated on every templating, since a node can re-template often
        /// and the old elements would otherwise pile up.
        private readonly List<RequirementCircle> circles = new();

        /// Which chip's circle the pointer is over, or -1 for none: the tooltip names that
        /// one requirement in words instead of the node's whole list.
        private int hoveredRequirement = -1;

        private void ShowRequirements(IReadOnlyList<RequirementChip> _chips) {
            var _needed = _chips?.Count ?? 0;
            // Circles only grow; each one captures its own fixed index, which stays valid because
            // circles are never removed or reordered.
            while (circles.Count < _needed) {
                var _index = circles.Count;
                var _circle = new RequirementCircle();
                _circle.RegisterCallback<PointerEnterEvent>(_ => HoverRequirement(_index));
                _circle.RegisterCallback<PointerLeaveEvent>(_ => HoverRequirement(-1));
                requirements.Add(_circle);
                circles.Add(_circle);
            }

            for (var _i = 0; _i < circles.Count; _i++) {
                var _show = _i < _needed;
                circles[_i].style.display = _show ? DisplayStyle.Flex : DisplayStyle.None;
                if (_show) circles[_i].Show(_chips[_i]);
            }

            // Keeps the tooltip from indexing a chip that no longer exists after the list shrinks.
            if (hoveredRequirement >= _needed) hoveredRequirement = -1;    // the set shrank to fewer circles than the pointer had over
        }

        /// Pointer entered or left one circle: the tooltip names that requirement while it
        /// is hovered, so the circles answer 'what do I still need'.
        private void HoverRequirement(int _index) {
            hoveredRequirement = _index;
            UI_Tooltip.Refresh(this);
        }

        /// The color that marks a requirement already met, used when the color manager
        /// offers none.
        internal static readonly Color MetFallback = new Color32(0xf7, 0xa0, 0x27, 0xff);

        /// The color that marks a requirement not yet met.
        internal static readonly Color UnmetColor = new Color32(0x8a, 0x8b, 0x8c, 0xff);

        /// What the hover shows of the card. Resolved when asked rather than once when the
        /// card is built, so it reflects the current requirements.
        private KeyValuePair<string, string> TooltipText() {
            if (data is null || Perks is null) return default;

            var _met = ColorManager.Instance?.tooltipInfo2 ?? MetFallback;

            // The bounds check repeats the guard above, since data may have changed since the last
            // hover without a ShowRequirements.
            if (data.state != NodeState.Hidden && hoveredRequirement >= 0 && hoveredRequirement < data.others.Count) {
                return data.others[hoveredRequirement].Tooltip(_met, UnmetColor);
            }

            return ResearchModel.Tooltip(data, Perks).Format(_met, UnmetColor);
        }

        private static Texture2D IconOf(UnlockCardData _data) {
            // Anything not a perk, slots included, is looked up as a skill; an unknown id leaves
            // no icon.
            if (_data.kind == UnlockKind.Perk) {
                return PerkDefinition.gamePerkDefinitionsDict.TryGetValue(_data.perkID, out var _perkDefinition)
                    ? _perkDefinition.icon
                    : null;
            }

            return SkillDefinition.gameSkillDefintions.TryGetValue(_data.skillID, out var _definition)
                ? _definition.icon
                : null;
        }

        private void Choose(bool _viaKeyboard) {
            // Same guard as the chooseable class: only visible perk cards fire onChoose, with the
            // sound first.
            if (data is null || data.kind != UnlockKind.Perk || data.state == NodeState.Hidden) return;
            AudioManager.PlayUISound(SfxManager.Instance?.menuSelect);
            onChoose?.Invoke(data, _viaKeyboard);
        }
    }
}
