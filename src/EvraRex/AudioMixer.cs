/*
 * Plays one AudioMix at a time on a GameObject. Start builds and starts an AudioMixerChannel per
 * AudioChannel, then runs a coroutine on that object's MonoBehaviour that updates every channel
 * each frame. Play and Pause are forwarded to the channels. Stop ends the coroutine, discards the
 * channels and forgets the mix, so a later Start with the same mix rebuilds it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace EvraRex
{
    public class AudioMixer
    {
        /// <summary>
        /// Only read when channels are built, so changing it affects the next Start and not the
        /// running channels.
        /// </summary>
        public bool debug;
        private AudioMix currentMix;
        private GameObject gameObject;
        private MonoBehaviour host;
        private AudioMixerGroup mixerGroup;
        private List<AudioMixerChannel> activeChannels = new List<AudioMixerChannel>();
        private Coroutine updateLoop;

        public AudioMixer(GameObject _gameObject)
        {
            gameObject = _gameObject;
            // With no MonoBehaviour on the object, host stays null and Start runs no update loop,
            // so the channels never receive Update calls.
            host = _gameObject.GetComponent<MonoBehaviour>();
            mixerGroup = chronicle.AudioManager.Instance.GetAudioMixerGroup(chronicle.AudioMixerType.Environment);
        }

        public void Start(AudioMix _mix)
        {
            // Passing the mix that is already playing does nothing. Any other mix replaces the
            // current one through Stop.
            if (_mix == null || _mix == currentMix) return;
            Stop();
            _mix.channels.ForEach(c => activeChannels.Add(new AudioMixerChannel(gameObject, c, mixerGroup, debug)));
            currentMix = _mix;
            activeChannels.ForEach(c => c.Start());

            if (host != null)
            {
                updateLoop = host.StartCoroutine(UpdateLoop());
            }
        }

        public void Play()
        {
            activeChannels.ForEach(c => c.Play());
        }

        public void Pause()
        {
            activeChannels.ForEach(c => c.Pause());
        }

        public void Stop()
        {
            if (updateLoop != null && host != null)
            {
                host.StopCoroutine(updateLoop);
            }
            updateLoop = null;
            activeChannels.ForEach(c => c.Stop());
            activeChannels.Clear();
            currentMix = null;
        }

        /// <summary>
        /// Updates every channel once per frame. Timing comes from each channel's dsp based
        /// clock rather than Time.time, so it does not depend on Time.timeScale.
        /// </summary>
        private IEnumerator UpdateLoop()
        {
            while (true)
            {
                for (int i = 0; i < activeChannels.Count; i++)
                {
                    activeChannels[i].Update();
                }
                yield return null;
            }
        }
    }
}
