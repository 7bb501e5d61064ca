/*
 * Shows one skill as a draggable icon and keeps its refusal, resource, cooldown and toggle visuals
 * current. Setting Skill or SlotInfo runs UpdateControl, which redraws the icon and glyphs and
 * then calls UpdateState. Setting Caster runs UpdateState directly. UpdateState derives a
 * SlotReason, a SlotVisual and a cooldown fraction from the caster and skill, then pushes them
 * through ShowReason, ShowVisual and ShowCooldown; ShowReason and ShowVisual raise their events
 * only when the stored value changes. Skill onUpdate callbacks trigger updates, and so does a 50
 * ms poll that runs only while the element is attached to a panel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillIcon : VisualElement
    {
        /// <summary>
        /// CSS classes toggled by ShowReason: the first two go on the icon, and the two tick
        /// classes go on the resource tick.
        /// </summary>
        public const string CLASS_OUT_OF_RESOURCE = "skillInfo--outOfResource";
        public const string CLASS_UNUSABLE = "skillInfo--unusable";
        public const string CLASS_TICK_MANA = "skillInfo_resourceTick--mana";
        public const string CLASS_TICK_STAMINA = "skillInfo_resourceTick--stamina";

        // Fallback resource colors, replaced from ColorManager when present.
        public static readonly Color MANA_FALLBACK = new Color(0.12156863f, 0.43529412f, 0.8392157f, 1f);
        public static readonly Color STAMINA_FALLBACK = new Color(1f, 0.7490196f, 0f, 1f);

        /// <summary>
        /// Child elements, all filled by name queries on the cloned UXML in the constructor.
        /// </summary>
        Draggable icon;
        GlyphStrip glyphs;
        GlyphStrip glyphTarget;
        VisualElement resourceTick;
        VisualElement reasonBadge;
        ReasonGlyph reasonGlyph;
        VisualElement cooldownFill;
        UnityEngine.UIElements.Label cooldownText;
        /// <summary>
        /// Repeating UpdateState job; the constructor creates it paused, and panel attach and
        /// detach resume and pause it.
        /// </summary>
        IVisualElementScheduledItem stateTicker;

        Skill skill;
        ActionBarSlotInfo slotInfo;
        UnitBase caster;
        Color manaColor = MANA_FALLBACK;
        Color staminaColor = STAMINA_FALLBACK;
        /// <summary>
        /// Becomes true once a ColorManager instance was found, so its colors are copied at most
        /// once; until then every UpdateState retries the lookup.
        /// </summary>
        bool colorsApplied;
        bool showGlyphs = true;

        public Skill Skill
        {
            get => skill;
            set
            {
                if (skill == value) return;

                // Unsubscribe from the outgoing skill first, so its updates no longer redraw this
                // icon.
                if (skill != null)
                    skill.onUpdate -= OnSkillUpdate;

                skill = value;

                // Keeps the slot record pointing at the skill this icon shows.
                if (slotInfo != null)
                    slotInfo.skill = skill;

                // Rebuilt because the drag payload depends on both skill and slotInfo.
                icon.draggableData = GenDraggableData();

                UpdateControl();

                if (skill != null)
                    skill.onUpdate += OnSkillUpdate;
            }
        }

        public UnitBase Caster
        {
            get => caster;
            set
            {
                // A caster change leaves the icon image and glyphs alone and only needs the state
                // re-derived.
                if (caster == value) return;
                caster = value;
                UpdateState();
            }
        }

        public ActionBarSlotInfo SlotInfo
        {
            get => slotInfo;
            set
            {
                if (slotInfo == value) return;
                slotInfo = value;
                if (slotInfo != null)
                    slotInfo.skill = skill;
                // The payload switches between the slot record and the bare skill depending on
                // whether a slot is now set.
                icon.draggableData = GenDraggableData();
                UpdateControl();
            }
        }

        // Extra glyph strip outside the icon that mirrors the skill's glyphs.
        public GlyphStrip GlyphTarget
        {
            get => glyphTarget;
            set
            {
                glyphTarget = value;
                // Replacing the target does not clear the previous strip; only the new one is
                // filled.
                glyphTarget?.Show(skill);
            }
        }

        public event Action<ClickEvent, Skill> onClick;
        public event Action onDragEndWithoutDrop
        {
            // Handlers are stored on the inner Draggable, so they follow its drag lifecycle.
            add { icon.onDragEndWithoutDrop += value; }
            remove { icon.onDragEndWithoutDrop -= value; }
        }

        // Reason currently shown on the slot.
        public SlotReason Reason { get; private set; }
        public event Action<SlotReason> onReasonChanged;

        [UxmlAttribute]
        public bool ShowGlyphs
        {
            get => showGlyphs;
            set
            {
                showGlyphs = value;
                // UpdateControl reapplies the hidden state after each glyph refresh.
                glyphs.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // Whole-slot visual.
        // Priority: resource refusal > hard refusal > Cooldown > None; Toggled combines with any of them.
        public SlotVisual Visual { get; private set; }
        public event Action<SlotVisual> onVisualChanged;

        public static SlotVisual VisualFor(SlotReason _reason, bool _toggled, bool _coolingDown)
        {
            // Resource refusal wins over a hard refusal, and either one hides the cooldown. For
            // example, NoMana while cooling down gives OutOfResource, not Cooldown.
            SlotVisual result = SlotReasons.IsResource(_reason) ? SlotVisual.OutOfResource
                : SlotReasons.IsRefusal(_reason) ? SlotVisual.Blocked
                : _coolingDown ? SlotVisual.Cooldown
                : SlotVisual.None;
            // Toggled is a flag OR'd onto the base visual, e.g. a Blocked slot that is toggled
            // gives Blocked | Toggled.
            if (_toggled) result |= SlotVisual.Toggled;
            return result;
        }

        // The cooldown sweep is shown only while the visual includes Cooldown.
        public static float CooldownShown(SlotVisual _visual, float _progress)
        {
            // With OutOfResource and progress 0.4 this returns 0, so the sweep hides; with
            // Cooldown | Toggled and 0.4 it returns 0.4.
            return (_visual & SlotVisual.Cooldown) != 0 ? _progress : 0f;
        }

        public void ShowVisual(SlotVisual _visual)
        {
            // The poll calls this every 50 ms, so the equality check keeps onVisualChanged from
            // firing on repeats.
            if (_visual == Visual) return;
            Visual = _visual;
            onVisualChanged?.Invoke(_visual);
        }

        // Applies the visual state for a reason: resource refusals dim the icon behind the resource
        // tick, hard refusals dim it behind the reason glyph, None restores the normal icon.
        public void ShowReason(SlotReason _reason)
        {
            bool resource = SlotReasons.IsResource(_reason);
            bool refusal = SlotReasons.IsRefusal(_reason);

            icon.EnableInClassList(CLASS_OUT_OF_RESOURCE, resource);
            icon.EnableInClassList(CLASS_UNUSABLE, refusal);

            resourceTick.style.display = resource ? DisplayStyle.Flex : DisplayStyle.None;
            resourceTick.EnableInClassList(CLASS_TICK_MANA, _reason == SlotReason.NoMana);
            resourceTick.EnableInClassList(CLASS_TICK_STAMINA, _reason == SlotReason.NoStamina);
            // The tick takes the missing resource's color.
            if (resource)
                resourceTick.style.backgroundColor = _reason == SlotReason.NoStamina ? staminaColor : manaColor;

            reasonBadge.style.display = refusal ? DisplayStyle.Flex : DisplayStyle.None;
            reasonGlyph.Reason = _reason;

            // Everything above is reapplied on every call, so newly applied colors reach the tick
            // even when the reason is unchanged; only the event is deduplicated.
            if (_reason == Reason) return;

            Reason = _reason;
            onReasonChanged?.Invoke(_reason);
        }

        // Re-derives the reason from the caster and skill state (no-op until both are set).
        public void RefreshState() => UpdateState();

        public void ShowCooldown(float _progress, float _remainingSeconds)
        {
            // Progress of zero or less hides both fill and text. Fill height is progress clamped
            // to 0..1 as a percentage, e.g. 0.25 gives 25% and 1.3 gives 100%.
            bool cooling = _progress > 0f;
            DisplayStyle display = cooling ? DisplayStyle.Flex : DisplayStyle.None;
            cooldownFill.style.display = display;
            cooldownFill.style.height = Length.Percent(Mathf.Clamp01(_progress) * 100f);
            cooldownText.style.display = display;
            cooldownText.text = cooling ? HudSeconds.Format(_remainingSeconds) : string.Empty;
        }

        public void Refresh() => UpdateControl();

        public VisualElement GenerateDragElement()
        {
            VisualElement result = new VisualElement();
            result.AddToClassList("skillIcon");
            result.style.backgroundImage = skill?.definition?.icon;
            // The drag image is sized to the icon's content rect at drag start, so it matches the
            // on-screen size.
            result.style.width = icon.contentRect.width;
            result.style.height = icon.contentRect.height;
            return result;
        }

        void OnClick(ClickEvent evt) => onClick?.Invoke(evt, skill);
        void OnSkillUpdate(Skill _skill) => UpdateControl();
        string ShowTooltip() => skill?.GenerateTooltip();
        bool CheckDraggable() => skill != null;

        void UpdateControl()
        {
            icon.style.backgroundImage = skill?.definition?.icon;
            // The type string follows the same slotInfo test as GenDraggableData, so the type and
            // the payload agree.
            icon.draggableType = slotInfo != null ? "ActionBarSlot" : "Skill";
            glyphs.Show(skill);
            // Applied after Show so the strip stays hidden when ShowGlyphs is false, whatever Show
            // does to its display.
            if (!showGlyphs) glyphs.style.display = DisplayStyle.None;
            glyphTarget?.Show(skill);
            UpdateState();
        }

        void ApplyColors()
        {
            if (colorsApplied) return;

            ColorManager colors = ColorManager.Instance;
            // Without an instance the fallback colors stay, and colorsApplied remains false so the
            // next call tries again.
            if (colors == null) return;

            manaColor = colors.mana;
            staminaColor = colors.stamina;
            cooldownFill.style.backgroundColor = colors.actionBarCooldownOverlay;
            colorsApplied = true;
        }

        void UpdateState()
        {
            ApplyColors();

            // Until a skill and a valid caster object are both present, the slot shows no reason,
            // no visual and no cooldown.
            if (skill == null || caster == null || caster.Object == null || !caster.Object.IsValid)
            {
                ShowReason(SlotReason.None);
                ShowVisual(SlotVisual.None);
                ShowCooldown(0f, 0f);
                return;
            }

            // Refusal policy is owned by SlotReasons.Decide; a locked skill refuses as Locked.
            bool unlocked = SkillUnlocks.IsUnlocked(skill, caster.perksDict);
            SlotReason refusal = unlocked ? skill.RefuseReason(caster) : SlotReason.Locked;
            SlotReason reason = SlotReasons.Decide(unlocked, skill.MissingResource(caster), refusal);
            // Toggle state is read only for a player caster in an action-bar slot; any other
            // combination counts as not toggled.
            bool toggled = slotInfo != null && caster is UnitPlayer casterPlayer && casterPlayer.IsSlotToggleActive(ToggleSlot(slotInfo));
            float progress = caster.CooldownProgress(skill);
            ShowReason(reason);
            ShowVisual(VisualFor(reason, toggled, progress > 0f));
            float remaining = caster.CooldownRemaining(skill);
            // Remaining seconds are passed even when the sweep is zeroed; ShowCooldown then hides
            // the text anyway.
            ShowCooldown(CooldownShown(Visual, progress), remaining);
        }

        // Cooldown sweep and resource readiness poll on a light interval, only while attached to a panel.
        const long STATE_TICK_INTERVAL_MS = 50;

        // Flat toggle-state index: eight slots per action bar.
        static int ToggleSlot(ActionBarSlotInfo _info)
        {
            // For example, bar 2, slot 3 maps to 2 * 8 + 3 = 19. Indices stay distinct only while
            // slotIndex is 0..7.
            return (int)_info.actionBarID * 8 + _info.slotIndex;
        }

        object GenDraggableData()
        {
            return slotInfo != null ? (object)slotInfo : skill;
        }

        /// <summary>
        /// Adapter that lets the parameterless builder serve as the Draggable's drag-visual
        /// callback.
        /// </summary>
        VisualElement GenerateDragElement(Draggable _parent) => GenerateDragElement();

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Drag hooks live only while the element is on a panel; detaching removes them.
            icon.onDragStart += CheckDraggable;
            icon.onCreateDragVisual += GenerateDragElement;
            stateTicker.Resume();
            if (skill != null)
            {
                // Removing first prevents a double subscription when the Skill setter already
                // subscribed before attach.
                skill.onUpdate -= OnSkillUpdate;
                skill.onUpdate += OnSkillUpdate;
            }
        }
        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            icon.onDragStart -= CheckDraggable;
            icon.onCreateDragVisual -= GenerateDragElement;
            stateTicker.Pause();
            if (skill != null) skill.onUpdate -= OnSkillUpdate;
        }

        public SkillIcon()
        {
            // The UXML supplies the child elements queried below, so the element must be built
            // from this asset.
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Skill/SkillIcon/SkillIcon");
            uxml.CloneTree(this);

            icon = this.Q<Draggable>("Icon");
            glyphs = this.Q<GlyphStrip>("Glyphs");
            resourceTick = this.Q<VisualElement>("ResourceTick");
            reasonBadge = this.Q<VisualElement>("ReasonBadge");
            reasonGlyph = this.Q<ReasonGlyph>("ReasonGlyph");
            cooldownFill = this.Q<VisualElement>("CooldownFill");
            cooldownText = this.Q<UnityEngine.UIElements.Label>("CooldownText");

            stateTicker = schedule.Execute(UpdateState).Every(STATE_TICK_INTERVAL_MS);
            // The poll starts paused; it runs only after OnAttachToPanel resumes it.
            stateTicker.Pause();

            // With no skill yet, this shows the cleared state.
            UpdateControl();
            UI_Tooltip.RegisterTooltip(icon, ShowTooltip);

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            icon.RegisterCallback<ClickEvent>(OnClick);
        }
    }
}
