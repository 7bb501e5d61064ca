using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The weapon column's display, and its buff readout: a skill glyph sits beside the Attack value.
    /// </summary>
    [UxmlElement]
    public partial class WeaponView : VisualElement
    {
        public WeaponView()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/WeaponView/WeaponView").CloneTree(this);
            // If the cloned tree has no element named "Glyphs", this stays null and the glyph
            // calls below do nothing.
            glyphs = this.Q<GlyphStrip>("Glyphs");
        }

        private GlyphStrip glyphs;

        /// <summary>The Attack line reflects a skill's write: the glyph beside it.</summary>
        public void ShowBuff(Skill _buffSkill)
        {
            glyphs?.Show(_buffSkill);
        }

        /// <summary>Marks the view as empty. Also clears the glyph.</summary>
        public void ShowEmpty(bool _empty)
        {
            // The empty state is kept only as this USS class, and IsEmpty reads it back.
            EnableInClassList("weaponView--empty", _empty);
            // ShowEmpty(false) only removes the class. Any glyph that is already shown stays until
            // ShowBuff changes it.
            if (_empty)
            {
                glyphs?.Show(null);
            }
        }

        public bool IsEmpty => ClassListContains("weaponView--empty");

        [System.Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            /// <summary>
            /// UXML builds the element through the parameterless constructor, so the tree is loaded
            /// and the glyph strip is looked up here as well.
            /// </summary>
            public override object CreateInstance() => new WeaponView();
        }
    }
}
