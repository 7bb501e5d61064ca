/*
 * Keeps the lobby's play choices and the last open tab in PlayerPrefs, under keys built from a
 * prefix. Each family's choice is stored as JSON through JsonUtility. Loading returns null when
 * the data is missing, empty or unreadable, and it replaces null lists with empty ones. The tab is
 * stored as the enum's name, and any other stored value reads back as Arena. Every write is
 * flushed with PlayerPrefs.Save, and a failed write only logs a warning.
 */
using System;
using UnityEngine;

namespace chronicle.UI {
    /// <summary>A play choice as it is kept on the device.</summary>
    [Serializable]
    public class LobbyPlayChoice {
        public string ruleset;
        public string type;
        public string map;
        public System.Collections.Generic.List<string> settingIds = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<int> settingValues = new System.Collections.Generic.List<int>();
    }

    /// <summary>Keeps the play screen's choices on the device, under <see cref="PlayerPrefs" />, each key starting with the given prefix.</summary>
    public sealed class LobbyMemory : ILobbyPlayMemory {
        public const string DEFAULT_PREFIX = "Lobby_";
        private readonly string prefix;

        public LobbyMemory(string _prefix = DEFAULT_PREFIX) {
            // A null prefix falls back to DEFAULT_PREFIX, but an empty one is kept as it is. With
            // the default prefix, family "x" gets the key "Lobby_PlayChoice_x".
            prefix = _prefix ?? DEFAULT_PREFIX;
        }

        public string ViewKey => prefix + "PlayView";

        public string ChoiceKey(string _family) => prefix + "PlayChoice_" + _family;

        public LobbyPlayChoice Load(string _family) {
            // Returns null for a null or empty family without reading storage, so no key ending in
            // "PlayChoice_" is ever read.
            if(string.IsNullOrEmpty(_family)) return null;
            try {
                string _json = PlayerPrefs.GetString(ChoiceKey(_family), string.Empty);
                if(string.IsNullOrEmpty(_json)) return null;
                LobbyPlayChoice _choice = JsonUtility.FromJson<LobbyPlayChoice>(_json);
                if(_choice == null) return null;
                // Callers can index both lists without null checks, whatever the stored JSON held
                // for them.
                _choice.settingIds ??= new System.Collections.Generic.List<string>();
                _choice.settingValues ??= new System.Collections.Generic.List<int>();
                return _choice;
            } catch(Exception) {
                // A parse or storage failure counts as no stored choice.
                return null;
            }
        }

        public void Save(string _family, LobbyPlayChoice _choice) {
            if(string.IsNullOrEmpty(_family) || _choice == null) return;
            try {
                PlayerPrefs.SetString(ChoiceKey(_family), JsonUtility.ToJson(_choice));
                PlayerPrefs.Save();
            } catch(Exception _exc) {
                Debug.LogWarning("LobbyMemory: could not keep the lobby choice (" + _exc.Message + ").");
            }
        }

        public LobbyView LoadPlayView() {
            try {
                // Only the exact stored name of Playground gives Playground. A missing, empty or
                // other value gives Arena.
                return PlayerPrefs.GetString(ViewKey, string.Empty) == LobbyView.Playground.ToString() ? LobbyView.Playground : LobbyView.Arena;
            } catch(Exception) {
                return LobbyView.Arena;
            }
        }

        /// <summary>Keeps the tab the player had open, so the next visit opens on it. A view that is neither tab is not kept.</summary>
        public void SavePlayView(LobbyView _view) {
            if(_view != LobbyView.Arena && _view != LobbyView.Playground) return;
            try {
                string _name = _view.ToString();
                // When the tab is unchanged, the method returns before SetString and Save, so the
                // disk is not written again.
                if(PlayerPrefs.GetString(ViewKey, string.Empty) == _name) return;
                PlayerPrefs.SetString(ViewKey, _name);
                PlayerPrefs.Save();
            } catch(Exception _exc) {
                Debug.LogWarning("LobbyMemory: could not keep the lobby tab (" + _exc.Message + ").");
            }
        }

    }
}
