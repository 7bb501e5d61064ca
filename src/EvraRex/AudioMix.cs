/*
 * Asset holding an id, a description and the list of channels an AudioMixer plays together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvraRex
{
    [CreateAssetMenu(fileName = "AudioMix", menuName = "EvraRex/AudioMix")]
    public class AudioMix : ScriptableObject
    {
        public string id;
        public string description;
        public List<AudioChannel> channels;
    }
}
