using Fusion;

namespace chronicle
{
    /// <summary>True when a missing killer maps to the SDK's absent-player sentinel.
    /// PlayerRef is a struct; .None is default(PlayerRef).</summary>
    public static class KillAttribution
    {
        public static bool IsBotKill(PlayerRef? _killer)
        {
            // A null killer is not a bot kill. Only a present value equal to PlayerRef.None
            // counts.
            return _killer.HasValue && _killer.Value == PlayerRef.None;
        }
    }
}
