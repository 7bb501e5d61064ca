/*
 * Keeps one GlobalManager that persists across scene loads. The first instance activates loadOrder
 * and then activateAfterLoad, in list order. A later copy activates only its own activateAfterLoad
 * objects, and not at all in server mode, then destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
public class GlobalManager : MonoBehaviour
{
    [Header("Core")]
    [SerializeField]
    private List<GameObject> loadOrder = new();  // initialize first!

    [Header("Instance")]
    [SerializeField]
    private List<GameObject> activateAfterLoad = new();
    
    private static GlobalManager _instance;

    public static GlobalManager Instance
    {
        get
        {
            if(_instance == null)
                Debug.LogError("GlobalManager instance is null!");
            return _instance;
        }
    }

    void Awake() {
        if(_instance == null) {
            Debug.Log("- " + EvraRex.Debug.Colorize("[GlobalManager]", EvraRex.Debug.blue) + " loaded");
            // Only the first instance is kept alive across scene loads.
            DontDestroyOnLoad(gameObject);
            _instance = this;

            loadOrder.ForEach(_o => {
                _o.SetActive(true);
            });

            activateAfterLoad.ForEach(_o => {
                _o.SetActive(true);
            });
        } else {
            // This happens before Destroy, so a duplicate's activateAfterLoad objects are still
            // switched on outside server mode.
            if(!ServerMode.IsActive) {
                activateAfterLoad.ForEach(_o => {
                    _o.SetActive(true);
                });
            } 

            Destroy(gameObject);
        }
    }

    void OnDestroy() {
        if(_instance == this) {
            _instance = null;
        }
    }
}
}
