/*
 * Start runs as a coroutine. It uses the backdrop scene if it is already loaded, otherwise loads
 * it additively and waits for the load. Show then makes that scene active, looks for the anchor
 * among its root objects and sets the camera to the anchor's pose. From then on, LateUpdate sets
 * the camera to the anchor's position every frame, with a sine sway added to the anchor's
 * rotation. This overrides any camera movement made earlier in the frame. If the load fails, or
 * the camera or anchor is missing, cameraTransform stays null and LateUpdate does nothing.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using SceneLoading = UnityEngine.SceneManagement.SceneManager;

namespace chronicle
{
    /// <summary>
    /// Loads a backdrop scene additively behind the Start scene's menu and holds the main camera at the
    /// backdrop's anchor with a slow sway. Turns off the minimap and the Start scene's own light.
    /// </summary>
    public class MenuBackdrop : MonoBehaviour
    {
        /// <summary>The backdrop scene loaded by default.</summary>
        public const string SCENE_NAME = "MenuBackdrop_Crypt";

        /// <summary>Its root GameObject, whose transform is the camera's pose.</summary>
        public const string ANCHOR_NAME = "MenuCameraAnchor";

        [Header("Backdrop")]
        [SerializeField] private string sceneName = SCENE_NAME;

        [Header("Camera")]
        [SerializeField] private float fieldOfView = 50f;

        /// <summary>
        /// With the defaults, pitch swings by ±0.5° and yaw by ±1.5°.
        /// </summary>
        [Tooltip("Sway amplitude in degrees: x = pitch, y = yaw.")]
        [SerializeField] private Vector2 driftDegrees = new Vector2(0.5f, 1.5f);

        /// <summary>
        /// LateUpdate treats any value below 1 as 1, so zero or a negative value cannot divide by
        /// zero.
        /// </summary>
        [Tooltip("Seconds for one full yaw sway.")]
        [SerializeField] private float driftPeriod = 45f;

        [Header("Start Scene")]
        [SerializeField] private CameraManager cameraManager;

        [Tooltip("The Start scene's own sun. Switched off while the backdrop shows, so the map is lit only by its own lights.")]
        [SerializeField] private Light startSceneLight;

        private Transform cameraTransform;
        private Transform anchor;

        private System.Collections.IEnumerator Start()
        {
            Scene scene = SceneLoading.GetSceneByName(sceneName);

            if (!scene.isLoaded)
            {
                AsyncOperation load = SceneLoading.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

                // A null operation means no load was started, so the backdrop is skipped.
                if (load == null)
                {
                    yield break;
                }

                yield return load;
                // The Scene fetched before the load is looked up again here, because the loaded
                // scene is only valid through a fresh lookup.
                scene = SceneLoading.GetSceneByName(sceneName);

                if (!scene.IsValid() || !scene.isLoaded)
                {
                    yield break;
                }
            }

            Show(scene);
        }

        private void LateUpdate()
        {
            if (cameraTransform == null || anchor == null)
            {
                return;
            }

            // Pitch sways at half the yaw's rate, so the two never retrace each other.
            float angle = Time.unscaledTime * 2f * Mathf.PI / Mathf.Max(1f, driftPeriod);

            // The angle grows by 2π every driftPeriod seconds of unscaled time, so pausing the
            // game does not stop the sway. With 45 s, yaw peaks at 11.25 s, and pitch takes 90 s
            // for a full cycle.
            Quaternion sway = Quaternion.Euler(
                Mathf.Sin(angle * 0.5f) * driftDegrees.x,
                Mathf.Sin(angle) * driftDegrees.y,
                0f);

            // The sway is multiplied after the anchor's rotation, so it turns about the anchor's
            // own axes.
            cameraTransform.SetPositionAndRotation(anchor.position, anchor.rotation * sway);
        }

        private void Show(Scene _scene)
        {
            // Once this scene is active, it supplies the lighting settings and receives newly
            // created objects.
            SceneLoading.SetActiveScene(_scene);

            foreach (GameObject root in _scene.GetRootGameObjects())
            {
                // Only root objects are checked. If several roots share the name, the last one
                // wins.
                if (root.name == ANCHOR_NAME)
                {
                    anchor = root.transform;
                }
            }

            Camera backdropCamera = cameraManager != null ? cameraManager.mainCamera : Camera.main;

            if (backdropCamera != null && anchor != null)
            {
                cameraTransform = backdropCamera.transform;
                backdropCamera.fieldOfView = fieldOfView;

                // The camera starts at the unswayed pose, so it is placed correctly before the
                // first LateUpdate runs.
                cameraTransform.SetPositionAndRotation(anchor.position, anchor.rotation);
            }
            else
            {
                Debug.LogWarning($"MenuBackdrop: no camera or no '{ANCHOR_NAME}' in [{_scene.name}]");
            }

            if (cameraManager != null)
            {
                // The minimap and the Start scene light are switched off even when no camera or
                // anchor was found.
                cameraManager.useMinimap = false;
            }

            if (startSceneLight != null)
            {
                startSceneLight.enabled = false;
            }
        }
    }
}
