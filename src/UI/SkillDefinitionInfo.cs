/*
 * Shows one skill definition as an icon and a name, cloned from a UXML template loaded from
 * Resources. Assigning SkillDefinition or calling Refresh redraws both parts. The inner container
 * shows a tooltip built from the definition and raises onClick when clicked.
 */
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillDefinitionInfo : VisualElement
    {
        VisualElement container;
        VisualElement icon;
        Label skillName;

        SkillDefinition skillDefinition;
        public SkillDefinition SkillDefinition {
            get { return skillDefinition; }
            set {
                // Reassigning the same definition does nothing, so use Refresh to redraw after the
                // definition's data changes.
                if (skillDefinition == value) return;

                skillDefinition = value;
                UpdateControl();
            }
        }

        public event System.Action onClick;

        public SkillDefinitionInfo()
        {
            VisualTreeAsset _template = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Skill/SkillDefinitionInfo/SkillDefinitionInfo");
            // The queries below rely on the template's element names. If Resources.Load returns
            // null, construction throws here.
            _template.CloneTree(this);

            container = this.Q<VisualElement>("SkillDefinitionInfo");
            icon = this.Q<VisualElement>("Icon");
            skillName = this.Q<Label>("Name");

            UpdateControl();

            UI_Tooltip.RegisterTooltip(container, ShowTooltip);
            container.AddManipulator(new Clickable(() => onClick?.Invoke()));
        }

        private string ShowTooltip() {
            return skillDefinition?.GenerateTooltip();
        }

        public void Refresh()
        {
            UpdateControl();
        }

        private void UpdateControl()
        {
            icon.style.backgroundImage = new StyleBackground(skillDefinition?.icon);
            // With no definition, the icon background is cleared and the label falls back to
            // placeholder text.
            skillName.LabelText = skillDefinition?.name ?? "Skill Name";
        }
    }
}
