/*
 * A labelled container: it clones its layout, routes the LabelText attribute to the inner Label,
 * and sends added children into the Content element.
 */
namespace chronicle.UI
{
    using UnityEngine;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class CategoryBox : VisualElement
    {
        Label label;
        VisualElement content;

        [UxmlAttribute]
        public string LabelText
        {
            get => label.LabelText;
            set => label.LabelText = value;
        }
        public override VisualElement contentContainer => content;

        public CategoryBox()
        {
            var visualTree = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Category/CategoryBox/CategoryBox");
            visualTree.CloneTree(this);

            label = this.Q<Label>("Label");
            content = this.Q<VisualElement>("Content");
        }
    }
}
