using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

#pragma warning disable IDE1006   // Wire names are the API's contract.

namespace chronicle
{
    /// <summary>
    /// The matchmaking pools read, shown by the pool status light.
    /// </summary>
    public sealed class PoolStatusData
    {
        /// <summary>green, yellow, or red: the API's rule, used unmodified.</summary>
        public string state;
        /// <summary>
        /// Null regions make the read not good, so the light shows grey.
        /// </summary>
        public List<PoolRegionData> regions;

        /// <summary>When the server took the sample: unused client-side, since freshness is measured here.</summary>
        public double at;
    }

    /// <summary>
    /// The per-region state is not read; the light follows the page-wide state only.
    /// </summary>
    public sealed class PoolRegionData
    {
        public string region;
        /// <summary>
        /// Counts are doubles here and rounded to whole numbers when shown.
        /// </summary>
        public string state;
        public Servers servers;
        public Matches matches;

        /// <summary>People searching in this region.</summary>
        public double queued;

        /// <summary>
        /// Only online and free are shown; total is not read.
        /// </summary>
        public sealed class Servers
        {
            public double total;
            public double online;
            public double free;
        }

        /// <summary>
        /// Running and joinable each get their own tile.
        /// </summary>
        public sealed class Matches
        {
            public double running;
            public double joinable;
        }
    }

    /// <summary>
    /// One entry of a playlist's change log.
    /// </summary>
    public sealed class PlaylistChangeData
    {
        /// <summary>
        /// A change-log entry's time as the API sends it, with its text.
        /// </summary>
        public double at;
        public string change;
    }

    /// <summary>
    /// A season's detail: its dates, playlist and playlist change log.
    /// </summary>
    public sealed class SeasonDetailData
    {
        /// <summary>
        /// Season fields as read; current and the log come only with the detail read.
        /// </summary>
        public string seasonId;
        public string name;
        public double startsAt;
        public double endsAt;
        /// <summary>
        /// Whether the API marks this season as the current one.
        /// </summary>
        public bool current;
        public PlaylistData playlist;
        public List<PlaylistChangeData> playlistLog;
    }
}
