/*
 * Shows progress toward a maximum as a fill whose width is Current's share of MaxValue, with a
 * label showing that percentage or MAX.
 */
using EvraRex;
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class XPBar : VisualElement
    {
        static readonly Color FallbackColor = new Color(0, 0.6f, 1);

        int maxValue = 100;
        int current = 25;
        bool showText = true;
        VisualElement fill;
        UnityEngine.UIElements.Label text;

        [UxmlAttribute]
        public int MaxValue
        {
            get => maxValue;
            // Lowering the maximum clamps current again, so Current 80 becomes 50 when MaxValue is
            // set to 50.
            set { maxValue = value; current = Math.Clamp(current, 0, maxValue); UpdateControl(); }
        }

        [UxmlAttribute]
        public int Current
        {
            get => current;
            set { current = Math.Clamp(value, 0, maxValue); UpdateControl(); }
        }

        [UxmlAttribute]
        public bool ShowText
        {
            get => showText;
            set { showText = value; UpdateControl(); }
        }

        public XPBar()
        {
            VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/XPBar/XPBar");

            uxml.CloneTree(this);

            fill = this.Q<VisualElement>("Fill");
            text = this.Q<UnityEngine.UIElements.Label>("Text");
            UpdateControl();
        }

        void UpdateControl()
        {
            // Current 25 of 100 gives 0.25 and a 25% fill width. The xp colour from ColorManager
            // is used when an instance exists; otherwise the fixed fallback applies.
            float percentage = Mathf.Clamp01((float)current / maxValue);
            fill.style.width = Length.Percent(percentage * 100);
            fill.style.backgroundColor = ColorManager.Instance?.xp ?? FallbackColor;

            // MAX appears only on exact equality; anything below it shows the percentage formatted
            // to one place.
            text.text = maxValue == current ? "MAX" : $"{Format.FloatToString(percentage * 100, 1)}%";
            text.style.display = showText ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
