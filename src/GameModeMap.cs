/*
 * Registry of playable maps, keyed by scene name and built once on first access to maps. Each
 * entry holds localisation keys for its name and description, the scene name, and preview and
 * loading-screen textures. The textures come from the matching GameModeMapMeta fields on
 * GameModeManager.Instance. They are read only at build time, so later changes to those manager
 * fields do not reach existing entries. GameModeDescription looks maps up by these keys when it
 * builds its modes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle {
    public class GameModeMap {
        // --- // --- // --- // --- // ---
        // Static lists

        private static Dictionary<string, GameModeMap> mapList;
        /// <summary>
        /// Lazy. The first get needs GameModeManager.Instance and all its map fields to be set, or
        /// the build fails with a null reference.
        /// </summary>
        public static Dictionary<string, GameModeMap> maps {
            get { 
                if(mapList == null) {
                    mapList = LazyInitMaps();
                }
                return mapList;
            }
        }

        // --- // --- // --- // --- // ---
        // --- // --- // --- // --- // ---


        // --- // --- // --- // --- // ---
        // Lazy initialization methods

        static Dictionary<string, GameModeMap> LazyInitMaps() {
            // Each key equals the entry's sceneName argument, so a lookup by scene name and by key
            // use the same string.
            var maps = new Dictionary<string, GameModeMap>();

            // The localisation keys follow maps.<category>.<map>.name and .description, derived
            // from the scene name in lower case.
            maps.Add("Arena_Crypt", 
                new GameModeMap("maps.arena.crypt.name", "maps.arena.crypt.description", "Arena_Crypt", GameModeManager.Instance.map_arena_crypt.preview, GameModeManager.Instance.map_arena_crypt.loadingScreen)
            );

            maps.Add("Arena_Crypt_Restored", 
                new GameModeMap("maps.arena.crypt_restored.name", "maps.arena.crypt_restored.description", "Arena_Crypt_Restored", GameModeManager.Instance.map_arena_crypt_restored.preview, GameModeManager.Instance.map_arena_crypt_restored.loadingScreen)
            );

            maps.Add("Arena_Crypt_Ossuary", 
                new GameModeMap("maps.arena.crypt_ossuary.name", "maps.arena.crypt_ossuary.description", "Arena_Crypt_Ossuary", GameModeManager.Instance.map_arena_crypt_ossuary.preview, GameModeManager.Instance.map_arena_crypt_ossuary.loadingScreen)
            );

            maps.Add("Arena_Crypt_Sanctum", 
                new GameModeMap("maps.arena.crypt_sanctum.name", "maps.arena.crypt_sanctum.description", "Arena_Crypt_Sanctum", GameModeManager.Instance.map_arena_crypt_sanctum.preview, GameModeManager.Instance.map_arena_crypt_sanctum.loadingScreen)
            );

            maps.Add("Arena_Forest_Glade", 
                new GameModeMap("maps.arena.forest_glade.name", "maps.arena.forest_glade.description", "Arena_Forest_Glade", GameModeManager.Instance.map_arena_forest_glade.preview, GameModeManager.Instance.map_arena_forest_glade.loadingScreen)
            );

            maps.Add("Arena_Forest_Hollow", 
                new GameModeMap("maps.arena.forest_hollow.name", "maps.arena.forest_hollow.description", "Arena_Forest_Hollow", GameModeManager.Instance.map_arena_forest_hollow.preview, GameModeManager.Instance.map_arena_forest_hollow.loadingScreen)
            );

            maps.Add("Arena_Forest_Ruins", 
                new GameModeMap("maps.arena.forest_ruins.name", "maps.arena.forest_ruins.description", "Arena_Forest_Ruins", GameModeManager.Instance.map_arena_forest_ruins.preview, GameModeManager.Instance.map_arena_forest_ruins.loadingScreen)
            );

            maps.Add("Arena_Forest_Ruins_Night", 
                new GameModeMap("maps.arena.forest_ruins_night.name", "maps.arena.forest_ruins_night.description", "Arena_Forest_Ruins_Night", GameModeManager.Instance.map_arena_forest_ruins_night.preview, GameModeManager.Instance.map_arena_forest_ruins_night.loadingScreen)
            );

            maps.Add("Arena_GoblinCamp_Palisade", 
                new GameModeMap("maps.arena.goblincamp_palisade.name", "maps.arena.goblincamp_palisade.description", "Arena_GoblinCamp_Palisade", GameModeManager.Instance.map_arena_goblincamp_palisade.preview, GameModeManager.Instance.map_arena_goblincamp_palisade.loadingScreen)
            );

            maps.Add("Arena_GoblinCamp_Quarry", 
                new GameModeMap("maps.arena.goblincamp_quarry.name", "maps.arena.goblincamp_quarry.description", "Arena_GoblinCamp_Quarry", GameModeManager.Instance.map_arena_goblincamp_quarry.preview, GameModeManager.Instance.map_arena_goblincamp_quarry.loadingScreen)
            );

            // Playground maps have an extra mode segment in their keys
            // ("maps.playground.football.crypt"), unlike the arena maps.
            maps.Add("Playground_Football_Crypt", 
                new GameModeMap("maps.playground.football.crypt.name", "maps.playground.football.crypt.description", "Playground_Football_Crypt", GameModeManager.Instance.map_playground_football_crypt.preview, GameModeManager.Instance.map_playground_football_crypt.loadingScreen)
            );

            maps.Add("Playground_Football_Catacombs", 
                new GameModeMap("maps.playground.football.catacombs.name", "maps.playground.football.catacombs.description", "Playground_Football_Catacombs", GameModeManager.Instance.map_playground_football_catacombs.preview, GameModeManager.Instance.map_playground_football_catacombs.loadingScreen)
            );

            // Dictionary.Add throws if a key repeats, so each scene can appear only once.
            return maps;
        }

        // --- // --- // --- // --- // ---
        // --- // --- // --- // --- // ---


        // --- // --- // --- // --- // ---
        // Attributes

        public string name {get; private set;}
        public string description {get; private set;}

        /// <summary>
        /// The scene to load. It matches the dictionary key this entry is stored under.
        /// </summary>
        public string sceneName {get; private set;}

        public Texture2D preview {get; private set;}

        /// <summary>
        /// May be null when the meta has no loading-screen texture set.
        /// </summary>
        public Texture2D loadingScreen {get; private set;}

        // --- // --- // --- // --- // ---


        // --- // --- // --- // --- // ---
        // Helpers

        public GameModeMap(
        string _name, string _description, string _sceneName,
        Texture2D _preview, Texture2D _loadingScreen
        ) {
            // Plain assignment. The textures are the same object references as on the manager's
            // meta.
            this.name = _name;
            this.description = _description;

            this.sceneName = _sceneName;

            this.preview = _preview;
            this.loadingScreen = _loadingScreen;
        }

        // --- // --- // --- // --- // ---
    }

}
