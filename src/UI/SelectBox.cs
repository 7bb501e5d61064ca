/*
 * A dropdown that keeps the caller's choice strings and shows a translated copy of them. The copy
 * is rebuilt when the choices or the translate flag change, and on each language load while
 * attached to a panel. Selection changes are reported as an index, so callers never see the
 * translated text.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class SelectBox : VisualElement
    {
        private DropdownField select;

        /// <summary>
        /// Untranslated source strings. choicesTranslated holds what the dropdown actually
        /// displays, in the same order.
        /// </summary>
        private List<string> choices = new List<string>();
        private List<string> choicesTranslated = new List<string>();
        private bool translate = true;

        public event Action<int> onValueChanged;

        public List<string> Choices
        {
            get => choices;
            set
            {
                choices = value;
                UpdateControl();
            }
        }

        public int Index
        {
            get => select.index;
            set => select.index = value;
        }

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

		public SelectBox()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Base/SelectBox/SelectBox");
            visualTree.CloneTree(this);

            select = this.Q<DropdownField>("SelectBox");

            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            select.RegisterValueChangedCallback(OnValueChanged);
        }

        private void OnAttachToPanel(AttachToPanelEvent evt)
        {
            Labels.onLanguageLoaded += UpdateControl;
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Labels.onLanguageLoaded -= UpdateControl;
        }

        private void OnValueChanged(ChangeEvent<string> evt)
        {
            onValueChanged?.Invoke(select.index);
        }

        private void UpdateControl()
        {
            if (choices == null)
            {
                return;
            }

            // The index is read before the choices are replaced and then restored without
            // notification. A language reload therefore keeps the selection without firing
            // onValueChanged; for example, index 2 shows the new translation of choices[2]. An
            // index of -1, or one past the end of the new list, is not restored.
            int index = select.index;

            if (translate)
            {
				choicesTranslated = choices.ConvertAll(label => LabelManager.Instance?.GetLabel(label, null, label) ?? label);
			}
			else
            {
                choicesTranslated = new List<string>(choices);
            }

            select.choices = choicesTranslated;
            if (index >= 0 && index < choicesTranslated.Count)
            {
                select.SetValueWithoutNotify(choicesTranslated[index]);
            }
        }
    }
}
