using System;
using System.Threading.Tasks;
using Fusion;

namespace chronicle.UI
{
    /// <summary>
    /// A seat that will still be there after the shutdown is outwaited inline.
    /// A seat that does not come back is abandoned to the lobby with <see cref="backToLobby" />.
    /// </summary>
    public sealed class JoinRecovery
    {
        /// <summary>
        /// In seconds, as are the clock and delay below.
        /// </summary>
        public const double RETRY_SECONDS = 2;
        public const double ABANDON_SECONDS = 10;

        public Action backToLobby;

        /// <summary>Still in the lobby — the surface can fail on its own underneath a connecting seat.</summary>
        public Func<bool> inLobby;

        /// <summary>The room has already been refused — a resend only earns the same answer instead.</summary>
        public Func<bool> notFound;

        public Func<double> clock;
        public Func<double, Task> delay;

        /// <summary>
        /// Built for the search screen, with every hook filled and timing on a real clock, not the
        /// game clock.
        /// </summary>
        public static JoinRecovery ForSearch() => new()
        {
            backToLobby = MatchmakingLobby.BackToLobby,
            inLobby = MatchmakingLobby.InLobby,
            notFound = () => NetworkManager.LastJoinFailure == ShutdownReason.GameNotFound,
            clock = () => UnityEngine.Time.realtimeSinceStartupAsDouble,
            delay = s => Task.Delay(TimeSpan.FromSeconds(s)),
        };

        /// <summary>A stalled rejoin has nowhere else to land but the lobby it came from.</summary>
        public static JoinRecovery ForRejoin() => new() { backToLobby = MatchmakingLobby.BackToLobby };

        /// <summary>
        /// Timing needs both a clock and a delay; either one missing turns it off.
        /// </summary>
        internal bool Times => clock != null && delay != null;
    }
}
