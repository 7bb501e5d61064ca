/*
 * Plays a looping background track and a list of one-shot clips at set times after the object
 * starts. Awake sorts the timed sounds by start time, so Update can treat the count of sources
 * already made as the index of the next sound due. Each sound gets its own AudioSource, routed to
 * a mixer group that AudioManager looks up by type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle
{
	public class AudioPlayer : MonoBehaviour
	{
		[Range(0f, 1f)]
		public float volume = 1f;
		public AudioClip bgMusic;
		public AudioMixerType type;
		[System.Serializable]
		public class Sounds
		{
			public AudioClip file;
			public float start;
			[Range(0f, 1f)]
			public float volume;
			public AudioMixerType type;
		}
		public List<Sounds> soundAtTime = new List<Sounds>();
		private AudioSource bgMusicSource;
		private float playedTime;
		private List<AudioSource> soundSources = new List<AudioSource>();

		private void Awake()
		{
			// Update depends on this ascending order to stop at the first sound not yet due.
			soundAtTime.Sort((a, b) => a.start.CompareTo(b.start));
		}

		private void Start()
		{
			if (bgMusic != null)
			{
				bgMusicSource = CreateSource(bgMusic, volume);
				bgMusicSource.loop = true;
				bgMusicSource.outputAudioMixerGroup = AudioManager.Instance.GetAudioMixerGroup(type);
				bgMusicSource.Play();
			}
		}

		private void Update()
		{
			// Starting at soundSources.Count skips sounds already started, so each sound plays
			// only once.
			for (int i = soundSources.Count; i < soundAtTime.Count; i++)
			{
				var sound = soundAtTime[i];
				if (sound.start > playedTime)
					break;
				
				var newSource = CreateSource(sound.file, sound.volume);
				newSource.outputAudioMixerGroup = AudioManager.Instance.GetAudioMixerGroup(sound.type);
				newSource.Play();
				soundSources.Add(newSource);
			}
			
			// Time is added after the check, so sounds with a start of 0 or below play on the
			// first frame.
			playedTime += Time.deltaTime;
		}

		private AudioSource CreateSource(AudioClip clip, float _volume)
		{
			var source = gameObject.AddComponent<AudioSource>();
			source.clip = clip;
			// A volume of 0 is read as full volume, for example a sound left at 0 plays at 1.
			source.volume = _volume == 0 ? 1 : _volume;
			source.loop = false;
			return source;
		}
	}
}
