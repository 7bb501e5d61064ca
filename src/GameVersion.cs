/*
 * Compares a required version with the build's own, ignoring surrounding whitespace; a blank
 * requirement always matches.
 */
namespace chronicle
{
    using UnityEngine;

    public static class GameVersion
    {
        public static string Own => Application.version;

        public static bool Matches(string _required, string _own)
        {
            if (string.IsNullOrWhiteSpace(_required)) return true;
            return string.Equals(_required.Trim(), (_own ?? "").Trim(), System.StringComparison.Ordinal);
        }
    }
}
