/*
 * Selects, spawns and tracks the active game mode, and serves map art for the singleplayer level
 * select and loading screen. SpawnGameMode reads the mode number from the Fusion session
 * properties, picks the matching inspector-assigned prefab, spawns it through the runner and keeps
 * its GameMode component. SetGameMode stores an already existing one instead. LeaveGame and
 * SavePlayerData(UnitPlayer) act on that stored mode and return quietly when none is stored. A
 * single static instance is kept, and later copies destroy themselves.
 */
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using EvraRex;
using Debug = EvraRex.Debug;


namespace chronicle
{
    public class GameModeManager : MonoBehaviour
    {
        private static GameModeManager _instance;
        public static GameModeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.LogError("GameModeManager instance is null!");
                }
                return _instance;
            }
        }



        /// <summary>
        /// Prefab references per mode, chosen by GetGameMode. They are spawned as new copies rather
        /// than used directly.
        /// </summary>
        [SerializeField] GameMode_Singleplayer singleplayer;

        [Header("Singleplayer maps")]
        [Tooltip("Each campaign scene's preview art (Preview_<scene>.png next to the scene), shown on the level select's map cards.")]
        public List<SingleplayerMapMeta> maps_singleplayer = new();

        [Header("Arena")]
        [SerializeField] GameMode_Arena_Deathmatch arena_deathmatch;
        [Header("Playground")]
        [SerializeField] GameMode_Multiplayer playground_football;

        [Header("Maps")]
        public GameModeMapMeta map_arena_crypt;
        public GameModeMapMeta map_playground_football_crypt;
        public GameModeMapMeta map_arena_crypt_restored;
        public GameModeMapMeta map_arena_crypt_ossuary;
        public GameModeMapMeta map_arena_crypt_sanctum;
        public GameModeMapMeta map_arena_forest_glade;
        public GameModeMapMeta map_arena_forest_hollow;
        public GameModeMapMeta map_arena_forest_ruins;
        public GameModeMapMeta map_arena_forest_ruins_night;
        public GameModeMapMeta map_arena_goblincamp_palisade;
        public GameModeMapMeta map_arena_goblincamp_quarry;
        public GameModeMapMeta map_playground_football_catacombs;

        /// <summary>
        /// Written only through SpawnGameMode and SetGameMode, and null until one of them runs.
        /// </summary>
        public GameMode gameMode
        {
            get;
            private set;
        }

        void Awake()
        {
            Debug.Log($"- {Debug.Colorize("[GameModeManager]", Debug.blue)} loaded");
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // Preview art for a singleplayer campaign scene, or null if it has none.
        public Texture2D SingleplayerPreview(string _scene)
        {
            // Linear search: the first entry whose scene name matches exactly wins, and null
            // entries are skipped.
            if (string.IsNullOrEmpty(_scene) || maps_singleplayer == null) return null;
            foreach (SingleplayerMapMeta _meta in maps_singleplayer)
            {
                if (_meta != null && _meta.scene == _scene) return _meta.preview;
            }
            return null;
        }

        // Splash image to show on the loading screen while _scene initializes. Falls back to the
        // scene's preview art when no dedicated loading screen art is set; null if neither is set.
        public Texture2D SingleplayerLoadingScreen(string _scene)
        {
            if (string.IsNullOrEmpty(_scene) || maps_singleplayer == null) return null;
            foreach (SingleplayerMapMeta _meta in maps_singleplayer)
            {
                if (_meta != null && _meta.scene == _scene)
                    return _meta.loadingScreen != null ? _meta.loadingScreen : _meta.preview;
            }
            return null;
        }


        // Accessors
        public static GameModeState GetGameModeState() => Instance?.gameMode?.state ?? default;



        public static void LeaveGame()
        {
            GameModeManager _manager = Instance;
            if (_manager == null || _manager.gameMode == null) return;
            // A multiplayer mode gets to announce the departure before CloseGame runs.
            if (_manager.gameMode is GameMode_Multiplayer _multiplayer) _multiplayer.AnnounceLeaveIfDedicated();
            _manager.gameMode.CloseGame();
        }

        public void SafePlayerData()
        {
            gameMode.SavePlayerData();
        }
        public bool SavePlayerData(UnitPlayer _unit)
        {
            // Returns false without saving when no game mode is stored.
            return gameMode != null && gameMode.SavePlayerData(_unit);
        }


        public static void SpawnGameMode(NetworkRunner _runner)
        {
            GameModeType _mode = ReadModeFromSession(_runner);
            // The chosen prefab is spawned over the network by the runner, and the spawned copy's
            // GameMode component, not the prefab, becomes the stored mode.
            GameMode _gameModePrefab = Instance.GetGameMode(_mode);
            NetworkObject _spawned = _runner.Spawn(_gameModePrefab.gameObject);
            Instance.gameMode = _spawned.gameObject.GetComponent<GameMode>();
        }
        public static void SetGameMode(GameMode _mode)
        {
            Instance.gameMode = _mode;
        }



        GameMode GetGameMode(GameModeType _mode)
        {
            switch (_mode)
            {
                case GameModeType.Singleplayer:
                    return singleplayer;

                case GameModeType.Arena_Deathmatch:
                    return arena_deathmatch;

                case GameModeType.Playground_Football:
                    return playground_football;

                // Any mode value without its own case falls back to the arena deathmatch prefab,
                // including session numbers that match no member.
                default:
                    return arena_deathmatch;
            }
        }

        static GameModeType ReadModeFromSession(NetworkRunner _runner, GameModeType _fallback = GameModeType.Singleplayer)
        {
            SessionInfo _info = _runner.SessionInfo;
            // Without a valid session info, or when the session has no mode property, the fallback
            // is returned, which is singleplayer by default.
            if (!_info || !_info.IsValid) return _fallback;

            // The property is read as an int and cast to the enum without a range check, so
            // unmatched numbers reach GetGameMode's default case.
            if (_info.Properties.TryGetValue("mode", out SessionProperty _value))
                return (GameModeType)(int)_value;

            return _fallback;
        }
    }
}
