using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace chronicle
{
    /// <summary>One count on a region card, with its optional total and its wording key.</summary>
    public readonly struct PoolTileView
    {
        /// <summary>
        /// The count shown, its optional total (the n in "3 / n"), and the wording key chosen for
        /// that count.
        /// </summary>
        public readonly PoolTile tile;
        public readonly long value;
        public readonly long? of;
        public readonly string labelKey;

        public PoolTileView(PoolTile _tile, long _value, long? _of, string _labelKey)
        {
            tile = _tile;
            value = _value;
            of = _of;
            labelKey = _labelKey;
        }
    }

    /// <summary>One region's card: its name and its counts.</summary>
    public sealed class PoolRegionView
    {
        /// <summary>
        /// The region's name, uppercased, and four tiles in a fixed order.
        /// </summary>
        public string region;
        public IReadOnlyList<PoolTileView> tiles;
    }

    /// <summary>Strongly typed language key for every matchmaking pool-status traffic light state.</summary>
    public static class PoolStatusLabels
    {
        /// <summary>
        /// Keys share this prefix; LabelKeys lists every one this screen asks for.
        /// </summary>
        public const string ROOT = "general.poolStatus.";
        public const string LABEL = "general.poolStatus.label";
        public const string STATE_GREEN = "general.poolStatus.state.green";
        public const string STATE_YELLOW = "general.poolStatus.state.yellow";
        public const string STATE_RED = "general.poolStatus.state.red";
        public const string STATE_GREY = "general.poolStatus.state.grey";
        public const string STATE_OFFLINE = "general.poolStatus.state.offline";
        public const string HEADER_GREEN = "general.poolStatus.header.green";
        public const string TILE_PREFIX = "general.poolStatus.tile.";
        public const string NO_REGION = "general.poolStatus.noRegion";
        public const string UNKNOWN = "general.poolStatus.unknown";

        /// <summary>
        /// One count's wording key: the tile's noun with a singular or plural suffix.
        /// </summary>
        public static string TileKey(PoolTile _tile, long _count)
        {
            // Any tile other than the first three reads as searching.
            string noun = _tile switch
            {
                PoolTile.Servers => "servers",
                PoolTile.Matches => "matches",
                PoolTile.Seats => "seats",
                _ => "searching",
            };
            // Only exactly 1 is singular; 0 and 2 both take ".other".
            return TILE_PREFIX + noun + (_count == 1 ? ".one" : ".other");
        }

        /// <summary>Every key this screen can request, for a resource-completeness check.</summary>
        public static IReadOnlyList<string> LabelKeys
        {
            get
            {
                // Every tile contributes both plural forms, via counts 1 and 2.
                List<string> keys = new() { LABEL, HEADER_GREEN, STATE_GREEN, STATE_YELLOW, STATE_RED, STATE_GREY, STATE_OFFLINE, NO_REGION, UNKNOWN };

                // Enumerated so a new PoolTile adds its keys without editing this list.
                foreach (PoolTile tile in Enum.GetValues(typeof(PoolTile)))
                {
                    keys.Add(TileKey(tile, 1));
                    keys.Add(TileKey(tile, 2));
                }

                return keys;
            }
        }
    }

    /// <summary>
    /// The queue page's traffic light: the API's own verdict, shown as it came.
    ///
    /// No client recomputation. The one local judgement is stale data: a verdict older than
    /// <see cref="STALE_SECONDS"/> is shown as grey, so red/yellow/green on screen always means a
    /// recent poll answered.
    /// </summary>
    public sealed class PoolStatusModel
    {
        /// <summary>How often the queue page asks.</summary>
        public const double POLL_SECONDS = 10d;

        /// <summary>
        /// Grey over stale data, with headroom so one slow poll cannot grey a healthy page.
        /// </summary>
        public const double STALE_SECONDS = 30d;

        /// <summary>Small margin so the grey deadline falls just past the stale boundary.</summary>
        const double GREY_MARGIN_SECONDS = 0.001;

        /// <summary>
        /// Seconds on any monotonic scale; freshness is measured on it, not from the server's
        /// timestamp.
        /// </summary>
        readonly Func<double> clock;
        /// <summary>
        /// The last successful read; null until one arrives.
        /// </summary>
        PoolStatusData last;
        /// <summary>
        /// Clock time the last read arrived; its age decides staleness.
        /// </summary>
        double receivedAt;

        /// <summary>
        /// A null clock throws here rather than on the first staleness check.
        /// </summary>
        public PoolStatusModel(Func<double> _clock) => clock = _clock ?? throw new ArgumentNullException(nameof(_clock));

        /// <summary>The page's verdict, already downgraded to grey when the data under it is stale.</summary>
        public PoolLight Light => IsGood ? LightOf(last.state) : PoolLight.Grey;

        /// <summary>Regions as the API listed them, in its own order.</summary>
        public IReadOnlyList<PoolRegionData> Regions => IsGood ? last.regions : Array.Empty<PoolRegionData>();

        /// <summary>
        /// Red with no server online in any region: the whole fleet is offline.
        /// </summary>
        public bool IsOffline
        {
            // Checked only when Red, which already implies a good read with regions; zero regions
            // counts as offline.
            get { return Light == PoolLight.Red && last.regions.All(r => Count(r?.servers?.online) == 0); }
        }

        /// <summary>A fresh read with regions and a verdict this build knows.</summary>
        bool IsGood => last is not null && last.regions is not null && LightOf(last.state) != PoolLight.Grey && clock() - receivedAt <= STALE_SECONDS;

        /// <summary>One whole read; a failed poll keeps the previous one.</summary>
        public void Accept(ApiResult<PoolStatusData> _result)
        {
            if (_result is null || !_result.Ok || _result.Data is null) return;

            // Replaced whole, so verdict and regions always come from the same read.
            last = _result.Data;
            receivedAt = clock();
        }

        /// <summary>The read's verdict word; anything this build was not written against is grey.</summary>
        public static PoolLight LightOf(string _state) => _state switch
        {
            "green" => PoolLight.Green,
            "yellow" => PoolLight.Yellow,
            "red" => PoolLight.Red,
            _ => PoolLight.Grey,
        };

        /// <summary>The state as a word.</summary>
        public string StateWord(Func<string, string> _label) => Light switch
        {
            PoolLight.Green => _label(PoolStatusLabels.STATE_GREEN),
            PoolLight.Yellow => _label(PoolStatusLabels.STATE_YELLOW),
            PoolLight.Red => _label(IsOffline ? PoolStatusLabels.STATE_OFFLINE : PoolStatusLabels.STATE_RED),
            _ => _label(PoolStatusLabels.STATE_GREY),
        };

        /// <summary>Seconds until the current data turns grey, so the caller can sleep to it rather than checking every frame.</summary>
        public double GreyDueIn()
        {
            // Already grey or empty: no deadline to wait for.
            if (!IsGood) return double.PositiveInfinity;

            // E.g. received at 100 and now 110: 20.001 s; once overdue it reports 0, never
            // negative.
            return Math.Max(0, receivedAt + STALE_SECONDS + GREY_MARGIN_SECONDS - clock());
        }

        /// <summary>The light's name as assistive technology reads it.</summary>
        public string AccessibleName(Func<string, string> _label) => Fill(_label(PoolStatusLabels.LABEL), ("state", StateWord(_label)));

        /// <summary>
        /// Green gets its own headline; the others reuse the state word, including offline.
        /// </summary>
        public string Header(Func<string, string> _label)
        {
            // Light is grey when IsGood is false, so a stale read never gets the green header.
            if (Light == PoolLight.Green) return _label(PoolStatusLabels.HEADER_GREEN);
            return StateWord(_label);
        }

        /// <summary>One card per region, in the order listed; empty under grey, which carries no counts.</summary>
        public IReadOnlyList<PoolRegionView> RegionViews()
        {
            // Counts are never shown under grey, fresh or not.
            if (!IsGood) return Array.Empty<PoolRegionView>();

            return last.regions.Select(RegionView).ToList();
        }

        /// <summary>The message area's key: unknown when there is no good read, no-region when the read listed none, otherwise null.</summary>
        public string MessageKey
        {
            get
            {
                // Covers no read yet, a stale read, a missing region list or an unknown verdict.
                if (!IsGood) return PoolStatusLabels.UNKNOWN;

                // A good read with an empty list is not grey, so the light still shows while no
                // cards do.
                return last.regions.Count == 0 ? PoolStatusLabels.NO_REGION : null;
            }
        }

        /// <summary>
        /// Header, message and region counts joined into one plain tooltip string.
        /// </summary>
        public string TooltipText(Func<string, string> _label)
        {
            // Read first so the header, message and counts come from the same view of the data.
            IReadOnlyList<PoolRegionView> regions = RegionViews();
            List<string> lines = new() { Header(_label) };

            string situation = MessageKey;
            if (situation is not null) lines.Add(_label(situation));

            foreach (PoolRegionView region in regions)
            {
                lines.Add(region.region);

                foreach (PoolTileView tile in region.tiles)
                {
                    // Servers show "free / online"; the others show a bare count, all with
                    // invariant digits.
                    lines.Add((tile.of.HasValue ? Text(tile.value) + " / " + Text(tile.of.Value) : Text(tile.value)) + " " + _label(tile.labelKey));
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// A null region or missing group reads as zero counts and an empty name.
        /// </summary>
        static PoolRegionView RegionView(PoolRegionData _region)
        {
            // The servers tile's wording follows online, its total, not free.
            long online = Count(_region?.servers?.online);
            long running = Count(_region?.matches?.running);
            long joinable = Count(_region?.matches?.joinable);
            long queued = Count(_region?.queued);

            return new PoolRegionView
            {
                region = (_region?.region ?? string.Empty).ToUpperInvariant(),
                tiles = new[]
                {
                    new PoolTileView(PoolTile.Servers, Count(_region?.servers?.free), online, PoolStatusLabels.TileKey(PoolTile.Servers, online)),
                    new PoolTileView(PoolTile.Matches, running, null, PoolStatusLabels.TileKey(PoolTile.Matches, running)),
                    new PoolTileView(PoolTile.Seats, joinable, null, PoolStatusLabels.TileKey(PoolTile.Seats, joinable)),
                    new PoolTileView(PoolTile.Searching, queued, null, PoolStatusLabels.TileKey(PoolTile.Searching, queued)),
                },
            };
        }

        /// <summary>
        /// Rounded, not truncated, so 2.6 reads 3; absent reads 0.
        /// </summary>
        static long Count(double? _value) => _value.HasValue ? (long)Math.Round(_value.Value) : 0;
        /// <summary>
        /// Invariant so digits never take the player's culture formatting.
        /// </summary>
        static string Text(long _value) => _value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Replaces every "{name}" in the template; unknown placeholders stay as they are, and a
        /// null template gives an empty string.
        /// </summary>
        static string Fill(string _template, params (string name, string value)[] _values)
        {
            string text = _template ?? string.Empty;

            foreach ((string name, string value) in _values)
            {
                // Values are inserted literally, so a value holding braces is not treated as a
                // placeholder.
                text = text.Replace("{" + name + "}", value);
            }

            return text;
        }
    }
}
