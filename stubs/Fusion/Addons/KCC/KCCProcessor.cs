// Stand-in for the Fusion KCC add-on's processors: IKCCProcessor, KCCProcessor and the stage interfaces a KCC step runs them through.
using UnityEngine;

namespace Fusion.Addons.KCC
{
    /// <summary>Something that takes part in a KCC's steps, in priority order (higher first).</summary>
    public interface IKCCProcessor
    {
        bool IsActive(KCC kcc);
        float GetPriority(KCC kcc);
    }

    /// <summary>A processor component. It takes part in each stage whose interface it implements.</summary>
    public abstract class KCCProcessor : MonoBehaviour, IKCCProcessor
    {
        public virtual bool IsActive(KCC kcc) => isActiveAndEnabled;

        public virtual float GetPriority(KCC kcc) => 0f;
    }

    /// <summary>A stage of the KCC step; processors implementing it are executed in that stage.</summary>
    public interface IKCCStage<TStage>
    {
        void Execute(TStage stage, KCC kcc, KCCData data);
    }

    /// <summary>Stage: dynamic velocity (gravity and jumps are applied before it).</summary>
    public interface ISetDynamicVelocity : IKCCStage<ISetDynamicVelocity>
    {
    }

    /// <summary>Stage: the kinematic direction (the input direction is set before it).</summary>
    public interface ISetKinematicDirection : IKCCStage<ISetKinematicDirection>
    {
    }

    /// <summary>Stage: the kinematic speed.</summary>
    public interface ISetKinematicSpeed : IKCCStage<ISetKinematicSpeed>
    {
    }

    /// <summary>Stage: the kinematic velocity (direction times speed is set before it).</summary>
    public interface ISetKinematicVelocity : IKCCStage<ISetKinematicVelocity>
    {
    }

    /// <summary>Stage object of the step after the move and the ground check.</summary>
    public sealed class AfterMoveStep
    {
        internal static readonly AfterMoveStep Instance = new AfterMoveStep();
    }

    /// <summary>Stage: after the move and the ground check of a step.</summary>
    public interface IAfterMoveStep : IKCCStage<AfterMoveStep>
    {
    }
}
