/*
 * A UI Toolkit element for one action-bar slot. It loads its layout, passes the slot's skill, key
 * label and owner to a SkillIcon, and lets skills be dragged in, swapped between slots or dragged
 * out. Setting ActionID, Skill, ActionBarID or Player reruns UpdateControl, which pushes the new
 * values into the icon and the empty-slot classes. A refused Press starts three scheduled steps:
 * one removes a pulse class, one removes a settle class, and one releases the held refusal text.
 * Hover and the icon's reason events feed the same ShowReasonText. Drag handlers are wired on
 * attach and unwired on detach, where pending steps are paused and the refusal state is reset.
 */
namespace chronicle.UI
{
    using System.Collections.Generic;
    using Fusion;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class ActionButton : VisualElement
    {
        /// <summary>
        /// The toggled and refused classes go on the button; the empty and reason classes go on the
        /// surrounding slot element.
        /// </summary>
        public const string CLASS_TOGGLED = "actionButton--toggled";
        public const string CLASS_SLOT_EMPTY = "actionSlot--empty";
        public const string CLASS_REFUSED_PULSE = "actionButton--refusedPulse";
        public const string CLASS_REFUSED_SETTLE = "actionButton--refusedSettle";
        public const string CLASS_REASON_SHOWN = "actionSlot--reasonShown";
        public const string CLASS_REASON_REFUSED = "actionSlot--reasonRefused";

        /// <summary>
        /// Delays for Refuse in milliseconds: the pulse class goes at 120, the settle class at 120
        /// + 450 = 570, and the held text at 1000, so the text outlasts both classes.
        /// </summary>
        public const int PULSE_MS = 120;
        public const int FADE_MS = 450;
        public const int TEXT_HOLD_MS = 1000;

        Spinner spinner;
        DragTarget btn;
        SkillIcon icon;
        UnityEngine.UIElements.Label key;
        VisualElement slot;
        GlyphStrip glyphs;

        UnityEngine.UIElements.Label reasonText;
        /// <summary>
        /// current is the reason last reported by the icon; refused is the reason from the latest
        /// refusal and only counts while holding is true.
        /// </summary>
        SlotReason current = SlotReason.None;
        SlotReason refused = SlotReason.None;
        bool holding;
        bool hovered;

        /// <summary>
        /// Handles to the steps started by Refuse, kept so that a new refusal or a detach can pause
        /// any still pending.
        /// </summary>
        IVisualElementScheduledItem pulseEnd;
        IVisualElementScheduledItem settleEnd;
        IVisualElementScheduledItem holdEnd;

        uint actionID;
        uint actionBarID;
        Skill skill;
        UnitPlayer player;

        /// <summary>
        /// Each setter below reruns UpdateControl; only Player skips the refresh when the value is
        /// unchanged.
        /// </summary>
        [UxmlAttribute]
        public uint ActionID
        {
            get => actionID;
            set { actionID = value; UpdateControl(); }
        }

        public Skill Skill
        {
            get => skill;
            set { skill = value; UpdateControl(); }
        }

        public uint ActionBarID
        {
            get => actionBarID;
            set { actionBarID = value; UpdateControl(); }
        }

        public UnitPlayer Player
        {
            get => player;
            set
            {
                if (player == value)
                {
                    return;
                }
                player = value;
                UpdateControl();
            }
        }

        public bool Pending
        {
            // Pending is stored only in the spinner's display style, so it reads true exactly
            // while the spinner is shown.
            get => spinner.style.display == DisplayStyle.Flex;
            set => spinner.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public ActionButton()
        {
            // The queries below depend on the element names inside this asset; a missing name
            // leaves its field null.
            var visualTree = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/ActionBar/ActionButton/ActionButton");
            visualTree.CloneTree(this);

            btn = this.Q<DragTarget>("ActionButton");
            icon = this.Q<SkillIcon>("SkillIcon");
            spinner = this.Q<Spinner>("Spinner");
            key = this.Q<UnityEngine.UIElements.Label>("Key");
            slot = this.Q<VisualElement>("Slot");
            glyphs = this.Q<VisualElement>("GlyphRow").Q<GlyphStrip>("Glyphs");
            reasonText = this.Q<VisualElement>("GlyphRow").Q<UnityEngine.UIElements.Label>("ReasonText");

            // The icon draws its glyphs into this row's strip, and its reason events drive the
            // hover text.
            icon.GlyphTarget = glyphs;
            icon.onReasonChanged += OnReasonChanged;

            btn.RegisterCallback<PointerEnterEvent>(_ => SetHovered(true));
            btn.RegisterCallback<PointerLeaveEvent>(_ => SetHovered(false));

            // Run once here so the key label and the empty classes are correct before any property
            // is assigned.
            UpdateControl();

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        void UpdateControl()
        {
            key.text = GetKeyForAction(actionID);
            icon.Skill = skill;
            btn.EnableInClassList("actionButton_empty", skill == null);
            slot.EnableInClassList(CLASS_SLOT_EMPTY, skill == null);
            // The icon is told which bar and slot index it stands for; the uint id is cast to int
            // to match the slot info.
            icon.SlotInfo = new ActionBarSlotInfo(actionBarID, (int)actionID, null);
            icon.Caster = player;
            // Applies the icon's present visual at once; later changes arrive through
            // onVisualChanged while the button is attached.
            ShowVisual(icon.Visual);
        }

        public void ShowVisual(SlotVisual _visual)
        {
            // SlotVisual is tested as a bit set: the toggled class is on whenever the Toggled bit
            // is set, whatever other bits are present.
            btn.EnableInClassList(CLASS_TOGGLED, (_visual & SlotVisual.Toggled) != 0);
        }

        public void Press()
        {
            // With no skill, or a player whose network object is not valid, the press is ignored
            // and no feedback is shown.
            if (skill == null || !IsPlayerSpawned)
            {
                return;
            }
            // The icon is refreshed first so its Reason reflects the present state before it is
            // judged; ToggleSlot tells the player which slot's toggle to check.
            icon.RefreshState();
            SlotReason reason = RefusalFor(icon.Reason, skill.isToggle, player.IsSlotToggleActive(ToggleSlot));
            if (reason != SlotReason.None)
            {
                // Only a refusal gives feedback here; an accepted press does nothing more in this
                // method.
                Refuse(reason);
            }
        }

        public void Refuse(SlotReason _reason)
        {
            // Calling this again during a refusal replaces the reason and restarts all three
            // delays, so the newest reason is held a full TEXT_HOLD_MS.
            refused = _reason;
            holding = true;
            btn.AddToClassList(CLASS_REFUSED_SETTLE);
            btn.AddToClassList(CLASS_REFUSED_PULSE);
            ShowReasonText();
            // The earlier steps are paused so they cannot end the new pulse, settle or hold early.
            pulseEnd?.Pause();
            settleEnd?.Pause();
            holdEnd?.Pause();
            pulseEnd = schedule.Execute(EndPulse).StartingIn(PULSE_MS);
            settleEnd = schedule.Execute(EndSettle).StartingIn(PULSE_MS + FADE_MS);
            holdEnd = schedule.Execute(EndHold).StartingIn(TEXT_HOLD_MS);
        }

        public void EndPulse()
        {
            btn.RemoveFromClassList(CLASS_REFUSED_PULSE);
        }

        public void EndSettle()
        {
            btn.RemoveFromClassList(CLASS_REFUSED_SETTLE);
        }

        public void EndHold()
        {
            // Clearing the hold makes ShowReasonText fall back to the hover reason, or to no text
            // when not hovered.
            holding = false;
            refused = SlotReason.None;
            ShowReasonText();
        }

        public void SetHovered(bool _hovered)
        {
            hovered = _hovered;
            ShowReasonText();
        }

        // Why the slot reads as unusable: hovering its current state shows that state; if the player has already pressed it, the held notice wins instead.
        public static SlotReason TextFor(bool _hovered, SlotReason _current, bool _holding, SlotReason _refused)
        {
            // Example: hovered with current NoMana and a held refusal of Locked shows Locked;
            // after EndHold the same hover shows NoMana.
            if (_holding && _refused != SlotReason.None)
            {
                return _refused;
            }
            return _hovered ? _current : SlotReason.None;
        }

        // Why a press is refused: a toggle that is already on is never refused, since the press switches it off; a toggle that is off is refused only when locked; any other skill keeps the icon's reason.
        public static SlotReason RefusalFor(SlotReason _reason, bool _isToggle, bool _toggleActive)
        {
            // Example: a plain skill whose icon reports OutOfRange is refused with OutOfRange,
            // while a toggle that is off and reports NoMana is let through.
            if (_toggleActive)
            {
                return SlotReason.None;
            }
            if (_isToggle)
            {
                return _reason == SlotReason.Locked ? SlotReason.Locked : SlotReason.None;
            }
            return _reason;
        }

        /// <summary>
        /// None and any unlisted reason map to null; ShowReasonText only translates when some
        /// reason is shown.
        /// </summary>
        public static string LabelKey(SlotReason _reason) => _reason switch
        {
            SlotReason.Locked => "general.actionBar.reason.locked",
            SlotReason.NoMana => "general.actionBar.reason.noMana",
            SlotReason.NoStamina => "general.actionBar.reason.noStamina",
            SlotReason.NoTarget => "general.actionBar.reason.noTarget",
            SlotReason.OutOfRange => "general.actionBar.reason.outOfRange",
            SlotReason.Unavailable => "general.actionBar.reason.unavailable",
            _ => null
        };

        string GetKeyForAction(uint actionID)
        {
            // Action ids are zero-based while the input actions are numbered from one, so id 0
            // looks up Player/Action_1. When no key comes back, the label shows "?".
            int actionNumber = (int)actionID + 1;
            InputAction action = InputSystem.actions?.FindAction($"Player/Action_{actionNumber}");
            List<string> keys = KeyBindings.Keys(action);
            return keys.Count > 0 ? keys[0] : "?";
        }

        void OnDragEnter(DragTarget target, Draggable item)
        {

            // A drag may carry a slot from the bar or a bare skill, so the skill is pulled out of
            // either before placement is checked.
            Skill skillData;
            if (item.draggableData is ActionBarSlotInfo slot)
            {
                skillData = slot.skill;
            }
            else
            {
                skillData = item.draggableData as Skill;
            }

            // Only skill and slot drags highlight the button, and only when the player's perks
            // allow the skill; with no player the perks passed are null.
            if (item.draggableType == "Skill" || item.draggableType == "ActionBarSlot")
            {
                if (SkillUnlocks.CanPlace(skillData, player?.perksDict))
                {
                    btn.AddToClassList("actionButton_hover");
                }
            }
        }

        void OnDragLeave(DragTarget target, Draggable item)
        {
            // Removed without any check, so the highlight clears even if it was never added.
            btn.RemoveFromClassList("actionButton_hover");
        }

        void OnReasonChanged(SlotReason _reason)
        {
            current = _reason;
            ShowReasonText();
        }

        void ShowReasonText()
        {
            SlotReason shown = TextFor(hovered, current, holding, refused);
            bool visible = shown != SlotReason.None;
            slot.EnableInClassList(CLASS_REASON_SHOWN, visible);
            // The refused class is set only while a refusal is held, so a hover-only reason shows
            // without it.
            slot.EnableInClassList(CLASS_REASON_REFUSED, visible && holding);
            reasonText.text = visible ? LabelManager.Translate(LabelKey(shown)) : string.Empty;
        }

        /// <summary>
        /// Each bar spans eight indices: bar 2, slot 3 gives 2 * 8 + 3 = 19.
        /// </summary>
        int ToggleSlot => (int)actionBarID * 8 + (int)actionID;

        /// <summary>
        /// The player counts as spawned only if it exists, has a network Object, and that Object is
        /// valid.
        /// </summary>
        bool IsPlayerSpawned => player != null && player.Object != null && player.Object.IsValid;

        void OnDrop(DragTarget target, Draggable item)
        {
            // The highlight is cleared first so it goes away even when the drop is then rejected.
            btn.RemoveFromClassList("actionButton_hover");
            if (!IsPlayerSpawned)
            {
                return;
            }

            if (item.draggableType == "Skill")
            {
                Skill skillData = item.draggableData as Skill;
                if (skillData != null)
                {
                    if (!SkillUnlocks.CanPlace(skillData, player.perksDict)) { return; }
                    player.SetActionBarSlot((int)actionBarID, (int)actionID, skillData);
                    // Player data is saved after each change to the bar.
                    GameModeManager.Instance.SafePlayerData();
                }
            }
            else if (item.draggableType == "ActionBarSlot")
            {
                ActionBarSlotInfo data = item.draggableData as ActionBarSlotInfo;
                if (data != null)
                {
                    if (!SkillUnlocks.CanPlace(data.skill, player.perksDict)) { return; }
                    // A slot dropped onto itself changes nothing; otherwise the target is written
                    // before the source is cleared.
                    if (data.actionBarID == actionBarID && data.slotIndex == (int)actionID) { return; }
                    player.SetActionBarSlot((int)actionBarID, (int)actionID, data.skill);
                    player.SetActionBarSlot((int)data.actionBarID, data.slotIndex, null);
                    GameModeManager.Instance.SafePlayerData();
                }
            }
        }

        /// <summary>
        /// Runs when a drag that started on this icon ends over no target, which empties this slot.
        /// </summary>
        void OnDropToEmpty()
        {
            if (!IsPlayerSpawned)
            {
                return;
            }
            player.SetActionBarSlot((int)actionBarID, (int)actionID, null);
            GameModeManager.Instance.SafePlayerData();
        }

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Handlers live only while attached, so a button off its panel stops reacting to drags
            // and visual changes.
            btn.onDragEnter += OnDragEnter;
            btn.onDragLeave += OnDragLeave;
            btn.onDrop += OnDrop;
            icon.onDragEndWithoutDrop += OnDropToEmpty;
            icon.onVisualChanged += ShowVisual;
        }

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            btn.onDragEnter -= OnDragEnter;
            btn.onDragLeave -= OnDragLeave;
            btn.onDrop -= OnDrop;
            icon.onDragEndWithoutDrop -= OnDropToEmpty;
            icon.onVisualChanged -= ShowVisual;
            // Pending steps are paused and their end steps run directly, so a reattached button
            // starts with no refusal classes, no held text and no hover.
            pulseEnd?.Pause();
            settleEnd?.Pause();
            holdEnd?.Pause();
            hovered = false;
            EndPulse();
            EndSettle();
            EndHold();
        }
    }
}
