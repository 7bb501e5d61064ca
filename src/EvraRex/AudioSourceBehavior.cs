/*
 * Adds its own AudioSource for one-shot playback. After Play is called, the physics-step check
 * destroys the whole GameObject once the source has stopped playing.
 */
using UnityEngine;

namespace EvraRex
{
    public class AudioSourceBehavior : MonoBehaviour
    {
        public AudioSource audioSource { get; private set; }
        /// <summary>
        /// Stays false until Play is called, so an idle source does not destroy the object.
        /// </summary>
        private bool played;

        private void Awake()
        {
            // Add an AudioSource to this object
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
        }

        private void FixedUpdate()
        {
            if (!audioSource.isPlaying && played)
            {
                Destroy(gameObject); // Remove the object once playback has finished
            }
        }

        public void Play()
        {
            played = true;
            audioSource.Play();
        }
    }
}
