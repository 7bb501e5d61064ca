namespace chronicle
{
    using System;
    using System.Threading.Tasks;
    using UnityEngine;

    /// <summary>
    /// Joins the dedicated server the API says the player belongs to. The assignment is asked from the API again on each attempt,
    /// and transient refusals are retried after a wait.
    /// </summary>
    public static class DedicatedRejoin
    {
        /// <summary>How many times the API is asked before the rejoin gives up.</summary>
        public const int TRIES = 6;

        /// <summary>Seconds waited between attempts.</summary>
        public const double WAIT_SECONDS = 3d;

        /// <summary>A rejoin that finished without a live game - API down, the room gone, the join refused, or an exception thrown - calls <paramref name="_failed"/>.
        /// Transient states retry a few times first.</summary>
        /// <param name="_joinPending">Whether another join is still outstanding: Fusion allows one NetworkRunner per process, so that join and this one cannot both run.</param>
        /// <param name="_delay">The loop's wait between attempts. null waits with Task.Delay.</param>
        public static async Task<bool> Run(Func<Task<ApiResult<Assigned>>> _rejoin, Func<Assigned, Task<bool>> _join, Func<bool> _joinPending, Action _failed, Func<double, Task> _delay = null)
        {
            bool success = false;
            // The default wait is real time; tests can pass a delay that returns at once.
            try { success = await TryRun(_rejoin, _join, _joinPending, _delay ?? (static _s => Task.Delay(TimeSpan.FromSeconds(_s)))); }
            // A failure is logged, not swallowed.
            catch (Exception _exc) { Debug.LogException(_exc); success = false; }

            // Every path that does not succeed, including thrown ones, calls _failed exactly once.
            if (!success)
                _failed?.Invoke();
            return success;
        }

        private static async Task<bool> TryRun(Func<Task<ApiResult<Assigned>>> _rejoin, Func<Assigned, Task<bool>> _join, Func<bool> _joinPending, Func<double, Task> _delay)
        {
            if (_rejoin == null || _join == null)
                return false;

            if (_joinPending?.Invoke() ?? false)
            {
                Debug.LogWarning("DedicatedRejoin: an abandoned matchmaking join is still running - no rejoin now");
                return false;
            }

            for (int attempt = 1; attempt <= TRIES; attempt++)
            {
                // A null answer is treated as a failure with code "no answer", which then goes
                // through the same retry rule.
                ApiResult<Assigned> answer = await _rejoin() ?? ApiResult<Assigned>.Fail(0, "no answer");
                if (answer.Ok)
                {
                    Assigned assigned = answer.Data;
                    // An assignment without a ticket cannot be joined, and retrying does not help.
                    if (assigned == null || string.IsNullOrEmpty(assigned.ticket))
                        return false;

                    // The result of the join is final; a refused join is not retried.
                    return await _join(assigned);
                }

                // A missing seat and any transient refusal retry; everything else ends the rejoin.
                if (!(answer.Code == "MATCHMAKING_NO_SEAT" || MatchmakingClient.IsTransient(answer)) || attempt == TRIES)
                    return false;

                await _delay(WAIT_SECONDS);
            }

            return false;
        }
    }
}
