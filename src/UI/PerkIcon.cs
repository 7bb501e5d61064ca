/*
 * Shows a perk's icon and builds its tooltip. Assigning Perk moves the onLevelUp subscription from
 * the old state to the new one and redraws the icon. Removal from the panel unsubscribes.
 * TooltipFor is static and takes the perk and the perk map as arguments, so it needs no icon
 * instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class PerkIcon : VisualElement
    {
        VisualElement icon;
        PerkState perkState;

        public PerkState Perk 
        { 
            get => perkState; 
            set
            {
                // Reassigning the same state returns early, so the handler is never subscribed
                // twice.
                if (perkState == value) return; // Avoid unnecessary updates

                if (perkState != null)
                {
                    perkState.onLevelUp -= Refresh;
                }

                perkState = value;

                UpdateControl();

                if (value != null)
                {
                    value.onLevelUp += Refresh;
                }
            }
        }

        public Dictionary<int, PerkState> Perks { get; set; } // Needed to fully display tooltip

        public PerkIcon()
        {
            UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Perk/PerkIcon/PerkIcon").CloneTree(this);

            icon = this.Q<VisualElement>("PerkIcon");

            UpdateControl();

            // ===
            // Events
            // ===
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            // ===
            // Setup Tooltip
            // ===
            UI_Tooltip.RegisterTooltip(icon, ShowTooltip);
        }

        // ===
        // Events
        // ===

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            if (perkState != null)
            {
                perkState.onLevelUp -= Refresh; // Ensure cleanup when removed from visual tree (prevent leak)
            }
        }

        KeyValuePair<string, string> ShowTooltip() => TooltipFor(perkState, Perks);

        public static KeyValuePair<string, string> TooltipFor(PerkState _perk, Dictionary<int, PerkState> _perks)
        {
            // A null perk yields a default pair, with a null title and null text.
            if (_perk == null) return default;
            // Unlocked: show the perk's own tooltip.
            if (_perk.level >= 1) return new(_perk.GenerateTooltipText(), null);
            // Locked: show the unlock requirements under a locked title.
            ResearchTooltip req = ResearchModel.Requirements(_perk.id, _perks);
            // When no requirements are found, the result is also the empty default pair.
            if (req == null) return default;
            // The untranslated title with " (locked)" appended is passed as the fallback text.
            req.title = LabelManager.Translate("general.perk.tooltip.locked", new Dictionary<string, string> { { "name", req.title } }, req.title + " (locked)");
            // Met requirements use the colour manager's tooltip colour when an instance exists,
            // otherwise UnlockCard's fallback. Unmet ones use UnlockCard.UnmetColor.
            Color gateColor = ColorManager.Instance?.tooltipInfo2 ?? UnlockCard.MetFallback;
            return req.Format(gateColor, UnlockCard.UnmetColor);
        }

        public void Refresh()
        {
            UpdateControl();
        }

        // ===
        // Setup / Update
        // ===

        void UpdateControl()
        {
            // A null state or a null definition clears the background image.
            icon.style.backgroundImage = perkState?.definition?.icon;
        }
    }
}
