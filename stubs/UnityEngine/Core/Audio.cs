// Stand-in for Unity's audio: clips, sources and mixers as state holders; nothing is heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
        public int samples => (int)(length * frequency);
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 2;
    }

    /// <summary>Plays a clip in game time: isPlaying stays true for the clip's length unless it loops.</summary>
    public class AudioSource : Behaviour
    {
        double startedAt = double.NegativeInfinity;
        bool paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get => isPlaying ? (float)(Time.timeAsDouble - startedAt) : 0f; set => startedAt = Time.timeAsDouble - value; }
        public bool isPlaying => clip != null && !paused && startedAt > double.NegativeInfinity && (loop || Time.timeAsDouble - startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play() { paused = false; startedAt = Time.timeAsDouble; }
        public void PlayDelayed(float _delay) { paused = false; startedAt = Time.timeAsDouble + _delay; }
        /// <summary>Starts at the given audio-clock time (AudioSettings.dspTime).</summary>
        public void PlayScheduled(double _dspTime) => PlayDelayed((float)(_dspTime - AudioSettings.dspTime));
        public void Stop() { startedAt = double.NegativeInfinity; paused = false; }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        public void PlayOneShot(AudioClip _clip) => PlayOneShot(_clip, 1f);
        public void PlayOneShot(AudioClip _clip, float _volumeScale) { }
    }

}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }

    /// <summary>Holds the exposed parameters the game sets; reads give back what was set.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new();
        public bool SetFloat(string _name, float _value) { parameters[_name] = _value; return true; }
        public bool GetFloat(string _name, out float _value) => parameters.TryGetValue(_name, out _value);
    }
}

namespace UnityEngine
{
    public static class AudioSettings
    {
        /// <summary>The audio clock in seconds; headless, it runs with real time.</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
