using System;
using EvraRex;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    ///<summary>
    /// The options of the Interface window: one PlayerPrefs bool per diagnostic HUD line
    /// (ping, bandwidth)
    ///</summary>
    public static class InterfaceSettings
    {
        public const string PREFS_SHOW_PING = "Interface_ShowPing";
        public const string PREFS_SHOW_BANDWIDTH = "Interface_ShowBandwidth";

        // default on
        public const bool DEFAULT_SHOW_PING = true;

        /// <summary>
        /// Null means not yet read; the first get loads the value from PlayerPrefs and caches it.
        /// </summary>
        private static bool? showPing;
        private static bool? showBandwidth;

        // after a store of this class changed a value
        public static event Action onChanged;

        public static bool ShowPing
        {
            get => showPing ?? (showPing = Read(PREFS_SHOW_PING, DEFAULT_SHOW_PING)).Value;
            // The getter runs before the assignment, so the value before the store is what gets
            // compared for the change event.
            set => Write(PREFS_SHOW_PING, ref showPing, ShowPing, value);
        }

        // on by default in the editor and in debug builds only
        public static bool ShowBandwidth
        {
            get => showBandwidth ?? (showBandwidth = Read(
                PREFS_SHOW_BANDWIDTH,
                DefaultShowBandwidth(Application.isEditor, Debug.isDebugBuild))).Value;
            set => Write(PREFS_SHOW_BANDWIDTH, ref showBandwidth, ShowBandwidth, value);
        }

        // the default policy as a pure function: a never-written key reads the policy, a
        // written key reads the player
        public static bool DefaultShowBandwidth(bool _editor, bool _debugBuild)
        {
            return _editor || _debugBuild;
        }

        // re-reads both keys on the next access (the get caches per process)
        public static void Reload()
        {
            showPing = default;
            showBandwidth = default;
        }

        private static bool Read(string _key, bool _default)
        {
            // A missing key yields the default; any stored value other than 0 reads as true.
            return PlayerPrefs.GetInt(_key, _default ? 1 : 0) != 0;
        }

        private static void Write(string _key, ref bool? _kept, bool _current, bool _value)
        {
            _kept = _value;
            // Written even when nothing changes, but PlayerPrefs.Save is not called here.
            PlayerPrefs.SetInt(_key, _value ? 1 : 0);

            // The event fires only on a real change, so storing the same value again does not
            // notify listeners.
            if (_current != _value)
                onChanged?.Invoke();
        }
    }
}
