/*
 * Declares three empty Unity property attributes and an interaction-provider interface whose
 * default methods let every interaction start and stop.
 */
namespace Fusion.Addons.KCC
{
    using UnityEngine;

    public sealed class DisabledInPlayModeAttribute : PropertyAttribute
    {
    }

    public sealed class KCCLayerAttribute : PropertyAttribute
    {
    }

    public sealed class KCCProcessorReferenceAttribute : PropertyAttribute
    {
    }

    public interface IKCCInteractionProvider
    {
        /// <summary>
        /// Default interface bodies apply only to implementers that do not override them.
        /// </summary>
        public bool CanStartInteraction(KCC kcc, KCCData data)
        {
            return true;
        }

        public bool CanStopInteraction(KCC kcc, KCCData data)
        {
            return true;
        }
    }
}
