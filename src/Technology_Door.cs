using UnityEngine;

/// <summary>
/// A door moved by Animator triggers. It is opened or closed directly, or by EventManager events
/// that carry a matching doorID.
/// </summary>
public class Technology_Door : MonoBehaviour
{
    public uint doorID;             // Unique identifier for this door
    public GameObject doorToMove;   // The door mesh / transform to move
    public AudioClip doorAudio;     // Sound to play on open/close

    private bool isOpen = false;
    private Animator anim;          // Animator to trigger doors visually
    private AudioSource source;

    /// <summary>
    /// Open the door (via animation trigger).
    /// </summary>
    public void OpenDoor()
    {
        // A repeated open is ignored, so the trigger and the sound fire only when the state
        // changes.
        if (isOpen) return;

        isOpen = true;
        anim.SetTrigger("OpenDoor");
        source?.Play();
    }

    /// <summary>
    /// Close the door (via animation trigger).
    /// </summary>
    public void CloseDoor()
    {
        if (!isOpen) return;

        isOpen = false;
        anim.SetTrigger("CloseDoor");
        source?.Play();
    }

    /// <summary>
    /// Toggle the door state.
    /// </summary>
    public void ToggleDoor()
    {
        if (isOpen) CloseDoor();
        else OpenDoor();
    }

    void Awake()
    {
        // Assume animator is handling the door movement
        anim = GetComponent<Animator>();

        // Setup AudioSource if a clip is set
        if (doorAudio != null)
        {
            // The source is created only when a clip is set, so it stays null otherwise; the
            // null-conditional Play calls rely on that.
            source = gameObject.AddComponent<AudioSource>();
            source.clip = doorAudio;
            source.loop = false;
            source.playOnAwake = false;
        }
    }

    void Start()
    {
        // Listen for open/close events from EventManager
        chronicle.EventManager.Instance.onOpenDoor += HandleOpenDoor;
        chronicle.EventManager.Instance.onCloseDoor += HandleCloseDoor;
    }

    /// <summary>
    /// Unsubscribing keeps EventManager from calling back into a destroyed door.
    /// </summary>
    void OnDestroy()
    {
        chronicle.EventManager.Instance.onOpenDoor -= HandleOpenDoor;
        chronicle.EventManager.Instance.onCloseDoor -= HandleCloseDoor;
    }

    /// <summary>
    /// Every door receives every event, so each door keeps only the events carrying its own doorID.
    /// </summary>
    private void HandleOpenDoor(uint _doorID)
    {
        if (_doorID != doorID) return;
        OpenDoor();
    }

    private void HandleCloseDoor(uint _doorID)
    {
        if (_doorID != doorID) return;
        CloseDoor();
    }
}
