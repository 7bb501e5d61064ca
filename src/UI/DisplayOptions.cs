/*
 * Maps Unity full-screen modes to choice indices for the settings menu, and builds a sorted list
 * of screen sizes with no duplicates, plus a text label for each. The settings screen puts these
 * indices and lists into its selection boxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace chronicle.UI
{
    public static class DisplayOptions
    {
        /// <summary>
        /// Modes and ModeLabels are parallel by position, so index 1 is borderless in both;
        /// reordering one without the other mislabels the choices.
        /// </summary>
        public static readonly FullScreenMode[] Modes = new FullScreenMode[] { FullScreenMode.ExclusiveFullScreen, FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };
        public static readonly string[] ModeLabels = new string[] { "menu.settings.graphics.modes.fullscreen", "menu.settings.graphics.modes.borderless", "menu.settings.graphics.modes.windowed" };
        public static int ModeIndex(FullScreenMode _mode)
        {
            // MaximizedWindow has no entry of its own, so it is shown as Windowed.
            if (_mode == FullScreenMode.MaximizedWindow)
            {
                _mode = FullScreenMode.Windowed;
            }

            int _index = Array.IndexOf(Modes, _mode);

            // A mode not found in Modes falls back to index 0, exclusive full screen, rather than
            // returning -1.
            return _index >= 0 ? _index : 0;
        }

        public static List<Vector2Int> Sizes(IEnumerable<Vector2Int> _available, Vector2Int _current)
        {
            List<Vector2Int> _result = new List<Vector2Int>();

            foreach (Vector2Int _size in _available)
            {
                if (_size.x > 0 && _size.y > 0 && !_result.Contains(_size))
                {
                    _result.Add(_size);
                }
            }

            // A positive current size is added even when the display does not report it, so the
            // active size can be selected.
            if (_current.x > 0 && _current.y > 0 && !_result.Contains(_current))
            {
                _result.Add(_current);
            }

            // Wider sizes come first, and ties go to the taller one: 1280x720, 1920x1080 and
            // 1920x1200 sort as 1920x1200, 1920x1080, 1280x720.
            _result.Sort((a, b) => a.x == b.x ? b.y.CompareTo(a.y) : b.x.CompareTo(a.x));

            return _result;
        }

        public static string Describe(Vector2Int _size)
        {
            return $"{_size.x} x {_size.y}";
        }
    }
}
