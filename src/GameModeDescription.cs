/*
 * Static catalogue of game modes and their categories, each built lazily on first access and then
 * reused. Building modes reads categories and GameModeMap.maps, so the first access to modes also
 * builds those. Building the maps in turn needs GameModeManager.Instance. Each entry holds
 * localisation keys rather than display text.
 */
using System.Collections.Generic;
using UnityEngine;
using EvraRex;

// Catalogue record of a game mode: its category, localisation keys and the maps it can be played on.

namespace chronicle {
    public class GameModeDescription {
        /// <summary>
        /// Prefix for category label keys. For example, "arena" gets the key
        /// "gameMode.categories.arena.name".
        /// </summary>
        public static string lblC = "gameMode.categories";

        // --- // --- // --- // --- // ---

        // --- // --- // --- // --- // ---
        // Static lists

        private static Dictionary<GameModeType, GameModeDescription> modeList;
        /// <summary>
        /// Built on the first get, after which the same dictionary is returned every time.
        /// </summary>
        public static Dictionary<GameModeType, GameModeDescription> modes {
            get { 
                if(modeList == null) {
                    modeList = LazyInitModes();
                }
                return modeList;
            }
        }

        private static Dictionary<string, Category> categoryDict;
        /// <summary>
        /// Built the same lazy way as modes, and also built by the first access to modes.
        /// </summary>
        public static Dictionary<string, Category> categories {
            get { 
                if(categoryDict == null) {
                    categoryDict = LazyInitCategories();
                }
                return categoryDict;
            }
        }

        // --- // --- // --- // --- // ---
        // --- // --- // --- // --- // ---


        // --- // --- // --- // --- // ---
        // Lazy initialization methods

        static Dictionary<string, Category> LazyInitCategories() {
            // Defines two categories, "arena" and "playground", both with a null third argument.
            var definitions = new List<CategoryDefinition>() { 
                new CategoryDefinition("arena",      lblC + ".arena.name",      null),
                new CategoryDefinition("playground", lblC + ".playground.name", null)
            };

            // LazyInitModes indexes the result by "arena" and "playground", so those lookups
            // depend on the ids given above.
            return Category.MakeCategoryDictionary(definitions);
        }

        static Dictionary<GameModeType, GameModeDescription> LazyInitModes() {
            var modes = new Dictionary<GameModeType, GameModeDescription>();

            // Dictionary.Add throws on a duplicate mode type. Each GameModeMap.maps lookup throws
            // KeyNotFoundException if that scene key is not registered in GameModeMap.
            modes.Add(GameModeType.Arena_Deathmatch,
                new GameModeDescription(
                    GameModeType.Arena_Deathmatch,
                    categories["arena"],
                    "gameMode.types.arena.deathmatch.name",
                    "gameMode.types.arena.deathmatch.description",
                    new List<GameModeMap>() {
                        GameModeMap.maps["Arena_Crypt"],
                        GameModeMap.maps["Arena_Crypt_Restored"],
                        GameModeMap.maps["Arena_Crypt_Ossuary"],
                        GameModeMap.maps["Arena_Crypt_Sanctum"],
                        GameModeMap.maps["Arena_Forest_Glade"],
                        GameModeMap.maps["Arena_Forest_Hollow"],
                        GameModeMap.maps["Arena_Forest_Ruins"],
                        GameModeMap.maps["Arena_Forest_Ruins_Night"],
                        GameModeMap.maps["Arena_GoblinCamp_Palisade"],
                        GameModeMap.maps["Arena_GoblinCamp_Quarry"]
                    }
                )
            );

            // The football mode uses only the two playground maps, under the "playground"
            // category.
            modes.Add(GameModeType.Playground_Football,
                new GameModeDescription(
                    GameModeType.Playground_Football,
                    categories["playground"],
                    "gameMode.types.playground.football.name",
                    "gameMode.types.playground.football.description",
                    new List<GameModeMap>() { 
                        GameModeMap.maps["Playground_Football_Crypt"],
                        GameModeMap.maps["Playground_Football_Catacombs"]
                    }
                )
            );

            return modes;
        }

        // --- // --- // --- // --- // ---
        // --- // --- // --- // --- // ---


        // --- // --- // --- // --- // ---
        // Attributes

        public GameModeType type {get; private set;}
        public Category category {get; private set;}

        public string name {get; private set;}
        public string description {get; private set;}

        /// <summary>
        /// The initializer is replaced by the constructor, so maps is whatever list was passed in,
        /// even null.
        /// </summary>
        public List<GameModeMap> maps {get; private set;} = new List<GameModeMap>();

        // --- // --- // --- // --- // ---


        // --- // --- // --- // --- // ---
        // Helpers

        public GameModeDescription(
            GameModeType _type, Category _category,
            string _name, string _description,
            List<GameModeMap> _maps
        ) {
            this.type = _type;
            this.category = _category;
            this.name = _name;
            this.description = _description;
            // The list is stored, not copied, so later changes to the caller's list show up here.
            this.maps = _maps;
        }

        // --- // --- // --- // --- // ---
    }

    // Per-map images: the preview and the loading screen's backdrop.
    [System.Serializable]
    public class GameModeMapMeta {
        /// <summary>
        /// Inspector-set textures, copied into GameModeMap entries when the map registry is first
        /// built.
        /// </summary>
        public Texture2D preview;
        public Texture2D loadingScreen;
    }

     // One pickable single-player scene: the Unity scene name with its preview and loading-screen images.

    [System.Serializable]
    public class SingleplayerMapMeta {
        /// <summary>
        /// The Unity scene name to load for this pick.
        /// </summary>
        public string scene;
        public Texture2D preview;

         // Shown only by the loading screen while this scene loads (LoadingScreen_<scene>.png). Empty: the loading screen falls back to the preview.

        [Tooltip("Shown only by the loading screen while this scene loads (LoadingScreen_<scene>.png). Empty: the loading screen falls back to the preview.")]
        public Texture2D loadingScreen;
    }
}
