using UnityEngine;

namespace EvraRex
{
    [System.Serializable]
    public class AudioChannel
    {
        public string name;
        public AudioClip file;
        /// <summary>
        /// Degrees, mapped to stereo pan in AudioMixerChannel.CreateSource.
        /// </summary>
        [Range(-180, 180)] public float position;
        public bool crossfade;
        [Range(0.0f, 1.0f)] public float volume = 1.0f;
        public bool loop = true;
        /// <summary>
        /// Interval and repeatsPerInterval are used only when loop is false.
        /// </summary>
        [Range(1, 60)] public int interval = 1; // Minutes (min. 1, max. 1 hour)
        [Range(1, 100)] public int repeatsPerInterval = 1; // Times the clip plays in every interval (min. 1, max. 100)

    }
}
