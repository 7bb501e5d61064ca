/*
 * Keeps one MapManager per scene. On Awake it starts the background ambient mix when an id is set,
 * then activates loadOrder and activateAfterLoad in order. Enabling and disabling resume and pause
 * the ambient, and destruction stops it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
public class MapManager : MonoBehaviour
{
    [Header("Core")]
    public List<GameObject> loadOrder = new();

    [Header("Instance")]
    public List<GameObject> activateAfterLoad = new();
    
    private static MapManager _instance;

    public string backgroundAmbientId;

    public static MapManager Instance
    {
        get
        {
            if(_instance == null)
                Debug.LogError("MapManager instance is null!");
            return _instance;
        }
    }

    void Init() {
        if(!string.IsNullOrEmpty(backgroundAmbientId)) {
            AmbientManager.Instance?.PlayMix(backgroundAmbientId);
        }

        loadOrder.ForEach(_o => {
            _o.SetActive(true);
        });

        activateAfterLoad.ForEach(_o => {
            _o.SetActive(true);
        });
    }

    void Awake() {
        Debug.Log("- " + EvraRex.Debug.Colorize("[MapManager]", EvraRex.Debug.blue) + " loaded");

        if (_instance != null && _instance != this) {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        Init();
    }

    void OnEnable() {
        // This skips the ambient call while no MapManager is registered.
        if(_instance == null)
            return;

        AmbientManager.Instance?.Play();
    }

    void OnDisable() {
        if(_instance == null)
            return;

        AmbientManager.Instance?.Pause();
    }

    void OnDestroy() {
        // This runs before the instance check, so every destroyed MapManager stops the ambient,
        // including a duplicate destroyed in Awake.
        AmbientManager.Instance?.Stop();

        if(_instance == this) {
            _instance = null;
        }
    }
}
}
