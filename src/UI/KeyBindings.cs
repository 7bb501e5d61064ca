/*
 * Collects display names for the keys bound to an input action, using only bindings in the
 * keyboard-and-mouse scheme. With no part name it reads plain bindings. With a part name it reads
 * only composite parts of that name, such as "up" of a movement composite. Names are shortened
 * where possible and repeats are dropped, so the result can be shown as a row of key labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
namespace chronicle.UI
{
    public static class KeyBindings
    {
        public const string Scheme = "Keyboard&Mouse";
        public static List<string> Keys(InputAction _action, string _part = null)
        {
            List<string> _keys = new List<string>();

            if (_action == null)
            {
                return _keys;
            }

            for (int _bindingIndex = 0; _bindingIndex < _action.bindings.Count; _bindingIndex++)
            {
                InputBinding _binding = _action.bindings[_bindingIndex];

                // Composite headers are always skipped because only their parts hold keys. Part
                // names are matched ignoring case.
                if (_binding.isComposite ||
                    (_part == null && _binding.isPartOfComposite) ||
                    (_part != null && (!_binding.isPartOfComposite || !string.Equals(_binding.name, _part, StringComparison.OrdinalIgnoreCase))) ||
                    !InScheme(_binding.groups))
                {
                    continue;
                }

                string _key = DisplayName(_action, _bindingIndex, _binding);

                if (!string.IsNullOrEmpty(_key) && !_keys.Contains(_key))
                {
                    _keys.Add(_key);
                }
            }

            return _keys;
        }

        private static string DisplayName(InputAction _action, int _index, InputBinding _binding)
        {
            string _display = _action.GetBindingDisplayString(_index);

            // A one-character display string, such as a letter key, is kept as it is.
            if (_display != null && _display.Length == 1)
            {
                return _display;
            }

            string _path = InputControlPath.ToHumanReadableString(_binding.effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice | InputControlPath.HumanReadableStringOptions.UseShortNames);

            // A path that still has a slash after shortening did not reduce to a bare key name, so
            // the binding's display string is used instead.
            if (string.IsNullOrEmpty(_path) || _path.Contains("/"))
            {
                return _display;
            }

            return _path;
        }

        private static bool InScheme(string _groups)
        {
            // A binding with no groups belongs to no scheme and is left out.
            if (string.IsNullOrEmpty(_groups))
            {
                return false;
            }

            // The groups value is a semicolon-separated list, and the scheme must match one entry
            // exactly, with case counting.
            string[] _schemes = _groups.Split(';');

            foreach (string _scheme in _schemes)
            {
                if (_scheme == Scheme)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
