/*
 * Central sound playback and volume control. Static PlaySound spawns a copy of audioSourcePrefab
 * for each call, configures its AudioSource and starts it, while PlayAudio and PlayUISound only
 * choose the mixer group it is routed into. Volume levels are kept per mixer type in PlayerPrefs
 * as linear values and pushed to the Unity mixer as decibels, and Start replays all stored levels
 * once Awake has registered the instance. A single static instance is kept, and duplicates destroy
 * themselves.
 */
using EvraRex;
using UnityEngine;
using UnityEngine.Audio;
using Debug = EvraRex.Debug;

namespace chronicle
{
    public class AudioManager : MonoBehaviour
    {
        private static AudioManager _instance;
        public static AudioManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.LogError("AudioManager instance is null!");
                }
                return _instance;
            }
        }
        /// <summary>
        /// Lets callers test for the manager without the error log that the Instance getter writes
        /// when it is missing.
        /// </summary>
        public static bool Exists => _instance != null;



        [Header("Core")]
        public AudioSourceBehavior audioSourcePrefab;
        public UnityEngine.Audio.AudioMixer mixer;
        public AudioMixerGroup mixerGroupMaster;
        public AudioMixerGroup mixerGroupBackgroundMusic;
        public AudioMixerGroup mixerGroupEnvironment;
        public AudioMixerGroup mixerGroupSoundEffects;
        public AudioMixerGroup mixerGroupUI;



        /// <summary>
        /// A level that was never saved reads back as 1, which is full volume.
        /// </summary>
        public static float GetMixerVolume(AudioMixerType _type) => PlayerPrefs.GetFloat($"Audio_{GetMixerVolumeName(_type)}", 1);
        public static void SetMixerVolume(AudioMixerType _type, float _volume)
        {
            string mixerName = GetMixerVolumeName(_type);
            // An unmapped type yields an empty name, and then nothing is stored or sent to the
            // mixer.
            if (mixerName != "")
            {
                PlayerPrefs.SetFloat($"Audio_{mixerName}", _volume);
                float volume = (_volume * 100) - 80;
                // Converts the linear level to decibels for the exposed mixer parameter: 1 gives 0
                // dB, 0.5 gives about -6 dB, and 0 is clamped to 0.0001, giving -80 dB instead of
                // negative infinity. PlayerPrefs keeps the unclamped value.
                volume = Mathf.Log10(Mathf.Clamp(_volume, .0001f, 1f)) * 20f;
                Instance.mixer.SetFloat(mixerName, volume);
            }
        }


        public static AudioSource PlayAudio(AudioClip _audio, bool _loop = false, float _volume = 1, AudioMixerType _type = AudioMixerType.Master, GameObject _target = null, bool _asChild = false) => PlaySound(_audio, _loop, _volume, _target, _asChild, Instance?.GetAudioMixerGroup(_type));
        public static AudioSource PlayUISound(AudioClip _audio, float _volume = 1) => PlaySound(_audio, false, _volume, null, false, Instance?.mixerGroupUI);
        public static AudioSource PlaySound(AudioClip _audio, bool _loop = false, float _volume = 1, GameObject _target = null, bool _asChild = false, AudioMixerGroup _mixerGroup = null)
        {
            if (_audio == null) return null;
            if (Instance == null) return null;

            // Once the null check above has passed, Instance always supplies its own GameObject
            // here, so the spatial settings further down apply to every call and untargeted sounds
            // are positioned at the manager.
            if (_target == null)
            {
                _target = Instance?.gameObject;
            }

            AudioSourceBehavior audioSourceBehavior; 
            if (_target == null)
            {
                audioSourceBehavior = Instantiate(Instance?.audioSourcePrefab);
            }
            else
            {
                // A non-child source is placed at the target's current position and stays there,
                // while a child source follows the target as it moves.
                if(!_asChild)
                {
                    audioSourceBehavior = Instantiate(Instance?.audioSourcePrefab, _target.transform.position, Quaternion.identity);
                }
                else
                {
                    audioSourceBehavior = Instantiate(Instance?.audioSourcePrefab, _target.transform);
                }
                
            }
            AudioSource audioSource = audioSourceBehavior.audioSource;
            
            audioSource.clip = _audio;
            audioSource.volume = _volume;
            audioSource.loop = _loop;
            if(_target != null)
            {
                // Fully 3D with linear rolloff: full volume within 1 unit, falling to silence at
                // 30 units.
                audioSource.spatialBlend = 1f;
                audioSource.spatialize = true;
                audioSource.rolloffMode = AudioRolloffMode.Linear;
                audioSource.minDistance = 1f;
                audioSource.maxDistance = 30f;
            }
            // With no group given, the output group set on the prefab is kept.
            if(_mixerGroup != null)
            {
                audioSource.outputAudioMixerGroup = _mixerGroup;
            }

            audioSourceBehavior.Play();

            // Returning the source lets callers stop or adjust a looping sound later.
            return audioSourceBehavior.audioSource;
        }


        void LoadMixer()
        {
            SetMixerVolume(AudioMixerType.Master, GetMixerVolume(AudioMixerType.Master));
            SetMixerVolume(AudioMixerType.Music, GetMixerVolume(AudioMixerType.Music));
            SetMixerVolume(AudioMixerType.SoundEffects, GetMixerVolume(AudioMixerType.SoundEffects));
            SetMixerVolume(AudioMixerType.Environment, GetMixerVolume(AudioMixerType.Environment));
            SetMixerVolume(AudioMixerType.UI, GetMixerVolume(AudioMixerType.UI));
        }
        public AudioMixerGroup GetAudioMixerGroup(AudioMixerType _type)
        {
            switch(_type)
            {
                case AudioMixerType.Master:
                    return mixerGroupMaster;
                case AudioMixerType.UI:
                    return mixerGroupUI;
                case AudioMixerType.Music:
                    return mixerGroupBackgroundMusic;
                case AudioMixerType.Environment:
                    return mixerGroupEnvironment;
                case AudioMixerType.SoundEffects:
                    return mixerGroupSoundEffects;
                default:
                    return null;
            }
        }
        static string GetMixerVolumeName(AudioMixerType _type)
        {
            switch(_type)
            {
                case AudioMixerType.Master:
                    return "Master_Volume";
                case AudioMixerType.Music:
                    return "Music_Volume";
                case AudioMixerType.UI:
                    return "UI_Volume";
                case AudioMixerType.Environment:
                    return "Env_Volume";
                case AudioMixerType.SoundEffects:
                    return "SFX_Volume";
                default:
                    return "";
            }
        }


        void Awake()
        {
            Debug.Log($"- {Debug.Colorize("[AudioManager]", Debug.blue)} loaded");
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }


        void Start()
        {
            // Runs in Start, after this instance has registered itself in Awake, because
            // SetMixerVolume writes through the static Instance.
            LoadMixer();
        }
    }
}
