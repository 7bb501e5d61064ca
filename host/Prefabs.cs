using System;
using System.Collections.Generic;
using chronicle;
using Fusion;
using Fusion.Addons.KCC;
using Fusion.Addons.Physics;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    /// <summary>
    /// The prefabs and assets the code loads from Resources, built as the editor would hold them. Models are
    /// blank placeholders: one empty object with a renderer per part.
    /// </summary>
    public static class Prefabs
    {
        public const string WEAPONS = "Prefabs/Models/Weapons/";
        public const string PREVIEW_TEXTURE = "2D/Textures/Render Textures/LobbyCharacterPreview";

        /// <summary>The runner every session starts from: input, the game mode's spawner, physics stepped by the tick.</summary>
        public static NetworkRunner runner;
        public static GameMode_Arena_Deathmatch arenaDeathmatch;
        public static GameMode_Playground_Football playgroundFootball;
        public static GameObject footballBall;
        public static GameObject stone;
        public static GameObject push, orb, thorn, wall;

        public static void Register()
        {
            Resources.built.Clear();
            Resources.built[CustomizableCatalog.PREFAB_PATH] = CustomizableHero().gameObject;
            runner = Runner();
            UnitPlayer player = Player();
            arenaDeathmatch = Mode<GameMode_Arena_Deathmatch>("GameMode_Arena_Deathmatch", player);
            playgroundFootball = Mode<GameMode_Playground_Football>("GameMode_Playground_Football", player);
            footballBall = Ball();
            stone = Stone();
            push = Shape("Push", null, false);
            orb = Shape("Orb", typeof(SphereCollider), false);
            thorn = Shape("Thorn", typeof(CapsuleCollider), false);
            wall = Shape("Wall", typeof(BoxCollider), true);
            Resources.built[EnemyDirector.PREFAB_PATH] = Enemy();
            foreach (var (name, axis, hands, weight) in new[] { ("Sword1H", 0, WeaponHands.Right, 1), ("Dagger", -1, WeaponHands.Right, 0), ("Hammer", 1, WeaponHands.Both, 2) })
                Resources.built[WEAPONS + name] = Weapon(name, axis, hands, weight);
            Resources.built[PREVIEW_TEXTURE] = new RenderTexture(768, 1024, 24) { name = "LobbyCharacterPreview" };
        }

        static NetworkRunner Runner()
        {
            GameObject root = Headless.CreatePrefab("NetworkRunner");
            var networkRunner = root.AddComponent<NetworkRunner>();
            root.AddComponent<InputManager>().inputActions = InputSystem.actions;
            root.AddComponent<ModeSpawner>();
            root.AddComponent<RunnerSimulatePhysics3D>();
            return networkRunner;
        }

        /// <summary>What a unit moves with: networked, a kinematic body under the character controller, driven by the unit's speed and dash.</summary>
        static GameObject UnitRoot(string _name)
        {
            GameObject root = Headless.CreatePrefab(_name);
            root.AddComponent<NetworkObject>();
            root.AddComponent<Rigidbody>();
            root.AddComponent<KCC>();
            root.AddComponent<UnitDashProcessor>();
            root.AddComponent<UnitSpeedProcessor>();
            return root;
        }

        /// <summary>The hero: a kinematic character controller moved by the unit's speed and dash, the unit, its controller and its telekinesis anchor, the model as a child.</summary>
        static UnitPlayer Player()
        {
            GameObject root = UnitRoot("Player");
            var unit = root.AddComponent<UnitPlayer>();
            unit.canEarnXP = true;
            root.AddComponent<PlayerController>();
            root.AddComponent<TelekinesisAnchor>();
            Customizable model = CustomizableHero();
            model.transform.SetParent(root.transform, false);
            Scenes.Set(unit, "customizableModel", model);
            // Shown over other players' heroes; the unit switches it on for them.
            unit.plate = Plate(root, false);
            return unit;
        }

        /// <summary>The arena bot: moved by the same character controller as the hero, steered by its brain; a plain model.</summary>
        static GameObject Enemy()
        {
            GameObject root = UnitRoot("Enemy_Skeleton");
            var unit = root.AddComponent<UnitEnemy>();
            Scenes.Set(unit, "statsConfig", Resources.Load<UnitStatsData>("Data/UnitStats/Chronicle/Goblin_Warrior"));
            root.AddComponent<EnemyBrain>();
            root.AddComponent<TelekinesisAnchor>();
            root.AddComponent<ChronicleObject>();
            GameObject model = Headless.CreatePrefab("Model");
            model.transform.SetParent(root.transform, false);
            model.AddComponent<Animator>();
            unit.eyes = Point(root, "Eyes", new Vector3(0f, 1.6f, 0.1f));
            unit.spellSpawn = Point(root, "SpellSpawn", new Vector3(0f, 1.3f, 0.5f));
            unit.weaponSpawnRight = Point(root, "WeaponR", new Vector3(0.3f, 1f, 0.2f));
            unit.weaponSpawnLeft = Point(root, "WeaponL", new Vector3(-0.3f, 1f, 0.2f));
            unit.plate = Plate(root, true);
            return root;
        }

        /// <summary>A soul weapon: its step on the weapon axis, its hands and weight, and the blade's box that melee hits are scanned with.</summary>
        static GameObject Weapon(string _name, int _axisStep, WeaponHands _hands, int _weight)
        {
            GameObject root = Headless.CreatePrefab(_name);
            var weapon = root.AddComponent<Weapon>();
            weapon.axisStep = _axisStep;
            weapon.hands = _hands;
            weapon.weightLevel = _weight;
            weapon.nameKey = "gameMode.chronicle.weapons." + _name.ToLowerInvariant() + ".name";
            GameObject blade = Headless.CreatePrefab("Blade");
            blade.transform.SetParent(root.transform, false);
            blade.transform.localPosition = new Vector3(0f, 0f, 0.6f);
            var box = blade.AddComponent<BoxCollider>();
            box.size = new Vector3(0.3f, 0.3f, 1.2f);
            weapon.impactVolumes.Add(box);
            return root;
        }

        static T Mode<T>(string _name, UnitPlayer _player) where T : GameMode_Multiplayer
        {
            GameObject root = Headless.CreatePrefab(_name);
            root.AddComponent<NetworkObject>();
            var mode = root.AddComponent<T>();
            Scenes.Set(mode, "playerPrefab", _player);
            Scenes.Set(mode, "perksConfig", ScriptableObject.CreateInstance<PlayerPerksData>());
            return mode;
        }

        /// <summary>The football: a loose networked object that a push or a hit moves.</summary>
        static GameObject Ball()
        {
            GameObject root = Headless.CreatePrefab("FootballBall");
            root.AddComponent<NetworkObject>();
            root.AddComponent<Rigidbody>();
            root.AddComponent<SphereCollider>().radius = 0.4f;
            var ball = root.AddComponent<FootballBall>();
            // Pushed, pulled or lifted like a stone, and it stays in play when flung.
            Scenes.Set(ball, "allowedInteractions", InteractionTypes.Levitate | InteractionTypes.Force | InteractionTypes.Pull);
            Scenes.Set(ball, "destroyAfterForce", false);
            return root;
        }

        /// <summary>A loose stone for telekinesis: lifted, pulled or flung.</summary>
        static GameObject Stone()
        {
            GameObject root = Headless.CreatePrefab("Stone");
            root.AddComponent<NetworkObject>();
            root.AddComponent<Rigidbody>();
            root.AddComponent<SphereCollider>().radius = 0.3f;
            Scenes.Set(root.AddComponent<Interactable>(), "allowedInteractions", InteractionTypes.Levitate | InteractionTypes.Force | InteractionTypes.Pull);
            return root;
        }

        /// <summary>What a cast spawns: the push's short-lived interaction, or a created shape with its body and a collider small enough to leave its caster.</summary>
        static GameObject Shape(string _name, Type _collider, bool _kinematic)
        {
            GameObject root = Headless.CreatePrefab(_name);
            root.AddComponent<NetworkObject>();
            root.AddComponent<SkillInteraction>();
            if (_collider == null) return root;
            root.AddComponent<Rigidbody>().isKinematic = _kinematic;
            var collider = (Collider)root.AddComponent(_collider);
            if (collider is SphereCollider sphere) sphere.radius = 0.2f;
            if (collider is CapsuleCollider capsule) { capsule.radius = 0.1f; capsule.height = 0.4f; }
            root.AddComponent<ElementMaterial>().renderers.Add(root.AddComponent<MeshRenderer>());
            return root;
        }

        /// <summary>Every race and gender with three parts per part type (none allowed for hat, facial hair and back) and four colours per palette; each race's model has its eyes, spell and weapon points and an animator.</summary>
        static Customizable CustomizableHero()
        {
            GameObject root = Headless.CreatePrefab("CustomizableHero");
            var customizable = root.AddComponent<Customizable>();
            customizable.raceInfo = new List<CustomizableRaceInfo>();
            Color[] shades = { new Color(0.9f, 0.8f, 0.6f), new Color(0.5f, 0.3f, 0.2f), new Color(0.2f, 0.3f, 0.6f), new Color(0.6f, 0.1f, 0.1f) };
            foreach (CustomizableRace race in Enum.GetValues(typeof(CustomizableRace)))
            {
                GameObject model = Headless.CreatePrefab(race.ToString());
                model.transform.SetParent(root.transform, false);
                var info = new CustomizableRaceInfo { race = race, genders = new List<CustomizableGenderInfo>(), animator = model.AddComponent<Animator>() };
                info.eyes = Point(model, "Eyes", new Vector3(0f, 1.6f, 0.1f));
                info.spawnPoint_spell = Point(model, "SpellSpawn", new Vector3(0f, 1.3f, 0.5f));
                info.spawnPoint_weaponRight = Point(model, "WeaponR", new Vector3(0.3f, 1f, 0.2f));
                info.spawnPoint_weaponLeft = Point(model, "WeaponL", new Vector3(-0.3f, 1f, 0.2f));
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
            return customizable;
        }

        /// <summary>The name plate over a unit: its own UI document.</summary>
        static chronicle.UI.UI_UnitPlate Plate(GameObject _unit, bool _shown)
        {
            GameObject plate = Headless.CreatePrefab("Plate");
            plate.transform.SetParent(_unit.transform, false);
            plate.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            plate.SetActive(_shown);
            plate.AddComponent<UnityEngine.UIElements.UIDocument>().visualTreeAsset = Resources.Load<UnityEngine.UIElements.VisualTreeAsset>("2D/UI/Interfaces/UI_UnitPlate/UI_UnitPlate");
            return plate.AddComponent<chronicle.UI.UI_UnitPlate>();
        }

        static Transform Point(GameObject _parent, string _name, Vector3 _at)
        {
            GameObject point = Headless.CreatePrefab(_name);
            point.transform.SetParent(_parent.transform, false);
            point.transform.localPosition = _at;
            return point.transform;
        }
    }
}
