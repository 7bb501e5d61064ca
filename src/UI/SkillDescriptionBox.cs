/*
 * Builds a titled list of description rows from a data list, using a CategoryBox cloned from a
 * UXML template. Each time the data is assigned, existing rows are removed and one
 * SkillDescriptionItem is built per entry. Children added to this element go into the CategoryBox.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SkillDescriptionBox : VisualElement
    {
        CategoryBox container;
        [UxmlAttribute] public string NameLabel { get { return container.LabelText; } set { container.LabelText = value; } }

        public List<SkillDescriptionDataEntry> SkillDescriptionData
        {
            set {
                container.Clear();
                // Both a null list and an empty list hide the whole box. Rows are cleared first,
                // so old entries never stay visible.
                style.display = ((value == null || value.Count <= 0) ? DisplayStyle.None : DisplayStyle.Flex);

                if (value == null)
                    return;
                
                value.ForEach(i => {
                    SkillDescriptionItem _control = new SkillDescriptionItem();

                    _control.DescriptionText = i.description;
                    _control.ValueText = i.value;
                    _control.Icon = i.icon;

                    container.Add(_control);
                });
            }
        }
        
        /// <summary>
        /// Because Add and Clear now go to the container, the template must be cloned before the
        /// container is set in the constructor.
        /// </summary>
        public override VisualElement contentContainer
        {
            get { return container; }
        }

        public SkillDescriptionBox()
        {
            VisualTreeAsset _template = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Skill/SkillDescriptionBox/SkillDescriptionBox");
            _template.CloneTree(this);

            container = this.Q<CategoryBox>("SkillDescriptionBox");
        }
    }
}
