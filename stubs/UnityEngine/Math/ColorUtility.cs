// Stand-in for Unity's ColorUtility: hex strings for colors (only ToHtmlStringRGB is called).
using System.Globalization;

namespace UnityEngine {
    public static class ColorUtility {
        // "RRGGBB" in upper-case hex, each channel rounded and clamped to 0..255.
        public static string ToHtmlStringRGB(Color color) {
            int r = Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", r, g, b);
        }
    }
}
