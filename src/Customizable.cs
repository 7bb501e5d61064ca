using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace chronicle
{
    public class Customizable : MonoBehaviour
    {
        [Header("Defaults")]
        public CustomizableRace defaultRace = CustomizableRace.Human;
        public CustomizableGender defaultGender = CustomizableGender.Male;
        public List<DefaultCustomizablePart> defaultParts;
        public List<DefaultCustomizableColor> defaultColors;

        [Header("Customizable Options")]
        public List<CustomizableRaceInfo> raceInfo;

        public CustomizableRaceInfo selectedRace { get; private set; }

        public Transform spawnPoint_weaponRight => selectedRace?.spawnPoint_weaponRight;
        public Transform spawnPoint_weaponLeft => selectedRace?.spawnPoint_weaponLeft;
        public Transform spawnPoint_spell => selectedRace?.spawnPoint_spell;
        public Transform eyes => selectedRace?.eyes;
        public Animator animator => selectedRace?.animator;

        public bool hideLayer = false;
        [HideInInspector]
        public bool hideInFPS {
            get => hideLayer;
            set {
                if(hideLayer == value)
                    return;

                hideLayer = value;
                ApplyFPSShadows();
            }
        }

        // Fires after an appearance is fully applied (Apply).
        public event System.Action onApplied;

        void OnValidate()
        {
            if(!MayToggleInEditor(Application.isPlaying, IsChangingPlayMode()))
                return;

            ConfigModel(defaultRace, _disableAll: false);
            defaultParts?.ForEach(p => selectedRace?.EnablePart(p.part, p.id));
            defaultColors?.ForEach(c => selectedRace?.ChangeColor(c.part, c.id));
        }

        // Parts may be toggled on the object/prefab only outside Play Mode and not
        // while switching play modes.
        public static bool MayToggleInEditor(bool _isPlaying, bool _changingPlayMode)
        {
            return !_isPlaying && !_changingPlayMode;
        }

        static bool IsChangingPlayMode()
        {
            #if UNITY_EDITOR
            return UnityEditor.EditorApplication.isPlayingOrWillChangePlaymode;
            #else
            return false;
            #endif
        }

        void Awake()
        {
            CustomizableCatalog catalog = new CustomizableCatalog(this);
            CustomizableRace race = catalog.DefaultRace;
            Apply(catalog.Defaults(race, catalog.DefaultGender(race)));
        }

        void OnDestroy()
        {
            // Per-instance materials belong to this Customizable, so release them when it is destroyed.
            if(raceInfo == null) return;
            foreach(CustomizableRaceInfo r in raceInfo) {
                r?.genders?.ForEach(g => g?.ReleaseMaterial());
            }
        }

        public void DisableAll()
        {
            if(selectedRace?.selectedGender == null) return;

            foreach(CustomizableCategory category in selectedRace.selectedGender.categories) {
                category.DisableAll();
            }
        }

        // The single entry point that makes a character match a snapshot.
        // A full declarative apply: given a CharacterAppearance, select the race
        // and gender, then for every category render the authored part (or disable
        // all when absent) and set every palette color. No prior state is consulted,
        // so the result is identical no matter what the rig happened to look like before.
        public void Apply(CharacterAppearance _appearance)
        {
            if(_appearance == null)
                return;

            CustomizableRaceInfo raceInfo = FindRace(_appearance.race);
            CustomizableGenderInfo genderInfo = raceInfo?.FindGender(_appearance.gender);
            if(genderInfo == null)
                return;

            // Clear the outgoing appearance first, so switching never leaves a stale
            // part from the previous model rendered.
            DisableAll();

            // Only the chosen race's model holder is active.
            this.raceInfo.ForEach(r => r.SetActive(r == raceInfo));

            raceInfo.SelectGender(_appearance.gender);

            selectedRace = raceInfo;

            DisableAll();
            foreach(CustomizableCategory category in genderInfo.categories) {
                if(_appearance.parts.TryGetValue(category.type, out string id))
                    genderInfo.EnablePart(category.type, id);
            }

            foreach(CustomizableColorPalette palette in genderInfo.palettes) {
                if(_appearance.colors.TryGetValue(palette.type, out string id))
                    genderInfo.ChangeColor(palette.type, id);
            }

            ApplyFPSShadows();

            onApplied?.Invoke();
        }

        // Snapshot the rig's current state into a declarative appearance (every
        // category's currently enabled part and every palette's active color).
        public CharacterAppearance Capture()
        {
            CustomizableGenderInfo genderInfo = selectedRace?.selectedGender;
            if(genderInfo == null)
                return null;

            CharacterAppearance appearance = new CharacterAppearance {
                race = selectedRace.race,
                gender = genderInfo.gender
            };

            foreach(CustomizableCategory category in genderInfo.categories) {
                if(category.selectedPart != null)
                    appearance.parts[category.type] = category.selectedPart.id;
            }

            foreach(CustomizableColorPalette palette in genderInfo.palettes) {
                if(palette.selectedColor != null)
                    appearance.colors[palette.type] = palette.selectedColor.id;
            }

            return appearance;
        }

        void ApplyFPSShadows()
        {
            selectedRace?.selectedGender?.categories.ForEach(c => {
                if(!c.hideInFPS) return;

                c.parts.ForEach(p => p.gameObjects.ForEach(g => {
                    if(g == null) return;

                    SkinnedMeshRenderer renderer = g.GetComponent<SkinnedMeshRenderer>();
                    if(renderer != null)
                        renderer.shadowCastingMode = hideLayer
                            ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                            : UnityEngine.Rendering.ShadowCastingMode.On;
                }));
            });
        }

        public void ConfigModel(CustomizableRace _race, bool _disableAll = true)
        {
            CustomizableRaceInfo race = FindRace(_race);
            if(race == null)
                return;

            race.SelectGender(defaultGender);

            if(_disableAll && selectedRace != null)
                DisableAll();

            selectedRace = race;
        }

        public CustomizableRaceInfo FindRace(CustomizableRace _race)
        {
            return raceInfo?.Find(r => r.race == _race);
        }

        // Account-style serialization of the captured appearance.
        public JObject SerializeToJSON()
        {
            return Capture()?.ToJson();
        }

        // Apply a serialized appearance, sanitized against the catalog.
        public void Deserialize(JObject _json)
        {
            Apply(new CustomizableCatalog(this).Sanitize(CharacterAppearance.FromJson(_json)));
        }
    }
}
