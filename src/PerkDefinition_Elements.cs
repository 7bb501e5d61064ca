/*
 * A perk definition whose level values are element types stored as floats. Each value is turned
 * into the element's name, an icon chosen by the element's group, and the element's color.
 * TranslateLevelList joins one colored line per level up to the given level.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    public class PerkDefinition_Elements : PerkDefinition
    {
        public PerkDefinition_Elements(int _id, Category _category, string _name, string _description, string _gainDescription, string _curDescription, Texture2D _icon, List<PerkLevelInfo> _levelInfos) : base(_id, _category, _name, _description, _gainDescription, _curDescription, null, _icon, _levelInfos)
        {
        }

        public override string TranslateValue(float _value)
        {
            // The float is truncated to an int before the cast, so a value of 2.9 names element 2.
            return ElementProperties.GetName((ElementType)(int)_value);
        }

        public override Texture2D TranslateValueIcon(float _value)
        {
            ElementProperties element = ElementProperties.GetElement((ElementType)(int)_value);
            // Returns null for an unknown element or a missing IconManager; groups without a slot
            // below also give null.
            if (element == null || IconManager.Instance == null) return null;

            IconManager.IconManager_Slots_Material slots = IconManager.Instance.slots.material;
            switch (element.group)
            {
                case ElementGroup.Gas: return slots.gas;
                case ElementGroup.Liquid: return slots.liquid;
                case ElementGroup.Metal: return slots.metal;
                case ElementGroup.Acid: return slots.acid;
                case ElementGroup.Radioactive: return slots.radioactive;
                default: return null;
            }
        }

        public override Color TranslateValueColor(float _value)
        {
            ElementProperties element = ElementProperties.GetElement((ElementType)(int)_value);
            // Unknown elements fall back to white.
            if (element == null) return Color.white;

            return element.color;
        }

        public override string TranslateLevelList(int _level)
        {
            List<string> result = new List<string>();
            // Levels count from 1 up to and including _level, so zero or a negative level yields
            // an empty string.
            for (int i = 1; i <= _level; i++)
            {
                result.Add("- " + ColorManager.ColorizeString(TranslateValue(GetValue(i)), ColorManager.Instance.tooltipInfo2));
            }
            return string.Join("\n", result);
        }
    }
}
