/*
 * Wraps an integer slider from a loaded template, exposing its value, its range and its fill, and
 * reporting value changes through onValueChanged.
 */
using System;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class Slider : VisualElement
    {
        private SliderInt slider;

        public Action<int> onValueChanged;

        public int Value
        {
            get => slider.value;
            // Unlike FormToggle, assigning Value goes through the slider's notifying setter, so a
            // changed value also raises onValueChanged.
            set => slider.value = value;
        }

        public int LowValue
        {
            get => slider.lowValue;
            set => slider.lowValue = value;
        }

        public int HighValue
        {
            get => slider.highValue;
            set => slider.highValue = value;
        }

        [UxmlAttribute]
        public bool Fill
        {
            get => slider.fill;
            set => slider.fill = value;
        }
        
        public Slider()
        {
            var visualTree = UnityEngine.Resources.Load<VisualTreeAsset>("2D/UI/Components/Base/Slider/Slider");
            visualTree.CloneTree(this);

            slider = this.Q<SliderInt>("Slider");
            slider.RegisterValueChangedCallback(OnSliderChanged);
        }

        private void OnSliderChanged(ChangeEvent<int> evt)
        {
            onValueChanged?.Invoke(slider.value);
        }
    }
}
