using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The lobby's hero, framed by the preview's own camera and rendered to a texture the Customize view
    /// shows. Frames the hero by region, eases between framings, turns it on a turntable and restores
    /// the turntable's home rotation whenever the preview is switched on.
    /// </summary>
    public class LobbyCharacterPreview : MonoBehaviour, ICharacterPreview
    {
        /// <summary>
        /// Length of the camera ease between framings, in unscaled seconds.
        /// </summary>
        public const float EASE_SECONDS = 0.25f;

        [SerializeField] private Camera previewCamera;

        [SerializeField] private Customizable model;

        [Tooltip("Turned about its Y axis to rotate the model, which sits under it.")]
        [SerializeField] private Transform turntable;

        [Tooltip("The texture the camera renders into and the Customize view shows. Released while the preview is off.")]
        [SerializeField] private RenderTexture texture;

        [Tooltip("The studio lights - key, fill, rim and a soft front light standing in for ambient. Point lights on the ModelViewer layer only, far enough out to fall evenly on the hero; a directional light would light the menu backdrop too.")]
        [SerializeField] private Light[] lights;

        [Tooltip("Room left around a region box, as a share of the view: 0.08 widens it by 8%.")]
        [Range(0f, 0.3f)]
        [SerializeField] private float padding = 0.08f;

        private Quaternion homeRotation = Quaternion.identity;

        #region States

        private PreviewFraming target;
        private PreviewFramingView easeFrom;
        /// <summary>
        /// Starting at EASE_SECONDS means no ease is in progress.
        /// </summary>
        private float easeElapsed = EASE_SECONDS;

        #endregion

        #region Caches

        private static Mesh measureMesh;
        private readonly Dictionary<CustomizablePart, Renderer[]> wornRenderers = new();

        #endregion

        public bool IsActive => previewCamera != null && previewCamera.enabled;

        public Transform Turntable => turntable;

        public PreviewFraming Framing => target;

        private void Awake()
        {
            if (turntable != null)
            {
                // The authored rotation is captured before anything turns the table, so
                // SetActive(true) can restore it.
                homeRotation = turntable.localRotation;
            }

            SetActive(false);
        }

        private void OnDisable()
        {
            // Turns off the camera and lights and releases the texture whenever the component is
            // disabled.
            SetActive(false);
        }

        private void Update()
        {
            // Unscaled time lets the ease run while the game is paused.
            AdvanceEase(Time.unscaledDeltaTime);
        }

        public static LobbyCharacterPreview FindInScene()
        {
            return FindFirstObjectByType<LobbyCharacterPreview>();
        }

        public void SetActive(bool _active)
        {
            if (previewCamera != null)
            {
                previewCamera.enabled = _active;
            }

            // The lights belong to the preview, not the scene - switching it off switches them off.
            if (lights != null)
            {
                foreach (Light light in lights)
                {
                    if (light != null)
                    {
                        light.enabled = _active;
                    }
                }
            }

            // Only a created texture is released. It is recreated when the camera next renders
            // into it.
            if (!_active && texture != null && texture.IsCreated())
            {
                texture.Release();
            }

            // The turntable belongs to the preview, not to whoever is showing it.
            if (_active && turntable != null)
            {
                turntable.localRotation = homeRotation;
            }

            // Snapping here places the camera directly on the stored framing, with no ease from a
            // stale pose.
            if (_active)
            {
                SnapToTarget();
            }
        }

        /// <summary>
        /// Frames the hero. While the preview is on, the camera eases from where it is to the new box;
        /// while it is off, the framing is only stored and applied by a snap on the next enable.
        /// </summary>
        public void Frame(PreviewFraming _framing)
        {
            target = _framing;
            // Refit only starts an ease while the preview is on. While it is off, the stored
            // target is snapped to on the next enable.
            Refit();
        }

        /// <summary>
        /// Moves the camera one step along the ease toward the current framing. Ends the ease at once
        /// when the framing cannot be measured.
        /// </summary>
        public void AdvanceEase(float _seconds)
        {
            if (!IsActive || easeElapsed >= EASE_SECONDS)
            {
                return;
            }

            if (!TryGetView(target, out PreviewFramingView view))
            {
                easeElapsed = EASE_SECONDS;
                return;
            }

            // The ease is clamped so it ends exactly on the target. SmoothStep starts and ends at
            // zero speed, and halfway through the blend is 0.5.
            easeElapsed = Mathf.Min(easeElapsed + _seconds, EASE_SECONDS);
            float blend = Mathf.SmoothStep(0f, 1f, easeElapsed / EASE_SECONDS);

            // The target view is measured again each frame, so the ease tracks a box that changes
            // mid-ease.
            Place(Mathf.Lerp(easeFrom.height, view.height, blend), Mathf.Lerp(easeFrom.size, view.size, blend));
        }

        /// <summary>
        /// The camera's view of a framing, or false while there is no camera, no turntable or nothing
        /// to frame. Mutates no camera state.
        /// </summary>
        public bool TryGetView(PreviewFraming _framing, out PreviewFramingView _view)
        {
            _view = default;

            if (previewCamera == null || turntable == null || !TryGetBox(_framing, out Bounds box))
            {
                return false;
            }

            (float centre, float size) = PreviewFit.Fit(box, Aspect(), padding);

            // The fitted centre lies in turntable space. It is converted to the camera parent's
            // space because Place writes localPosition.
            Vector3 world = turntable.TransformPoint(new Vector3(0f, centre, 0f));
            Transform parent = previewCamera.transform.parent;

            _view = new PreviewFramingView
            {
                framing = _framing,
                height = parent != null ? parent.InverseTransformPoint(world).y : world.y,
                size = size
            };

            return true;
        }

        /// <summary>
        /// The framing is fitted to the parts painted at that moment, so changing what the preview wears
        /// means fitting again - or the camera holds its old height and edges along with its old box.
        /// </summary>
        public void Apply(CharacterAppearance _appearance)
        {
            if (model == null)
            {
                return;
            }

            // The view is measured before and after the change, so a re-ease starts only when the
            // fit actually moves or could not be measured before.
            bool wasFitted = TryGetView(target, out PreviewFramingView before);
            model.Apply(_appearance);

            if (!wasFitted || !TryGetView(target, out PreviewFramingView after) || !SameView(before, after))
            {
                Refit();
            }
        }

        /// <summary>
        /// Turns the table by degrees, wrapped into [0, 360). Rotation eases nothing: a drag that lagged
        /// behind its hand would be unusable.
        /// </summary>
        public void Rotate(float _degrees)
        {
            if (turntable == null)
            {
                return;
            }

            // localEulerAngles.y is read back already in [0, 360), and the sum is wrapped again.
            turntable.localRotation = Quaternion.Euler(0f, WrapYaw(turntable.localEulerAngles.y + _degrees), 0f);
        }

        /// <summary>Always [0, 360) for any finite degrees, including negative accumulations.</summary>
        public static float WrapYaw(float _degrees)
        {
            // For example, -30 becomes 330 and 370 becomes 10.
            return Mathf.Repeat(_degrees, 360f);
        }

        private void Refit()
        {
            if (!IsActive)
            {
                return;
            }

            // The ease starts from the camera's actual pose, so an interrupted ease carries on
            // from where it stopped.
            easeFrom = CurrentView();
            easeElapsed = 0f;
        }

        /// <summary>
        /// The region box in turntable space: the authored preview region when one is set, else the
        /// bounds of every enabled renderer. Head framing grows to any worn Hat part that protrudes.
        /// </summary>
        private bool TryGetBox(PreviewFraming _framing, out Bounds _box)
        {
            _box = default;

            if (model == null)
            {
                return false;
            }

            // Authored regions are in the model's local space. The matrix below takes them through
            // world space into turntable space.
            Bounds authored = model.selectedRace?.selectedGender?.previewRegions?.Get(_framing) ?? default;

            if (CustomizablePreviewRegions.IsSet(authored))
            {
                _box = CustomizablePreviewRegions.TransformBounds(authored, turntable.worldToLocalMatrix * model.transform.localToWorldMatrix);

                if (_framing == PreviewFraming.Head)
                {
                    GrowToWorn(CustomizablePartType.Hat, ref _box);
                }

                return true;
            }

            bool found = false;

            // This skips renderers on inactive objects as well as disabled ones.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled)
                {
                    continue;
                }

                Bounds bounds = CustomizablePreviewRegions.TransformBounds(renderer.bounds, turntable.worldToLocalMatrix);

                if (found)
                {
                    _box.Encapsulate(bounds);
                }
                else
                {
                    _box = bounds;
                }

                found = true;
            }

            return found;
        }

        private void GrowToWorn(CustomizablePartType _type, ref Bounds _box)
        {
            // Only the part currently selected for that type counts.
            CustomizablePart part = model.selectedRace?.selectedGender?.FindPart(_type)?.selectedPart;

            if (part?.gameObjects == null)
            {
                return;
            }

            Matrix4x4 toTable = turntable.worldToLocalMatrix;

            foreach (Renderer renderer in WornRenderers(part))
            {
                // The cache includes inactive renderers, so activity is checked at each use.
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                {
                    _box.Encapsulate(MeasureInTable(renderer, toTable));
                }
            }
        }

        /// <summary>
        /// Renderers are cached per part for the component's lifetime, so GetComponentsInChildren
        /// runs only once per part.
        /// </summary>
        private Renderer[] WornRenderers(CustomizablePart _part)
        {
            if (wornRenderers.TryGetValue(_part, out Renderer[] cached))
            {
                return cached;
            }

            List<Renderer> found = new();

            foreach (GameObject piece in _part.gameObjects)
            {
                if (piece != null)
                {
                    // Inactive children are included so that later toggling needs no new scan.
                    found.AddRange(piece.GetComponentsInChildren<Renderer>(true));
                }
            }

            return wornRenderers[_part] = found.ToArray();
        }

        /// <summary>
        /// A skinned renderer's bounds are animation bounds. Bake the mesh and measure that instead;
        /// anything else, or an empty bake, keeps the renderer's bounds.
        /// </summary>
        private static Bounds MeasureInTable(Renderer _renderer, Matrix4x4 _toTable)
        {
            if (_renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
            {
                if (measureMesh == null)
                {
                    // One hidden scratch mesh is shared by every preview and reused for each bake.
                    measureMesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                }

                skinned.BakeMesh(measureMesh, false);
                measureMesh.RecalculateBounds();

                if (measureMesh.vertexCount > 0)
                {
                    return CustomizablePreviewRegions.TransformBounds(measureMesh.bounds, _toTable * skinned.transform.localToWorldMatrix);
                }
            }

            return CustomizablePreviewRegions.TransformBounds(_renderer.bounds, _toTable);
        }

        private static bool SameView(PreviewFramingView _a, PreviewFramingView _b)
        {
            // Approximate comparison keeps float noise from triggering a needless re-ease.
            return Mathf.Approximately(_a.height, _b.height) && Mathf.Approximately(_a.size, _b.size);
        }

        private float Aspect()
        {
            // The camera renders into the texture, so the texture's ratio is the one that gets
            // shown. The camera's aspect is the fallback.
            if (texture != null && texture.height > 0)
            {
                return (float)texture.width / texture.height;
            }

            return previewCamera.aspect;
        }

        private void SnapToTarget()
        {
            // Marks the ease as finished even when the view cannot be measured and the camera
            // stays where it is.
            easeElapsed = EASE_SECONDS;

            if (TryGetView(target, out PreviewFramingView view))
            {
                Place(view.height, view.size);
            }
        }

        private PreviewFramingView CurrentView()
        {
            if (previewCamera == null)
            {
                return default;
            }

            // This reads the same local Y that Place writes, so the ease starts from the camera's
            // real position.
            return new PreviewFramingView
            {
                framing = target,
                height = previewCamera.transform.localPosition.y,
                size = previewCamera.orthographicSize
            };
        }

        /// <summary>
        /// Height goes to local Y only - X and Z keep whatever the camera already has.
        /// </summary>
        private void Place(float _height, float _size)
        {
            if (previewCamera == null)
            {
                return;
            }

            Transform camera = previewCamera.transform;
            Vector3 local = camera.localPosition;
            local.y = _height;
            camera.localPosition = local;

            previewCamera.orthographicSize = _size;
        }
    }
}
