using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// One labelled row of color swatches (Figma 371:743): the manifest's
    /// <see cref="CustomizableColorPalette"/> rendered in document order, owning
    /// only its selected id. The palette carries no selected key, so the holder
    /// sets it through <see cref="SetValue"/> and hears user picks through
    /// <see cref="onSelect"/>.
    /// </summary>
    [UxmlElement]
    public partial class ColorSwatchRow : VisualElement
    {
        public const string SELECTED_CLASS = "colorSwatchRow_swatch--selected";

        private readonly Label title;
        private readonly VisualElement swatches;

        private CustomizableColorType type;
        private string value;

        /// <summary>Set by <see cref="Bind"/> — survives an empty palette.</summary>
        public CustomizableColorType Type => type;

        /// <summary>The selected palette color id.</summary>
        public string Value => value;

        public event System.Action<string> onSelect;

        /// <summary>
        /// Null while the palette has no colours, so callers must handle having nothing to focus.
        /// </summary>
        public VisualElement FocusTarget => swatches.childCount > 0 ? swatches[0] : null;

        public ColorSwatchRow()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/ColorSwatchRow/ColorSwatchRow")
                .CloneTree(this);
            AddToClassList("colorSwatchRow");

            title    = this.Q<Label>("Title");
            swatches = this.Q<VisualElement>("Swatches");
        }

        /// <summary>Fills the row from <paramref name="palette"/>: one small
        /// circle per entry in document order, each carrying its color id.</summary>
        public void Bind(CustomizableColorPalette palette)
        {
            type = palette.type;
            // The element name follows the colour type, so each type's row can be looked up on its
            // own.
            name = $"Colors_{palette.type}";
            title.LabelText = AppearanceLabels.ColorType(palette.type);

            // Rebinding replaces every swatch; the selected id lives in the value field, so it
            // survives.
            swatches.Clear();

            foreach (CustomizableColor color in palette.colors)
            {
                // The id is copied into a local so each click handler keeps its own swatch's id.
                string id = color.id;

                UnityEngine.UIElements.Button swatch = new UnityEngine.UIElements.Button { name = $"Swatch_{id}" };
                swatch.text = string.Empty;
                swatch.userData = id;
                swatch.AddToClassList("colorSwatchRow_swatch");
                // Alpha is forced to 1 so every swatch draws fully opaque whatever the palette
                // alpha says.
                swatch.style.backgroundColor = new Color(color.color.r, color.color.g, color.color.b, 1f);

                swatch.clicked += () =>
                {
                    AudioManager.PlayUISound(SfxManager.Instance?.menuSelect, 1f);
                    Select(id);
                };
                swatches.Add(swatch);
            }

            // The palette arrived after the selection survived a rebuild.
            SetValue(value);
        }

        /// <summary>Outlines the matching circle — and only it.</summary>
        public void SetValue(string id)
        {
            value = id;

            foreach (VisualElement swatch in swatches.Children())
            {
                // Exact string match; a null id outlines nothing and clears every circle.
                swatch.EnableInClassList(SELECTED_CLASS, (string) swatch.userData == id);
            }
        }

        /// <summary>A user pick: selects the circle and reports the id.</summary>
        public void Select(string id)
        {
            SetValue(id);
            // Raised even when the id is already selected, so every click reaches the holder.
            onSelect?.Invoke(id);
        }
    }
}
