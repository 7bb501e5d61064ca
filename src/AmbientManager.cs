/*
 * Plays named ambient mixes through one scene-wide component. The inspector-filled mixes list is
 * searched by id, and the matching entry is handed to an AudioMixer object that this component
 * builds for itself in Awake; play, pause and stop forward straight to that object. A static
 * instance is registered in Awake and cleared in OnDestroy, and any later copy destroys its own
 * GameObject.
 */
using System.Collections.Generic;
using System.Linq;
using EvraRex;
using UnityEngine;
using Debug = EvraRex.Debug;

namespace chronicle
{
    public class AmbientManager : MonoBehaviour
    {
        private static AmbientManager _instance;
        public static AmbientManager Instance
        {
            get
            {
                // The getter logs when no instance is registered but still returns null, so
                // callers that reach it before Awake or after teardown must handle null
                // themselves.
                if (_instance == null)
                {
                    Debug.LogError("AmbientManager instance is null!");
                }
                return _instance;
            }
        }

        public List<AudioMix> mixes;
        AudioMixer audioMixer;





        public void PlayMix(string _mixId)
        {
            // Ids are matched exactly, and if two mixes share an id the earlier one in the list is
            // played. An unknown id logs and returns without touching whatever the mixer is
            // already playing.
            AudioMix mix = mixes.FirstOrDefault(m => m.id == _mixId);
            if (mix == null)
            {
                Debug.LogError($"Mix with ID '{_mixId}' not found!");
                return;
            }
            Debug.Log(Debug.Colorize("[AmbientManager]:", Debug.yellow) + $" playing {Debug.Colorize($"[{mix.id}]", Debug.blue)}");
            audioMixer.Start(mix);
        }
        public void Play()
        {
            Debug.Log(Debug.Colorize("[AmbientManager]:", Debug.yellow) + $" continue ambient mix");
            audioMixer.Play();
        }
        public void Pause()
        {
            Debug.Log(Debug.Colorize("[AmbientManager]:", Debug.yellow) + $" pausing ambient mix");
            audioMixer.Pause();
        }
        public void Stop()
        {
            Debug.Log(Debug.Colorize("[AmbientManager]:", Debug.yellow) + $" stopping ambient mix");
            audioMixer.Stop();
        }


        void Awake()
        {
            string mixList = "";
            mixes.ForEach(m => mixList += $"\n  - {Debug.Colorize($"[{m.id}]", Debug.yellow)}");
            Debug.Log($"- {Debug.Colorize("[AmbientManager]", Debug.blue)} loaded{mixList}");
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            audioMixer = new(gameObject);
            _instance = this;
        }
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        

        
    }
}
