// Stand-in for Fusion.Statistics: the runner's traffic figures. The simulation runs in this process, so no bytes cross a wire.
namespace Fusion.Statistics
{
    public class FusionStatisticsManager
    {
        public FusionStatisticsSnapshot CompleteSnapshot { get; } = new FusionStatisticsSnapshot();
    }

    public class FusionStatisticsSnapshot
    {
        /// <summary>Bytes per second received: none, in one process.</summary>
        public float InBandwidth { get; internal set; }
        /// <summary>Bytes per second sent: none, in one process.</summary>
        public float OutBandwidth { get; internal set; }
    }
}
