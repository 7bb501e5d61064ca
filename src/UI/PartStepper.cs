/*
 * Shows one customizable appearance part with previous and next buttons. The buttons do not change
 * the value themselves: they raise onStep with -1 or 1, and the owner answers by calling SetValue.
 * Bind should be called first, because it supplies the race, gender and type that UpdateValue
 * needs to look up the part's display name. While the element is attached to a panel, the value
 * text is redrawn each time a language finishes loading.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class PartStepper : VisualElement
    {
        public const string NONE_KEY = "menu.multiplayer.customize.none";

        readonly Label title;
        readonly Label valueLabel;
        readonly Button previous;
        readonly Button next;

        CustomizableRace race;
        CustomizableGender gender;
        CustomizablePartType type;

        string value;

        public CustomizablePartType Type => type;
        public string Value => value;

        /// <summary>
        /// When stepping is disabled the buttons cannot take focus, so focus goes to the value
        /// label, which SetStepEnabled makes focusable only in that case.
        /// </summary>
        public VisualElement FocusTarget => stepEnabled ? next.Q<UnityEngine.UIElements.Button>() : valueLabel;

        public event Action<int> onStep;

        bool stepEnabled = true;

        public PartStepper()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/PartStepper/PartStepper")
                     .CloneTree(this);
            AddToClassList("partStepper");

            title = this.Q<Label>("Title");
            valueLabel = this.Q<Label>("Value");
            previous = this.Q<Button>("Previous");
            next = this.Q<Button>("Next");

            previous.clicked += () => Step(-1);
            next.clicked += () => Step(1);

            // Subscribing on attach and unsubscribing on detach stops the static event from
            // calling or holding on to a stepper that has left the panel.
            RegisterCallback<AttachToPanelEvent>(_ => Labels.onLanguageLoaded += UpdateValue);
            RegisterCallback<DetachFromPanelEvent>(_ => Labels.onLanguageLoaded -= UpdateValue);
        }

        public void Bind(CustomizableRace _race, CustomizableGender _gender, CustomizablePartType _type)
        {
            race = _race;
            gender = _gender;
            type = _type;
            name = $"Part_{_type}";

            title.LabelText = AppearanceLabels.PartType(_type);
            UpdateValue();
        }

        public void SetValue(string _id)
        {
            value = _id;
            UpdateValue();
        }

        public void SetStepEnabled(bool _enabled)
        {
            stepEnabled = _enabled;
            previous.SetEnabled(_enabled);
            next.SetEnabled(_enabled);
            valueLabel.focusable = !_enabled;
        }

        public void Step(int _direction)
        {
            // Any negative direction becomes -1 and anything else, zero included, becomes 1. For
            // example, Step(-3) sends -1 and Step(0) sends 1.
            onStep?.Invoke(_direction < 0 ? -1 : 1);
        }

        void UpdateValue()
        {
            // A null value shows NONE_KEY with translation turned on. A set value shows the name
            // from AppearanceLabels with translation off.
            valueLabel.TranslateLabel = value == null;
            valueLabel.LabelText = value == null ? NONE_KEY : AppearanceLabels.PartName(race, gender, type, value);
        }
    }
}
