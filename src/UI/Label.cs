/*
 * Shows a label text either translated through LabelManager or as given, and can uppercase it with
 * the invariant culture. Every setter, and each language load while attached to a panel, re-runs
 * UpdateControl, which writes the result into the inner label.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class Label : VisualElement
    {
        private UnityEngine.UIElements.Label lbl;

        private string label = "???";
        private bool translate = true;
        private bool uppercase;

        [UxmlAttribute("Label")]
        public string LabelText
        {
            get => label;
            set
            {
                label = value;
                UpdateControl();
            }
        }

        /// <summary>
        /// Unlike SetText, changing this does not change whether rich text is enabled.
        /// </summary>
        [UxmlAttribute("Translate")]
        public bool TranslateLabel
        {
            get => translate;
            set
            {
                translate = value;
                UpdateControl();
            }
        }

        [UxmlAttribute("Uppercase")]
        public bool Uppercase
        {
            get => uppercase;
            set
            {
                uppercase = value;
                UpdateControl();
            }
        }

        public Label()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Base/Label/Label");
            visualTree.CloneTree(this);

            lbl = this.Q<UnityEngine.UIElements.Label>("Label");

            UpdateControl();

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            Labels.onLanguageLoaded += UpdateControl;
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Labels.onLanguageLoaded -= UpdateControl;
        }

        public void SetText(UiText _text)
        {
            // A key means translated text with rich text enabled. A verbatim string turns rich
            // text off, so any markup in it shows as typed; for example, FromServer("<b>x</b>")
            // displays the tags. An empty UiText shows an empty string, untranslated.
            translate = _text.Key != null;
            label     = _text.Key ?? _text.Verbatim ?? "";
            if (lbl != null)
            {
                lbl.enableRichText = translate;
            }
            UpdateControl();
        }

        private void UpdateControl()
        {
            if (lbl == null)
            {
                return;
            }

            // If there is no LabelManager instance, or it returns null, the untranslated text is
            // shown.
            string translatedLabel = translate ? LabelManager.Instance?.GetLabel(label, null, label) ?? label : label;
            lbl.text = uppercase ? translatedLabel?.ToUpperInvariant() : translatedLabel;
        }
    }
}
