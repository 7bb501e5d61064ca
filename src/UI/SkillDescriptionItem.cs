/*
 * Displays one description row with an optional icon, a text and a value, cloned from a UXML
 * template. Its properties are write-only and push values straight into the cloned elements.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillDescriptionItem : VisualElement
    {
        VisualElement icon;
        Label description;
        Label value;

        public string DescriptionText { set { description.LabelText = value; } }
        public string ValueText { set { this.value.LabelText = value; } }

        public Texture2D Icon
        {
            set {
                icon.style.backgroundImage = new StyleBackground(value);
                // A null texture collapses the icon, so the text moves into the freed space
                // instead of leaving a blank gap.
                icon.style.display = (value == null ? DisplayStyle.None : DisplayStyle.Flex);
            }
        }

        public SkillDescriptionItem()
        {
            VisualTreeAsset _template = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Skill/SkillDescriptionItem/SkillDescriptionItem");
            _template.CloneTree(this);

            icon = this.Q<VisualElement>("Icon");
            description = this.Q<Label>("Text");
            value = this.Q<Label>("Value");
        }

    }
}
