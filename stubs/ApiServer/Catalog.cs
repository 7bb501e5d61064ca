// Stand-in for the game's web API: the seasons, playlists and regions it serves, read from its
// settings (appsettings.json, "Api:Seasons", "Api:Progression", "Api:Regions").
namespace ApiServer
{
    public class Rules { public int minPlayers { get; set; } public int capacity { get; set; } public int fillSeconds { get; set; } public int matchSeconds { get; set; } }

    public class PlaylistMode { public string mode { get; set; } public List<string> maps { get; set; } public Rules rules { get; set; } }

    public class Playlist { public List<string> regions { get; set; } public List<PlaylistMode> modes { get; set; } }

    public class PlaylistChange { public long at { get; set; } public string change { get; set; } }

    public class Season
    {
        public string seasonId { get; set; }
        public string name { get; set; }
        public long startsAt { get; set; }
        public long endsAt { get; set; }
        public Playlist playlist { get; set; }
        public List<PlaylistChange> playlistLog { get; set; } = new();

        /// <summary>Running now: started, and its end not reached.</summary>
        public bool Current(long _now) => startsAt <= _now && _now < endsAt;
    }

    public class Catalog
    {
        public List<Season> Seasons = new();
        public Playlist Progression;
        public List<string> Regions = new();

        public static Catalog From(IConfiguration _config) => new Catalog
        {
            Seasons = _config.GetSection("Api:Seasons").Get<List<Season>>() ?? new(),
            Progression = _config.GetSection("Api:Progression").Get<Playlist>(),
            Regions = _config.GetSection("Api:Regions").Get<List<string>>() ?? new(),
        };

        public Season CurrentSeason(long _now) => Seasons.Find(s => s.Current(_now));
    }
}
