/*
 * Wraps a toggle whose text is the translation of a label key, falling back to the key itself. The
 * text is refreshed whenever a language loads while the element is attached to a panel. User
 * changes to the toggle are forwarded through onValueChanged.
 */
using System;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class FormToggle : VisualElement
    {
        private readonly Toggle toggle;

        public event Action<bool> onValueChanged;

        [UxmlAttribute("Label")]
        public string LabelKey
        {
            get => key;
            set
            {
                key = value;
                UpdateControl();
            }
        }

        public bool Value
        {
            get => toggle.value;
            // Setting Value in code does not raise onValueChanged; only changes made through the
            // toggle itself do.
            set => toggle.SetValueWithoutNotify(value);
        }

        public VisualElement FocusTarget => toggle;

        private string key = "";


        public FormToggle()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Base/FormToggle/FormToggle");
            visualTree.CloneTree(this);

            toggle = this.Q<Toggle>("Toggle");
            toggle.RegisterValueChangedCallback(_event => onValueChanged?.Invoke(_event.newValue));

            UpdateControl();

            RegisterCallback<AttachToPanelEvent>(_ => Labels.onLanguageLoaded += UpdateControl);
            RegisterCallback<DetachFromPanelEvent>(_ => Labels.onLanguageLoaded -= UpdateControl);
        }

        private void UpdateControl()
        {
            // Returns early if the template had no element named Toggle.
            if (toggle == null)
            {
                return;
            }

            toggle.text = LabelManager.Instance?.GetLabel(key, null, key) ?? key;
        }
    }
}
