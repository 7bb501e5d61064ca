using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace chronicle
{
	// The world going colourless on death: a global volume whose colour adjustments
	// fully desaturate, faded in through the volume's weight.
	public sealed class DeathFade : MonoBehaviour
	{
		// Full desaturation.
		public const float SATURATION = -100f;

		public const float PRIORITY = 1000f;

		private static DeathFade instance;

		private Volume volume;
		private VolumeProfile profile;

		// Ongoing at `_weight`: creates the effect on first use, moves the weight
		// thereafter. A zero weight before the first use creates nothing.
		public static void Show(float _weight)
		{
			// Weights outside 0..1 are clamped; the component is never removed on Clear, only set
			// to zero weight.
			float weight = Mathf.Clamp01(_weight);
			if (instance == null)
			{
				if (weight <= 0f) return;
				instance = new GameObject(nameof(DeathFade)).AddComponent<DeathFade>();
			}
			instance.volume.weight = weight;
		}

		public static void Clear()
		{
			if (instance != null) instance.volume.weight = 0f;
		}

		// The desaturating profile.
		public static VolumeProfile BuildProfile()
		{
			var p = ScriptableObject.CreateInstance<VolumeProfile>();
			p.Add<ColorAdjustments>(false).saturation.Override(SATURATION);
			return p;
		}

		private void Awake()
		{
			// Layer 0 is put on the volume's object explicitly.
			gameObject.layer = 0;
			profile = BuildProfile();
			volume = gameObject.AddComponent<Volume>();
			volume.isGlobal = true;
			// The high priority puts this global volume's saturation override ahead of scene
			// volumes at lower priority.
			volume.priority = PRIORITY;
			volume.weight = 0f;
			volume.sharedProfile = profile;
		}

		// Destroying the Volume component alone leaves the profile and its
		// overrides alive, so they are destroyed here.
		private void OnDestroy()
		{
			if (profile != null)
			{
				// Overrides are destroyed before their profile, since Add created them as separate
				// objects.
				foreach (var override_ in profile.components) Destroy(override_);
				Destroy(profile);
			}
			if (instance == this) instance = null;
		}
	}
}
