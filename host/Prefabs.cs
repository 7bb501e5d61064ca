using System;
using System.Collections.Generic;
using chronicle;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The prefabs and assets the code loads from Resources, built as the editor would hold them. Models are
    /// blank placeholders: one empty object with a renderer per part.
    /// </summary>
    public static class Prefabs
    {
        public const string PREVIEW_TEXTURE = "2D/Textures/Render Textures/LobbyCharacterPreview";

        public static void Register()
        {
            Resources.built.Clear();
            Resources.built[CustomizableCatalog.PREFAB_PATH] = CustomizableHero();
            Resources.built[PREVIEW_TEXTURE] = new RenderTexture(768, 1024, 24) { name = "LobbyCharacterPreview" };
        }

        /// <summary>Every race and gender with three parts per part type (none allowed for hat, facial hair and back) and four colours per palette.</summary>
        static GameObject CustomizableHero()
        {
            GameObject root = Headless.CreatePrefab("CustomizableHero");
            var customizable = root.AddComponent<Customizable>();
            customizable.raceInfo = new List<CustomizableRaceInfo>();
            Color[] shades = { new Color(0.9f, 0.8f, 0.6f), new Color(0.5f, 0.3f, 0.2f), new Color(0.2f, 0.3f, 0.6f), new Color(0.6f, 0.1f, 0.1f) };
            foreach (CustomizableRace race in Enum.GetValues(typeof(CustomizableRace)))
            {
                GameObject model = Headless.CreatePrefab(race.ToString());
                model.transform.SetParent(root.transform, false);
                var info = new CustomizableRaceInfo { race = race, genders = new List<CustomizableGenderInfo>() };
                Scenes.Set(info, "gameObject", model);
                foreach (CustomizableGender gender in Enum.GetValues(typeof(CustomizableGender)))
                {
                    var genderInfo = new CustomizableGenderInfo { gender = gender, categories = new List<CustomizableCategory>(), palettes = new List<CustomizableColorPalette>() };
                    Scenes.Set(genderInfo, "modelMaterial", new Material((Shader)null) { name = $"{race}_{gender}" });
                    foreach (CustomizablePartType type in Enum.GetValues(typeof(CustomizablePartType)))
                    {
                        var category = new CustomizableCategory { type = type, allowNone = type is CustomizablePartType.Hat or CustomizablePartType.FacialHair or CustomizablePartType.Back, parts = new List<CustomizablePart>() };
                        for (int i = 1; i <= 3; i++)
                        {
                            GameObject part = Headless.CreatePrefab($"{gender}_{type}_{i}");
                            part.transform.SetParent(model.transform, false);
                            part.AddComponent<SkinnedMeshRenderer>();
                            category.parts.Add(new CustomizablePart { id = $"{type.ToString().ToLowerInvariant()}_{i}", gameObjects = new List<GameObject> { part } });
                        }
                        genderInfo.categories.Add(category);
                    }
                    foreach (CustomizableColorType type in Enum.GetValues(typeof(CustomizableColorType)))
                    {
                        var palette = new CustomizableColorPalette { type = type, colors = new List<CustomizableColor>() };
                        for (int i = 0; i < shades.Length; i++)
                            palette.colors.Add(new CustomizableColor { id = $"{type.ToString().ToLowerInvariant()}_{i + 1}", color = shades[i] });
                        genderInfo.palettes.Add(palette);
                    }
                    info.genders.Add(genderInfo);
                }
                customizable.raceInfo.Add(info);
            }
            return root;
        }
    }
}
