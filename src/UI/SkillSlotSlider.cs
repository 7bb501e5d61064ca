/*
 * Edits one SkillParameter level for a player with an integer slider, showing its icon, name,
 * value, lock state and a conflict marker. UpdateControl does nothing until both the parameter and
 * the player's perksDict exist. A locked parameter pins the slider to defaultLevel and lists its
 * unmet unlock conditions. An unlocked one takes its bounds from GetLevelBounds. Slider moves
 * reach onValueChanged only while the element is attached to a panel, and the conflict marker is
 * recomputed after each UpdateControl and on each Skill change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillSlotSlider : VisualElement
    {
        VisualElement icon;
        Label perkName;
        Label value;
        Slider slider;
        Label lockLabel;
        Label conflictLabel;

        SkillParameter skillParameter;
        UnitPlayer player;
        Skill skill;

        public SkillParameter SkillParameter
        {
            get => skillParameter;
            set
            {
                if (skillParameter == value) return;
                skillParameter = value;
                UpdateControl();
            }
        }

        public int Value
        {
            get => slider.Value;
            set
            {
                slider.Value = value;
                // The label reads back slider.Value rather than the argument, so it shows whatever
                // the slider kept.
                this.value.LabelText = slider.Value.ToString();
            }
        }

        public UnitPlayer Player
        {
            get => player;
            set
            {
                if (player == value) return;
                player = value;
                UpdateControl();
            }
        }

        public Skill Skill
        {
            get => skill;
            set
            {
                if (skill == value) return;
                skill = value;
                // Skill affects only the conflict marker, so nothing else needs a redraw.
                RefreshConflict();
            }
        }

        public event Action<SkillParameter, int> onValueChanged;

        /// <summary>
        /// The slider subscription exists only while the element is on a panel, so a detached
        /// slider raises no onValueChanged.
        /// </summary>
        void OnAttachToPanel(AttachToPanelEvent evt) => slider.onValueChanged += OnSliderChanged;
        void OnDetachFromPanel(DetachFromPanelEvent evt) => slider.onValueChanged -= OnSliderChanged;

        string ShowTooltip()
        {
            if (player == null) return null;
            return skillParameter?.GenerateTooltipText(player.perksDict);
        }

        public void Refresh() => UpdateControl();

        // Marks the slot and shows the conflict text when the skill's natural split would skip this slot.
        public void RefreshConflict()
        {
            // Stays 0 when the check is skipped. A conflict needs both a skill and a parameter,
            // but a null perksDict is still passed through.
            float naturalWeight = 0f;
            bool conflicts = skill != null && skillParameter != null
                && skill.SlotConflicts(skillParameter.slot, player?.perksDict, out naturalWeight);
            EnableInClassList("skillSlotSlider--conflict", conflicts);
            // Works even when the UXML has no Conflict label.
            if (conflictLabel != null)
                conflictLabel.LabelText = conflicts ? skill.SlotConflictText(naturalWeight) : "";
        }

        void UpdateControl()
        {
            if (skillParameter == null) return;

            var perksDict = player?.perksDict;
            // Returns before touching any child, so the previous display stays as it was.
            if (perksDict == null) return;

            // Only the first of the parameter's icons is shown.
            icon.style.backgroundImage = skillParameter.GetParameterIcons(perksDict)[0];
            perkName.LabelText = skillParameter.GetParameterName(perksDict);

            bool locked = !skillParameter.IsUnlocked(perksDict);
            EnableInClassList("skillSlotSlider--locked", locked);
            slider.SetEnabled(!locked);

            if (locked)
            {
                // Low and high are both set to defaultLevel, so a locked slider can show only that
                // value, e.g. defaultLevel 2 gives a range of 2..2.
                slider.LowValue = skillParameter.defaultLevel;
                slider.HighValue = skillParameter.defaultLevel;
                lockLabel.LabelText = LabelManager.Translate("general.skill.slotLocked", new Dictionary<string, string>
                {
                    { "conditions", DescribeUnmet(perksDict) },
                });
            }
            else
            {
                skillParameter.GetLevelBounds(perksDict, out int low, out int high);
                slider.LowValue = low;
                slider.HighValue = high;
            }

            // Read after the bounds change so the label matches the slider's current value.
            value.LabelText = slider.Value.ToString();
            RefreshConflict();
        }

        // Unmet unlock conditions, comma-separated.
        string DescribeUnmet(Dictionary<int, PerkState> _perksDict)
        {
            ConditionContext context = ConditionContext.ForPerks(_perksDict);
            List<string> unmet = new List<string>();
            foreach (UnlockCondition condition in skillParameter.unlockConditions)
                if (!condition.IsMet(in context)) unmet.Add(condition.Describe());
            // Empty when every condition is met.
            return string.Join(", ", unmet);
        }

        void OnSliderChanged(int _value)
        {
            value.LabelText = _value.ToString();
            // Sends the parameter with the value so one listener can serve many sliders.
            onValueChanged?.Invoke(skillParameter, _value);
        }

        public SkillSlotSlider()
        {
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Skill/SkillSlotSlider/SkillSlotSlider");
            uxml.CloneTree(this);

            icon = this.Q<VisualElement>("Icon");
            perkName = this.Q<Label>("Name");
            value = this.Q<Label>("Value");
            slider = this.Q<Slider>("Slider");
            lockLabel = this.Q<Label>("Lock");
            conflictLabel = this.Q<Label>("Conflict");

            // The parameter is still null here, so this returns at once; the real fill happens
            // when SkillParameter and Player are set.
            UpdateControl();
            UI_Tooltip.RegisterTooltip(icon, ShowTooltip);

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
    }
}
