using System;
using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// The version gate's state: asks the API which version it wants, compares it with this build's own,
    /// and keeps asking while running.
    /// </summary>
    public sealed class MultiplayerVersionGate
    {
        /// <summary>How soon to ask again after a read that could not say.</summary>
        public const double RETRY_SECONDS = 5d;

        /// <summary>How soon to ask again for the verdict once one has been said.</summary>
        public const double RECHECK_SECONDS = 60d;

        /// <summary>
        /// Fixed at construction; a gate that does not apply never fetches and reads Ok from the
        /// start.
        /// </summary>
        readonly bool applies;
        /// <summary>
        /// Returns an envelope; a throw is handled as a read that could not say.
        /// </summary>
        readonly Func<Awaitable<ApiResult<InfoData>>> fetch;
        readonly Func<double> now;

        bool running;
        bool inFlight;
        /// <summary>
        /// Bumped by End so a read still out from a previous session is discarded when it lands.
        /// </summary>
        int generation;
        /// <summary>
        /// Infinity until the first read settles, so Tick never fetches before Begin.
        /// </summary>
        double nextFetchAt = double.PositiveInfinity;

        public MultiplayerVersionGate(bool _applies, string _own, Func<Awaitable<ApiResult<InfoData>>> _fetch, Func<double> _now)
        {
            applies = _applies;
            Own = _own;
            fetch = _fetch;
            now = _now;
            // A gate that does not apply reports Ok at once so nothing waits on it.
            Verdict = _applies ? VersionVerdict.Checking : VersionVerdict.Ok;
        }

        public VersionVerdict Verdict { get; private set; }

        /// <summary>What the API asked for, for the on-screen line; null while unknown.</summary>
        public string Required { get; private set; }

        public string Own { get; }
        public bool Applies => applies;

        public event Action Changed;

        /// <summary>
        /// Begin fetches immediately rather than waiting for Tick.
        /// </summary>
        public void Begin()
        {
            if (!applies) return;
            running = true;
            Fetch();
        }

        public void Tick()
        {
            // Tick never fetches while a read is out, so reads never overlap.
            if (!applies || !running || inFlight) return;
            if (now() >= nextFetchAt) Fetch();
        }

        /// <summary>Stop asking, and discard any read still under way.</summary>
        public void End()
        {
            running = false;
            // Cleared here because the discarded read returns before reaching its own clear.
            inFlight = false;
            generation++;
            nextFetchAt = double.PositiveInfinity;
        }

        /// <summary>
        /// async void: exceptions from the fetch are caught inside; nothing awaits this.
        /// </summary>
        async void Fetch()
        {
            // A read is already under way.
            if (inFlight) return;

            inFlight = true;
            int mine = generation;
            ApiResult<InfoData> result;

            // A throw counts the same as a failed read and schedules a retry.
            try { result = await fetch(); }
            catch (Exception) { result = null; }

            // The session may have ended while the read was under way; it no longer speaks for this one.
            if (mine != generation || !running) return;

            // Only cleared for the live session; a stale read returned above without touching
            // state.
            inFlight = false;

            // A failed read keeps the last verdict and Required rather than falling back to
            // Checking.
            if (result is not null && result.Ok && result.Data is not null)
            {
                nextFetchAt = now() + RECHECK_SECONDS;

                // Outdated whenever GameVersion.Matches says no; Required shows what the API asked
                // for.
                Set(GameVersion.Matches(result.Data.version, Own) ? VersionVerdict.Ok : VersionVerdict.Outdated, result.Data.version);
            }
            else
            {
                nextFetchAt = now() + RETRY_SECONDS;
            }
        }

        void Set(VersionVerdict _verdict, string _required)
        {
            // Changed fires only on an actual change, so rechecks that agree raise no event.
            if (_verdict == Verdict && _required == Required) return;

            Verdict = _verdict;
            Required = _required;
            Changed?.Invoke();
        }
    }
}
