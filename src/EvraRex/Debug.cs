/*
 * Helpers that wrap log text in rich-text color tags. Hex colors are given without the leading #,
 * because Colorize adds it. The chronicle extension exposes the same wrapping as a string method.
 */
using UnityEngine;

namespace EvraRex
{
    public class Debug
    {
        public static string red = "FF6F6F";
        public static string green = "58FF92";
        public static string blue = "5EB7FF";
        public static string yellow = "FF9F45";
        public static Color white = new Color(1, 1, 1);
        public static string Api => Colorize("[API]", green);

        public static string Colorize(string _message, Color _color)
        {
            // ToHtmlStringRGB drops alpha: for example, white gives FFFFFF and the tag
            // <color=#FFFFFF>.
            return Colorize(_message, ColorUtility.ToHtmlStringRGB(_color));
        }

        public static string Colorize(string _message, string _hexColor)
        {
            return $"<color=#{_hexColor}>{_message}</color>";
        }

        public static void Log(string _message)
        {
            UnityEngine.Debug.Log(_message);
        }

        public static void LogError(string _message)
        {
            // Errors are always colored red, while Log passes its text through unchanged.
            UnityEngine.Debug.LogError(Colorize(_message, red));
        }
    }
}

namespace chronicle
{
    public static class DebugExtensions
    {
        /// <summary>"[x]".Colorize(EvraRex.Debug.blue) is EvraRex.Debug.Colorize("[x]", EvraRex.Debug.blue).</summary>
        public static string Colorize(this string _message, string _hexColor)
        {
            return EvraRex.Debug.Colorize(_message, _hexColor);
        }
    }
}
