/*
 * Puts every renderer under the preview object on a dedicated rendering layer with custom-provided
 * light probes. It repeats this whenever the customizable model below it fires onApplied.
 * CharacterViewer shows a look, given as bytes, on its assigned model.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace chronicle
{
    public class CharacterPreviewIsolation : MonoBehaviour
    {
        public const int RENDERING_LAYER = 7;
        /// <summary>
        /// Only bit 7 is set (1 &lt;&lt; 7 = 128), matching RENDERING_LAYER.
        /// </summary>
        public const uint RENDERING_LAYER_MASK = 128u;
        Customizable model;

        void Awake()
        {
            Apply();
        }

        void OnDestroy()
        {
            if (model != null)
                model.onApplied -= Apply;
        }

        public void Apply()
        {
            // Subscribing first means renderers the model creates when it applies a look are
            // re-tagged on its next onApplied.
            Bind();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.renderingLayerMask = RENDERING_LAYER_MASK;
                renderer.lightProbeUsage = LightProbeUsage.CustomProvided;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            }
        }

        void Bind()
        {
            if (model != null)
                return;
            model = GetComponentInChildren<Customizable>(true);
            if (model != null)
                model.onApplied += Apply;
        }
    }

    public class CharacterViewer : MonoBehaviour
    {
        [SerializeField] private Customizable model;
        CharacterViewerLook look;
        bool warned;

        public Customizable Model => model;

        public bool ShowLook(byte[] _wire)
        {
            if (model == null)
            {
                // Warns once per viewer but still reports failure on every call.
                if (!warned)
                    Debug.LogWarning($"CharacterViewer '{name}': no model assigned - the Character window's portrait keeps the prefab's look");
                warned = true;
                return false;
            }
            // The look helper is created on first use and then reused.
            look ??= new CharacterViewerLook(model);
            return look.Show(_wire);
        }
    }
}
