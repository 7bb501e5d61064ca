using System.Collections.Generic;

namespace chronicle.UI
{
    /// <summary>
    /// One text line for the matchmaking view: a translation key plus its values.
    /// </summary>
    public readonly struct UiLine
    {
        public readonly string key;
        public readonly IReadOnlyDictionary<string, string> values;

        public UiLine(string _key, IReadOnlyDictionary<string, string> _values = null)
        {
            key = _key;
            // A missing map becomes an empty one, so readers never have to check values for null.
            values = _values ?? new Dictionary<string, string>();
        }
    }
}
