using System;
using System.Collections.Generic;

namespace chronicle.UI
{
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class PerkInfo : VisualElement
    {
        PerkIcon icon;
        Label level;
        XPBar bar;
        PerkState perkState;
        /// <summary>
        /// Subscriptions exist only while this is true. A perk assigned while detached is
        /// subscribed later, in OnAttachToPanel.
        /// </summary>
        bool attached; // Whether live in a panel, so events / state tracking stay balanced

        public PerkState Perk
        {
            get => perkState;
            set
            {
                if (perkState == value) return; // Avoid unnecessary updates
                // Both guards check attached, so each unsubscribe pairs with an earlier subscribe.
                if (attached && perkState != null) perkState.onChange -= Refresh;
                perkState = value;
                if (attached && perkState != null) perkState.onChange += Refresh;
                // The icon manages its own onLevelUp subscription.
                icon.Perk = perkState; // Forward Perk to Icon
                UpdateControl();
            }
        }

        /// <summary>
        /// Needed for full tooltip display
        /// </summary>
        public Dictionary<int, PerkState> Perks { get => icon.Perks; set => icon.Perks = value; }

        // ===
        // Events
        // ===
        public event Action<PerkState, bool> onClick;

        public PerkInfo()
        {
            UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Perk/PerkInfo/PerkInfo").CloneTree(this);

            icon = this.Q<PerkIcon>(name: "Icon");
            bar = this.Q<XPBar>(name: "XPBar");
            level = this.Q<Label>(name: "Level");

            UpdateControl();

            // ===
            // Setup Tooltip
            // ===
            AddToClassList("perkInfoHost");
            focusable = true; // Focusable by pointer click and gamepad (Submit)
            UI_Tooltip.RegisterFocusTooltip(this, FocusTooltip);
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            RegisterCallback<ClickEvent>(OnClicked);
            RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }
        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            attached = true;
            // Resubscribe after being detached, including a perk that was assigned while detached.
            if (perkState != null) perkState.onChange += Refresh; // Resubscribe after being removed from a panel
            UpdateControl();
        }
        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            attached = false;
            if (perkState != null) perkState.onChange -= Refresh; // Don't keep a detached element subscribed
        }
        public void Refresh()
        {
            UpdateControl();
        }

        // ===
        // Events
        // ===

        void OnClicked(ClickEvent _evt) => Choose(false);
        /// <summary>
        /// The flag is true for a gamepad submit, so listeners can tell which input was used.
        /// </summary>
        void OnSubmit(NavigationSubmitEvent _evt) => Choose(true);
        void Choose(bool _viaKeyboard)
        {
            // With no perk, neither a click nor a submit raises the event.
            if (perkState != null) onClick?.Invoke(perkState, _viaKeyboard);
        }

        KeyValuePair<string, string> FocusTooltip() => PerkIcon.TooltipFor(perkState, Perks);

        // ===
        // Setup / Update
        // ===

        void UpdateControl()
        {
            // A null perk counts as unlocked here, because a null level does not equal 0.
            bool locked = perkState?.level == 0; // Level 0 = Locked
            EnableInClassList("perkInfo--locked", locked);

            // With no perk, the bar runs from 0 to 100. It is hidden only when the perk is locked
            // and has a target of 0 or less.
            bar.MaxValue = (int?)perkState?.nextLevelXP ?? 100;
            bar.Current = (int)(perkState?.currentXP ?? 0);
            // Hide XP bar only when locked and there is no XP target
            bar.style.visibility = locked && bar.MaxValue <= 0 ? Visibility.Hidden : Visibility.Visible;

            // The "???" fallback is reached only when there is no perk, because a null perk is not
            // treated as locked.
            level.LabelText = locked ? "?" : LabelManager.Translate("general.perk.levelInfo", new Dictionary<string, string> { {"level", perkState?.level.ToString() ?? "???" }});
            // Locked: level number hidden.
        }
    }
}
