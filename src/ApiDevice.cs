using Newtonsoft.Json.Linq;

namespace chronicle
{
    /// <summary>
    /// Builds the <c>device</c> object for the login request, trimmed to the same
    /// limits the server enforces - so a name too long for the server to
    /// accept is cut here rather than rejected with a 400.
    /// </summary>
    public static class ApiDevice
    {
        /// <summary>
        /// These caps mirror the server's limits for the device object; changing them alone makes
        /// logins fail with a 400.
        /// </summary>
        public const int NAME_MAX = 64;
        public const int PLATFORM_MAX = 32;

        public static JObject Build(string _deviceName, string _platform)
        {
            // Blank input falls back to a fixed name before trimming, so the cut never sees an
            // empty value.
            string name = string.IsNullOrWhiteSpace(_deviceName) ? "Game" : _deviceName.Trim();
            string platform = string.IsNullOrWhiteSpace(_platform) ? "unknown" : _platform.Trim();
            return new JObject
            {
                ["name"] = Cut(name, NAME_MAX),
                ["platform"] = Cut(platform, PLATFORM_MAX),
                ["client"] = "game",
            };
        }

        /// <summary>Hard cap, no ellipsis.</summary>
        private static string Cut(string _value, int _max)
            => _value.Length <= _max ? _value : _value.Substring(0, _max);
    }
}
