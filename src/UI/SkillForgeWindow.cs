/*
 * Edits the slot levels of one skill chosen from the player's skills of a single definition, and
 * adds, trashes and saves such skills. Changing Player, SkillDefinition or SelectedSkill first
 * flushes any staged save. The window then rebuilds through UpdateControl or RebuildSlots, which
 * recreate a slider for each slot the forge may show. Slider changes apply to the skill at once
 * and are only marked on a debouncer that SaveNow later writes out. Drop, click and selection
 * handlers are wired on AttachToPanelEvent and removed on DetachFromPanelEvent.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillForgeWindow : VisualElement, UIWindow
    {
        VisualElement slots;
        Window window;
        SkillList skillList;
        DragTarget trash;
        DragTarget editSlot;
        Button add;

        SkillDescriptionBox useInfo;
        SkillDescriptionBox effectInfo;
        SkillDescriptionBox damageInfo;
        VisualElement info;

        [UxmlAttribute]
        public bool ShowWindow
        {
            get => window.ShowWindow;
            set
            {
                // wasShowing is true only when a shown window is being hidden. Only then is the
                // staged save flushed and the player's bars refreshed; showing the window, or
                // hiding one that is already hidden, does neither.
                bool wasShowing = window.ShowWindow && !value;
                window.ShowWindow = value;
                if (!wasShowing) return;
                FlushPendingSave();
                if (player != null) player.BarsUpdated();
            }
        }

        public UnitPlayer Player
        {
            get => player;
            set
            {
                if (player == value) return;

                // Never strand an unsaved edit against the wrong player when the window is retargeted.
                FlushPendingSave();
                // SaveNow reads this field when it runs, so the flush above must happen while the
                // old player is still assigned.
                player = value;

                UpdateControl();
            }
        }
        UnitPlayer player;

        public SkillDefinition SkillDefinition
        {
            get => skillDefinition;
            set
            {
                if (skillDefinition == value) return;

                FlushPendingSave();
                skillDefinition = value;
                // A skill of the old definition cannot stay selected. UpdateControl then refilters
                // the list to the new definition and hides the slot and info areas.
                selected = null;

                UpdateControl();
            }
        }
        SkillDefinition skillDefinition;

        public Skill SelectedSkill
        {
            get => selected;
            set
            {
                if (selected == value) return;

                // An unsaved edit of the previous selection has to be saved before the new
                // selection is loaded.
                FlushPendingSave();

                selected = value;
                skillList.SelectedSkill = selected;
                RebuildSlots();
            }
        }
        Skill selected;

        /// <summary>
        /// Set while RebuildSlots loads stored levels into the sliders, so OnSlotValueChanged
        /// ignores any change notice that loading raises instead of recording it as an edit.
        /// </summary>
        bool preventSkillEdit;

        // Edits apply at once and coalesce into one save once the player pauses; the flush runs on a
        // scheduled tick and on panel detach, selection change, close and quit.
        readonly SaveDebouncer pendingSave = new SaveDebouncer(0.5, null);

        public event Action onClose { add => window.onClose += value; remove => window.onClose -= value; }

        public SkillForgeWindow()
        {
            UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Windows/SkillForgeWindow/SkillForgeWindow").CloneTree(this);

            window = this.Q<Window>("Window");

            slots = this.Q<VisualElement>("Slots");
            skillList = this.Q<SkillList>("SkillList");
            trash = this.Q<DragTarget>("Trash");
            editSlot = this.Q<DragTarget>("EditSlot");
            add = this.Q<Button>("Add");

            useInfo = this.Q<SkillDescriptionBox>("InfoUse");
            effectInfo = this.Q<SkillDescriptionBox>("InfoEffect");
            damageInfo = this.Q<SkillDescriptionBox>("InfoDamage");
            info = this.Q<VisualElement>("Info");

            UpdateControl();

            // Gives the debouncer a chance every 100 ms to write a staged edit.
            schedule.Execute(() => pendingSave.TryFlush(SaveNow)).Every(100);

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        public void Refresh() => RebuildSlots();

        public void Close() => window.Close();

        List<SkillSlotSlider> slotControls = new List<SkillSlotSlider>();

        void UpdateControl()
        {
            // This is null when there is no player or skill list, which OnAddClicked treats as
            // nothing to add to; otherwise it is a new list filtered to this definition.
            skillList.Skills = player?.skills?.FindAll(s => s.definition == skillDefinition);

            slots.visible = selected != null;
            info.visible = selected != null;
            slots.Clear();
            slotControls.Clear();

            foreach (SkillParameter parameter in skillDefinition?.slotParameters ?? new List<SkillParameter>())
            {
                // Slots hidden for this player's perks get no slider, so OnSlotValueChanged only
                // carries their stored levels over.
                if (!Visibility.ShowsInForge(parameter, player?.perksDict)) continue;

                SkillSlotSlider slider = new SkillSlotSlider();
                slots.Add(slider);
                slider.Player = player;
                slider.SkillParameter = parameter;
                slider.Skill = selected;
                slider.onValueChanged += OnSlotValueChanged;
                slotControls.Add(slider);
            }

            // The area collapses only when a skill is selected but none of its slots is shown,
            // e.g. a selection whose three parameters are all filtered out. With no selection it
            // stays in layout but invisible.
            slots.style.display = slotControls.Count > 0 || selected == null ? DisplayStyle.Flex : DisplayStyle.None;

            UpdateInfo();
        }

        public bool ShowSkill(Skill _skill)
        {
            if (_skill?.definition == null || player == null) return false;
            if (!SkillUnlocks.IsUnlocked(_skill, player.perksDict)) return false;

            // The definition is set first because its setter clears the selection, and the other
            // order would wipe the chosen skill. When the definition is unchanged, that setter
            // returns early and only the selection moves.
            SkillDefinition = _skill.definition;
            SelectedSkill = _skill;
            return true;
        }

        void RebuildSlots()
        {
            preventSkillEdit = true;
            UpdateControl();
            foreach (SkillSlotSlider slider in slotControls)
                slider.Value = selected?.slotLevels != null && selected.slotLevels.TryGetValue(slider.SkillParameter.slot, out int level) ? level : slider.SkillParameter.defaultLevel;

            // Conflicts are refreshed in a second pass, once every slider holds its loaded value.
            foreach (SkillSlotSlider slider in slotControls)
                slider.RefreshConflict();
            preventSkillEdit = false;
        }

        void UpdateInfo()
        {
            useInfo.Clear();
            effectInfo.Clear();
            damageInfo.Clear();

            if (selected != null)
            {
                SkillDescriptionData data = selected.GenerateDescriptionData();
                useInfo.SkillDescriptionData = data.useInfo;
                effectInfo.SkillDescriptionData = data.effectInfo;
                damageInfo.SkillDescriptionData = data.damageInfo;
            }
        }

        void OnDragEnter(DragTarget target, Draggable item)
        {
            if (item.draggableType == "Skill")
            {
                if (item.draggableData is Skill skill)
                {
                    // The trash highlights any skill, but the edit slot highlights only unlocked
                    // ones; with no player, null perks are passed to the unlock check.
                    if (target == editSlot && !SkillUnlocks.IsUnlocked(skill, player?.perksDict)) return;
                    target.AddToClassList("skillForgeWindow_hover");
                    return;
                }
            }
            if (item.draggableType == "ActionBarSlot")
            {
                if (item.draggableData is ActionBarSlotInfo info)
                {
                    // Action bar slots can only be dropped on the edit slot.
                    if (target != editSlot) return;
                    if (!SkillUnlocks.IsUnlocked(info.skill, player?.perksDict)) return;
                    target.AddToClassList("skillForgeWindow_hover");
                }
            }
        }

        void OnDragLeave(DragTarget target, Draggable item)
        {
            target.RemoveFromClassList("skillForgeWindow_hover");
        }

        void OnDropTrash(DragTarget target, Draggable item)
        {
            // Removal lands in the player's skill list and the saved data at once, so a
            // still-staged level edit must be saved first.
            FlushPendingSave();
            target.RemoveFromClassList("skillForgeWindow_hover");
            // Only skill items are removed; an action bar slot dropped here only loses its
            // highlight.
            if (item.draggableType == "Skill")
            {
                if (item.draggableData is Skill skill)
                {
                    player.skills.Remove(skill);
                    // Clearing through the setter empties the slot area. The RebuildSlots call
                    // below then refilters player.skills, so the list no longer shows the trashed
                    // skill.
                    if (SelectedSkill == skill) SelectedSkill = null;

                    player.RemoveSkill(skill);
                    GameModeManager.Instance.SafePlayerData();
                    RebuildSlots();
                }
            }
        }

        void OnDropEdit(DragTarget target, Draggable item)
        {
            target.RemoveFromClassList("skillForgeWindow_hover");
            if (item.draggableType == "Skill")
            {
                if (item.draggableData is Skill skill)
                {
                    if (!SkillUnlocks.IsUnlocked(skill, player.perksDict)) return;
                    // ShowSkill switches the definition if needed and selects this skill, flushing
                    // any staged edit first.
                    ShowSkill(skill);
                }
                return;
            }
            if (item.draggableType == "ActionBarSlot")
            {
                if (item.draggableData is ActionBarSlotInfo info)
                {
                    if (!SkillUnlocks.IsUnlocked(info.skill, player.perksDict)) return;
                    ShowSkill(info.skill);
                }
            }
        }

        void OnAddClicked()
        {
            if (skillDefinition == null || player == null || skillList.Skills == null) return;
            if (!SkillUnlocks.IsUnlocked(skillDefinition, player.perksDict)) return;
            // Selecting rebuilds the list from player.skills before AddSkill runs, which is why
            // the new skill is appended to skillList.Skills by hand below.
            SelectedSkill = skillDefinition.CreateDefaultSkill(player.perksDict);
            player.AddSkill(SelectedSkill);

            GameModeManager.Instance.SafePlayerData();

            skillList.Skills.Add(SelectedSkill);
            skillList.Refresh();
        }

        void OnSlotValueChanged(SkillParameter _parameter, int _level)
        {
            if (selected == null || preventSkillEdit) return;

            // Copying the stored levels keeps slots without a visible slider at their stored
            // values, and each visible slider then overwrites its own slot. For example, stored
            // {1:2, 4:1} with the slot-1 slider at 3 gives {1:3, 4:1}.
            Dictionary<int, int> next = new Dictionary<int, int>(selected.slotLevels);
            foreach (SkillSlotSlider slider in slotControls)
                next[slider.SkillParameter.slot] = slider.Value;

            // Locked slots cannot be changed, so pin any locked slot back to its stored level.
            selected.definition.PinLockedSlots(player.perksDict, next);

            // A rejected edit marks nothing for saving and leaves the info boxes unrefreshed.
            if (!selected.Edit(player.perksDict, next)) return;

            // The edit holds in memory at once; the save is coalesced.
            pendingSave.Mark();

            UpdateInfo();

            foreach (SkillSlotSlider slider in slotControls)
                slider.RefreshConflict();
        }

        void OnCloseSkillForge()
        {
            FlushPendingSave();
            if (player != null) player.BarsUpdated();
        }

        // Writes coalesced edit state through the shared save.
        void FlushPendingSave() => pendingSave.Flush(SaveNow);

        bool SaveNow()
        {
            // Without a GameModeManager, the debouncer is told that the save failed.
            if (GameModeManager.Instance == null) return false;
            bool saved = GameModeManager.Instance.SavePlayerData(player);
            return saved;
        }

        void OnSkillSelected(Skill _skill)
        {
            // Going through the setter makes a list click flush the previous edit and reload the
            // sliders.
            SelectedSkill = _skill;
        }

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Each subscription here is undone in OnDetachFromPanel. The quit hook flushes a
            // staged edit if the application exits while the window is attached.
            UnityEngine.Application.quitting += FlushPendingSave;
            onClose += OnCloseSkillForge;
            trash.onDragEnter += OnDragEnter;
            trash.onDragLeave += OnDragLeave;
            trash.onDrop += OnDropTrash;

            editSlot.onDragEnter += OnDragEnter;
            editSlot.onDragLeave += OnDragLeave;
            editSlot.onDrop += OnDropEdit;

            add.clicked += OnAddClicked;

            skillList.onEmptyClicked += OnAddClicked;
            skillList.onSkillSelected += OnSkillSelected;
        }

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Flushing before unhooking, while player is still set, keeps a staged edit from being
            // lost when the window leaves the panel.
            FlushPendingSave();
            UnityEngine.Application.quitting -= FlushPendingSave;
            onClose -= OnCloseSkillForge;
            trash.onDragEnter -= OnDragEnter;
            trash.onDragLeave -= OnDragLeave;
            trash.onDrop -= OnDropTrash;
            editSlot.onDragEnter -= OnDragEnter;
            editSlot.onDragLeave -= OnDragLeave;
            editSlot.onDrop -= OnDropEdit;

            add.clicked -= OnAddClicked;

            skillList.onEmptyClicked -= OnAddClicked;
            skillList.onSkillSelected -= OnSkillSelected;
        }

    }
}
