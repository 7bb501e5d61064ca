// Stand-in for the Fusion Physics add-on's RunnerSimulatePhysics3D: the runner component that steps 3D physics each tick, scaled by DeltaTimeMultiplier.
using UnityEngine;

namespace Fusion.Addons.Physics
{
    /// <summary>
    /// On the runner's GameObject. Once the runner simulates, physics is stepped by the runner instead of
    /// Unity's own loop: each tick advances it by the tick's time times DeltaTimeMultiplier (0 holds every
    /// body still). Unity's own stepping comes back when this component goes.
    /// </summary>
    public class RunnerSimulatePhysics3D : SimulationBehaviour
    {
        SimulationMode? unityMode;

        public float DeltaTimeMultiplier { get; set; } = 1f;

        public override void FixedUpdateNetwork()
        {
            if (unityMode == null) {
                unityMode = UnityEngine.Physics.simulationMode;
                UnityEngine.Physics.simulationMode = SimulationMode.Script;
            }
            float step = Runner.DeltaTime * DeltaTimeMultiplier;
            if (step > 0f) UnityEngine.Physics.Simulate(step);
        }

        private void OnDestroy()
        {
            if (unityMode != null) UnityEngine.Physics.simulationMode = unityMode.Value;
        }
    }
}
