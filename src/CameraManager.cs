/*
 * Keeps one CameraManager that, each LateUpdate, places the main camera relative to a target
 * GameObject and holds an orthographic minimap camera above that target. In Free mode the camera
 * sits distance units along the normalized offset in the target's local space and looks back along
 * that offset. In Ego mode it sits at the unit's eyes and looks along their forward. While a death
 * body with an animator is set, PlaceDeathView takes over from target placement, and assigning a
 * new target ends it. OnValidate repeats the placement so inspector edits show outside Play Mode.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace chronicle
{
public class CameraManager : MonoBehaviour
{
    public enum MainCameraMode {
        Free,
        Ego
    }

    [Header("Core")]
    [SerializeField]
    private Camera _mainCamera;
    [SerializeField]
    private Camera _minimapCamera;
    
    /// <summary>
    /// LateUpdate reads this every frame, so a change takes effect on the next frame.
    /// </summary>
    public MainCameraMode mode;
    [Header("Main Camera")]
    public float distance = 10f;
    /// <summary>
    /// Only the direction counts for position, because the offset is normalized before it is
    /// scaled. For example, (0,2,-2) with distance 10 gives about (0,7.07,-7.07) in the target's
    /// local space. Its negation is the look direction.
    /// </summary>
    public Vector3 offsetPosition = Vector3.up;

    [Header("Minimap")]
    public float minimapSize = 5f;
    public bool useMinimap = true;

    /// <summary>
    /// This cache is filled by the target setter and by Init. It is null when the target has no
    /// UnitBase, and Ego mode then falls back to the target's own transform.
    /// </summary>
    private UnitBase cameraTarget_unit;

    // The body that owns the camera while the local player is dead; the view eases out
    // from where the camera was at the moment of death.
    private UnitBase deathBody;
    /// <summary>
    /// deathViewFrom is the fixed start of the ease-out lerp. deathViewSince is the start time
    /// whose elapsed time goes to DeathCamera.Blend.
    /// </summary>
    private Vector3 deathViewFrom;
    private float deathViewSince;

    /// <summary>
    /// This height is along the target's local up axis. TransformPoint applies the target's scale,
    /// so a target scaled by 2 puts the minimap camera 1000 units up.
    /// </summary>
    private const float MINIMAP_DISTANCE = 500f;

    [SerializeField]
    [InspectorName("Target")]
    private GameObject cameraTarget;

    private static CameraManager _instance;

    public static CameraManager Instance {
        get {
            // It only logs; callers still get null back.
            if(_instance == null)
                Debug.LogError("CameraManager instance is null!");

            return _instance;
        }
    }

    public GameObject target {
        get => cameraTarget;
        set {
            cameraTarget = value;
            // Refreshing the cache here keeps targetUnit in step with target.
            cameraTarget_unit = value.GetComponent<UnitBase>();
            deathBody = null; // manual assignment takes the camera back
        }
    }
    public UnitBase targetUnit => cameraTarget_unit;

    public Camera mainCamera => _mainCamera;
    public Camera minimapCamera => _minimapCamera;

    public void Zoom(float _amount) {
        // A positive amount moves the camera closer. Distance 10 with Zoom(3) gives 7, and
        // Zoom(-45) from 10 is clamped to 50.
        distance = Mathf.Clamp(distance - _amount, 2, 50);
    }

    // Hands the camera to the given body until a new target is assigned.
    public void ShowDeathView(UnitBase _body) {
        // A repeat call for the same body returns early, so the ease-out is not restarted.
        if (_body == null || deathBody == _body)
            return;

        deathBody = _body;
        deathViewSince = Time.time;
        deathViewFrom = mainCamera != null ? mainCamera.transform.position : _body.transform.position;
    }

    void Init() {
        // Init runs only from Awake. It covers a target set in the inspector, which bypasses the
        // setter and its cache refresh.
        if(cameraTarget != null) {
            cameraTarget_unit = cameraTarget.GetComponent<UnitBase>();
        }
    }

    void Awake() {
        Debug.Log("- " + EvraRex.Debug.Colorize("[CameraManager]", EvraRex.Debug.blue) + " loaded");

        // A second instance destroys its own GameObject and returns before Init, so the first one
        // stays registered.
        if (_instance != null && _instance != this) {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        Init();
    }

    void OnDestroy() {
        // Only the registered instance clears the field, so a destroyed duplicate does not null
        // out the live one.
        if(_instance == this) {
            _instance = null;
        }
    }

    void OnValidate() {
        if(mainCamera != null && target != null) {
            // UnitBase is read fresh here rather than from the cache, because Awake may not have
            // run in the editor.
            UnitBase unit = target.GetComponent<UnitBase>();
            Transform targetEyes = mode == MainCameraMode.Ego && unit?.eyes != null ? unit?.eyes : target.transform;

            switch (mode) {
                case MainCameraMode.Free:
                    // TransformPoint applies the eyes' rotation and scale as well as their
                    // position.
                    mainCamera.transform.position = targetEyes.TransformPoint(offsetPosition.normalized * distance);
                    MainCameraLookInDirection(targetEyes.TransformDirection(-offsetPosition), Vector3.up);
                    break;

                case MainCameraMode.Ego:
                    mainCamera.transform.position = targetEyes.TransformPoint(Vector3.zero);
                    MainCameraLookInDirection(targetEyes.forward, Vector3.up);
                    break;
            }
        }

        if(minimapCamera != null) {
            minimapCamera.gameObject.SetActive(useMinimap);
            minimapCamera.orthographicSize = minimapSize;

            if(target != null) {
                minimapCamera.transform.position = target.transform.TransformPoint(new Vector3(0, MINIMAP_DISTANCE, 0));
            }
        }
    }

    void LateUpdate() {
        if(mainCamera != null) {
            // A death body whose animator is null does not get the death view; the camera falls
            // back to target placement.
            if (deathBody != null && deathBody.currentAnimator != null) {
                PlaceDeathView();
            } else if(target != null) {
                Transform targetEyes = mode == MainCameraMode.Ego && targetUnit?.eyes != null ? targetUnit?.eyes : target.transform;

                switch (mode) {
                    case MainCameraMode.Free:
                        mainCamera.transform.position = targetEyes.TransformPoint(offsetPosition.normalized * distance);
                        MainCameraLookInDirection(targetEyes.TransformDirection(-offsetPosition), Vector3.up);
                        break;

                    case MainCameraMode.Ego:
                        mainCamera.transform.position = targetEyes.TransformPoint(Vector3.zero);
                        MainCameraLookInDirection(targetEyes.forward, Vector3.up);
                        break;
                }
            }
        }

        if(minimapCamera != null) {
            // Each value is compared first, so SetActive and orthographicSize are written only
            // when they differ.
            if(useMinimap != minimapCamera.gameObject.activeSelf) {
                minimapCamera.gameObject.SetActive(useMinimap);
            }

            if(minimapSize != minimapCamera.orthographicSize) {
                minimapCamera.orthographicSize = minimapSize;
            }

            if(target != null) {
                minimapCamera.transform.position = target.transform.TransformPoint(new Vector3(0, MINIMAP_DISTANCE, 0));
            }
        }
    }

    // Over-the-shoulder of the body, easing out from the position the camera had at the
    // moment of death, the view pulled in where scenery would block the straight line -
    // triggers do not block the ray.
    void PlaceDeathView() {
        // Focus and position start from the animated child's position, but the direction comes
        // from the body root's forward.
        Transform animated = deathBody.currentAnimator.transform;
        Vector3 focus = DeathCamera.Focus(animated.position);
        Vector3 desired = DeathCamera.Position(animated.position, deathBody.transform.forward);

        Vector3 to = desired - focus;
        float length = to.magnitude;
        // The length check avoids dividing by zero when desired equals focus. ~0 makes every layer
        // able to block the ray.
        if (length > 0f && Physics.Raycast(focus, to / length, out RaycastHit hit, length, ~0, QueryTriggerInteraction.Ignore)) {
            desired = DeathCamera.StopShort(focus, desired, hit.distance);
        }

        // desired is recomputed every frame, so the lerp tracks a moving body. Vector3.Lerp clamps
        // the blend factor to 0..1.
        mainCamera.transform.position = Vector3.Lerp(deathViewFrom, desired, DeathCamera.Blend(Time.time - deathViewSince));
        // The camera aims from wherever the lerp placed it, so it stays on the focus throughout
        // the ease-out.
        MainCameraLookInDirection(focus - mainCamera.transform.position, Vector3.up);
    }

    private void MainCameraLookInDirection(Vector3 _direction, Vector3 _up) {
        if(mainCamera == null)
            return;

        mainCamera.transform.rotation = Quaternion.LookRotation(_direction.normalized, _up);
    }
}
}
