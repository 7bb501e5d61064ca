using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
    /// The circled symbol that stands for a forge slot, set in the face of a tile. Image
    /// only, and so pick invisible: its hover must fall through to the tile's own tooltip.
    /// A slot may name its own symbol, and the shared default applies otherwise.

    public class ForgeBadge : VisualElement {
        private readonly VisualElement icon;

        /// The symbol this badge is currently showing.
        public Texture2D Art => icon.style.backgroundImage.value.texture;

        public ForgeBadge() {
            name = "ForgeBadge";
            pickingMode = PickingMode.Ignore;
            AddToClassList("unlockCard_forgeBadge");

            icon = new VisualElement {
                name = "ForgeBadgeIcon",
                pickingMode = PickingMode.Ignore
            };
            icon.AddToClassList("unlockCard_forgeBadgeIcon");
            Add(icon);
        }

        /// Show _slotIcon, falling back to the manager's shared forge badge, which is what
        /// every slot without its own art shows.
        public void Show(Texture2D _slotIcon) {
            // Slot art wins; otherwise the shared badge, or no image when the icon manager is
            // absent.
            var _art = _slotIcon != null ? _slotIcon : IconManager.Exists ? IconManager.Instance.ui?.forgeBadge : null;
            icon.style.backgroundImage = _art != null ? new StyleBackground(_art) : new StyleBackground(StyleKeyword.None);
        }

        /// Drop whatever was shown: the next node may show a different slot, or none.
        public void ClearArt() {
            icon.style.backgroundImage = new StyleBackground(StyleKeyword.None);
        }
    }
}
