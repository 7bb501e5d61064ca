using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace chronicle.UI
{
    /// <summary>
    /// The matchmaking side of the Multiplayer lobby: which playlists the API says can be
    /// played right now and how to put labels on them, the join of a found match, and
    /// "play again".
    /// </summary>
    public static class MatchmakingLobby
    {
        /// <summary>The API's own word for "no mode preference".</summary>
        public const string ANY = "any";

        /// <summary>The translation keys this class resolves.</summary>
        public const string ROOT = "general.matchmaking.";
        public const string SEASON_TITLE = ROOT + "picker.season";
        public const string SEASON_ENDS = ROOT + "picker.seasonEnds";
        public const string REGION_TITLE = ROOT + "picker.region";
        public const string REGION_ONLY = ROOT + "picker.regionOnly";
        public const string MODE_TITLE = ROOT + "picker.mode";
        public const string MAPS_TITLE = ROOT + "picker.maps";
        public const string SELECTED = ROOT + "picker.selected";
        public const string MODE_DETAIL = ROOT + "picker.modeDetail";
        public const string MORE_MODES = ROOT + "picker.moreModes";
        public const string EMPTY = ROOT + "picker.empty";
        public const string QUICK_JOIN = ROOT + "quickJoin";
        public const string QUICK_JOIN_HINT = ROOT + "quickJoinHint";
        public const string SEARCH = ROOT + "search";
        public const string SEARCHING_TITLE = ROOT + "searchingTitle";
        public const string QUEUE_LINE = ROOT + "queueLine";
        public const string QUEUE_PAIR = ROOT + "queuePair";
        public const string RULES_MODES = ROOT + "rules.modes";
        public const string RULES_PLAYERS = ROOT + "rules.players";
        public const string RULES_LENGTH = ROOT + "rules.length";
        public const string RULES_REGION = ROOT + "rules.region";
        public const string RULES_RANGE = ROOT + "rules.range";
        public const string RULES_MINUTES = ROOT + "rules.minutes";
        public const string SEARCHING = ROOT + "searching";
        public const string FOUND = ROOT + "found";
        public const string ESTIMATE = ROOT + "estimate";
        public const string NO_ESTIMATE = ROOT + "noEstimate";
        public const string CANCEL = ROOT + "cancel";
        public const string MATCH_FOUND = ROOT + "matchFound";
        public const string JOINING = ROOT + "joining";
        public const string JOINING_HINT = ROOT + "joiningHint";
        public const string JOIN_FAILED_TITLE = ROOT + "joinFailedTitle";
        public const string SEARCH_FAILED_TITLE = ROOT + "searchFailedTitle";
        public const string JOIN_FAILED_HINT = ROOT + "joinFailedHint";
        public const string SEARCH_AGAIN = ROOT + "searchAgain";
        public const string LOBBY = ROOT + "lobby";
        public const string PLAY_AGAIN = ROOT + "playAgain";
        public const string PLAY_AGAIN_QUEUE = ROOT + "playAgainQueue";
        public const string REGION_PREFIX = ROOT + "region.";                  // "general.matchmaking.region.eu" -> "EU"
        /// <summary>The shared Search/Host words for the switch.</summary>
        public const string SWITCH_SEARCH = "menu.multiplayer.switch.search";
        public const string SWITCH_HOST = "menu.multiplayer.switch.host";
        public const string MONTH_PREFIX = "general.month.";                   // "general.month.5"

        private static MatchmakingClient client;

        // The single refresh that may be going; a second call returns at once instead of
        // queueing up a second fetch.
        private static bool refreshing;

        // The match the last join entered; the game scene's reader takes it once.
        private static QueueChoice? queuedMatch;

        // The client whose join gave up and sent the player back to the lobby.
        private static MatchmakingClient failedJoin;

        // Counts the joins started, so a late abandoned join does not shut a newer one down.
        private static int joinGeneration;

        /// <summary>What the API's playlists document says is playable right now, or null until the
        /// first read lands (or when the read fails).</summary>
        public static PlaylistsData Playlists { get; private set; }

        /// <summary>Whether the ranked host policy's switch is set to server.</summary>
        public static bool IsServer => RankedHostPolicy.Current.Switch == RankedSwitch.Server;

        /// <summary>When the playlists document was last read; null until the first read.</summary>
        public static double? LastReadAt { get; private set; }

        /// <summary>How often <see cref="Set"/> has been given a read.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// A read or a refusal changed what the lobby shows. <see cref="ResetForTests"/> clears
        /// the subscribers along with the state.
        /// </summary>
        public static event Action changed;

        /// <summary>The client for this player, whatever page asks first.</summary>
        public static MatchmakingClient Client
        {
            get
            {
                if (client != null) return client;

                // made and the joiner close over each other: the joiner takes the finished
                // client at use time.
                MatchmakingClient made = null;
                // The joiner is built before the client exists, so it reads the client through
                // this closure at call time; the closure only runs after the assignment below has
                // set made.
                Func<Assigned, Task<bool>> joiner = JoinFor(
                    NetworkManager.JoinAssigned,
                    () => made,
                    NetworkManager.LeaveServer,
                    JoinRecovery.ForSearch());
                made = new MatchmakingClient(
                    new ApiMatchmakingApi(),
                    joiner,
                    () => Time.realtimeSinceStartupAsDouble);
                // The client is cached on first use, so every later caller gets this same object
                // until CancelAndReset, Use or ResetStatics replaces it.
                client = made;
                return client;
            }
        }

        /// <summary>Every label key this class can show.</summary>
        public static IReadOnlyList<string> LabelKeys => new[]
        {
            SEASON_ENDS, REGION_TITLE, REGION_ONLY, MODE_TITLE, MAPS_TITLE,
            SELECTED, MODE_DETAIL, MORE_MODES, EMPTY, QUICK_JOIN, QUICK_JOIN_HINT,
            SEARCH, SEARCHING_TITLE, QUEUE_LINE, SEARCHING, FOUND, ESTIMATE, NO_ESTIMATE,
            CANCEL, MATCH_FOUND, JOINING, JOINING_HINT, JOIN_FAILED_TITLE,
            SEARCH_FAILED_TITLE, JOIN_FAILED_HINT, SEARCH_AGAIN, LOBBY, PLAY_AGAIN,
            PLAY_AGAIN_QUEUE, SEASON_TITLE, REGION_PREFIX + "eu", SWITCH_SEARCH,
            SWITCH_HOST, ROOT + "joinFailed", QUEUE_PAIR,
            // The Ranked page's rules footer
            RULES_MODES, RULES_PLAYERS, RULES_LENGTH, RULES_REGION, RULES_RANGE, RULES_MINUTES
        };

        /// <summary>The client if one has been built - a reader that must not build one uses this.</summary>
        public static MatchmakingClient ClientIfAny => client;

        /// <summary>
        /// Accepts a read. <c>null</c> - the read failed, or the server has nothing
        /// published - is taken at its word: the document has not arrived.
        /// </summary>
        public static void Set(PlaylistsData _playlists)
        {
            Playlists = _playlists;
            // The policy sees the matchmaking section even when the read is null, so a failed read
            // also reaches the host policy.
            RankedHostPolicy.Current.Observe(_playlists?.matchmaking);

            // A served read ends a refusal.
            Refusal = null;
            // Version grows on every read, failed ones included, so a watcher can tell a new
            // answer from an unchanged one.
            Version++;
            changed?.Invoke();
        }

        /// <summary>One read, as the API answered it; anything but a good answer is taken as a miss.</summary>
        public static void Apply(ApiResult<PlaylistsData> _result)
        {
            // A failed answer and a thrown read both end in Set(null), so the lobby falls back to
            // "not arrived" either way.
            Set(_result is { Ok: true } ? _result.Data : null);
        }

        /// <summary>Reads the playlists in the background; a second call while one is running returns at once.</summary>
        public static async void RefreshInBackground()
        {
            if (refreshing) return;
            refreshing = true;
            // The read time is stamped before the await, so the re-read interval counts from the
            // start of a read and a slow read does not trigger a second one.
            LastReadAt = Time.realtimeSinceStartupAsDouble;
            try
            {
                Apply(await API.GetPlaylists(BuildVersion.Current(),
                    SceneListHash.OfRunningBuild()));
            }
            catch (Exception error)
            {
                Debug.LogWarning("MatchmakingLobby: reading the playlists threw - " + error.GetBaseException().Message);
                Set(null);
            }
            finally
            {
                // Cleared in finally, so a thrown read still lets the next refresh run.
                refreshing = false;
            }
        }

        /// <summary>
        /// The refusal code the last read was answered with, or null when the last read
        /// was served.
        /// </summary>
        public static string Refusal { get; private set; }

        /// <summary>
        /// Records a refusal's code; any code but the two matchmaking refusals leaves the
        /// last answer standing. A recorded one is announced through <see cref="changed"/>.
        /// </summary>
        public static void NoteRefusal(string _code)
        {
            // Only these two codes are recorded; any other refusal returns before changed fires,
            // so subscribers hear nothing.
            if (_code != "MATCHMAKING_OFF" && _code != "MATCHMAKING_BUILD_UNSERVED") return;

            Refusal = _code;
            changed?.Invoke();
        }

        /// <summary>
        /// Whether the document is due a re-read: always when there is no read yet,
        /// otherwise once the policy's re-read interval has passed (ten seconds when
        /// hurried).
        /// </summary>
        public static bool RereadDue(double _now, double? _lastRead, RankedHostPolicy _policy, bool _hurry)
        {
            // With no read yet, a read is always due, whatever the policy says.
            if (!(_lastRead is double lastRead)) return true;

            double cycle = _hurry ? 10d :
                (_policy ?? RankedHostPolicy.Current).RereadSeconds;
            // For example, a read at 100 s with a 10 s hurried cycle is due again from 110 s on.
            return _now - lastRead >= cycle;
        }

        /// <summary>
        /// <see cref="RereadDue(double, double?, RankedHostPolicy, bool)"/> without hurry.
        /// </summary>
        public static bool RereadDue(double _now, double? _lastRead, RankedHostPolicy _policy)
        {
            return RereadDue(_now, _lastRead, _policy, false);
        }

        /// <summary>
        /// Starts a refresh when one is due - hurried while nothing has been read yet or a
        /// search is queued; true when a refresh was started.
        /// </summary>
        public static bool RereadIfDue(double _now)
        {
            // Hurried while nothing has arrived or a search sits queued, so the playlists stay
            // fresh when the player is waiting on them.
            bool hurry = Playlists == null || client is { State: MatchmakingState.Queued };
            if (!RereadDue(_now, LastReadAt, RankedHostPolicy.Current, hurry)) return false;

            RefreshInBackground();
            return true;
        }

        /// <summary>The document's playlist for a ruleset the player can ask for - or null
        /// when the document names none (not published, or an empty playlist).</summary>
        public static PlaylistData PlaylistFor(MatchRulesetType _ruleset)
        {
            PlaylistData playlist;
            switch (_ruleset)
            {
                case MatchRulesetType.Progression: playlist = Playlists?.progression?.playlist; break;
                case MatchRulesetType.Season: playlist = Playlists?.season?.playlist; break;
                default: playlist = null; break;
            }
            // A playlist with no modes counts as none, so pickers and play again treat it the same
            // as an unpublished one.
            return playlist is { modes: { Count: > 0 } } ? playlist : null;
        }

        /// <summary>
        /// The match the last join entered - once, where the game scene's reader looks.
        /// </summary>
        public static bool TakeQueuedMatch(out QueueChoice _choice)
        {
            // The match is handed out at most once; a second call returns false with a default
            // choice.
            _choice = queuedMatch ?? default;
            bool had = queuedMatch.HasValue;
            queuedMatch = null;
            return had;
        }

        /// <summary>The "play again" button's answer: only on a server build, only for a
        /// ruleset with a playable playlist, and for a season only while it has not ended.</summary>
        public static bool CanPlayAgain(QueueChoice _choice, DateTimeOffset _now)
        {
            if (!IsServer) return false;

            MatchRulesetType? ruleset = RulesetOf(_choice.ruleset);
            if (ruleset == null || PlaylistFor(ruleset.Value) == null) return false;

            if (ruleset == MatchRulesetType.Season)
            {
                PlaylistsData.Season season = Playlists?.season;
                // endsAt is in Unix seconds; a season whose end equals now counts as ended.
                if (season == null || season.endsAt <= _now.ToUnixTimeSeconds())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the lobby to a search-able state: drops the client, the found match and
        /// the failed join, and cancels the dropped client's search if it is still queued.
        /// </summary>
        public static Task CancelAndReset()
        {
            // The client is detached before any await, so a page that asks for Client during the
            // cancel gets a fresh one.
            MatchmakingClient held = client;
            client = null;
            queuedMatch = null;

            failedJoin = null;

            // Only a queued search has anything to cancel on the server; any other state just
            // drops the client.
            if (held is not { State: MatchmakingState.Queued }) return Task.CompletedTask;

            return held.Cancel();
        }

        /// <summary>Adopts the caller's client as the shared one - the lobby scene's search and the
        /// game scene's reader then talk through the same object.</summary>
        public static void Use(MatchmakingClient _client)
        {
            client = _client;
        }

        /// <summary>Test seam: every static back to its fresh-process state.</summary>
        public static void ResetForTests()
        {
            ResetStatics();
        }

        /// <summary>"Search again" / "Play again": searches again with the client's last choice.</summary>
        public static Task PlayAgain(MatchmakingClient _client)
        {
            return _client == null ? Task.CompletedTask : _client.Start(_client.Last);
        }

        /// <summary>
        /// Builds the joiner a matchmaking client calls with its assignment. A join that
        /// finishes after its search gave up on it is left again; a join that fails sends
        /// the player back to the lobby when the recovery says how. A successful join is
        /// kept for <see cref="TakeQueuedMatch"/>.
        /// </summary>
        public static Func<Assigned, Task<bool>> JoinFor(
            Func<Assigned, MatchRulesetType, Task<bool>> _join,
            Func<MatchmakingClient> _owner = null,
            Func<Task> _shutdown = null,
            JoinRecovery _recovery = null)
        {
            return async seat =>
            {
                MatchRulesetType? ruleset = RulesetOf(seat?.ruleset);
                if (seat == null || ruleset == null) return false;

                // Bumped before the join starts, so an abandoned join's late shutdown can tell a
                // newer join began after it.
                joinGeneration++;
                bool joined = _recovery == null
                    ? await _join(seat, ruleset.Value)
                    : await JoinWithRecovery(seat, ruleset.Value, _join, _owner, _shutdown, _recovery);

                MatchmakingClient owner = _owner?.Invoke();
                // A join that succeeds after the client left Joining, or after it moved to another
                // assignment, is a stale match and is left at once.
                if (joined && owner != null &&
                    (owner.State != MatchmakingState.Joining || !ReferenceEquals(owner.Assignment, seat)))
                {
                    Debug.LogWarning("MatchmakingLobby: a join finished after the search gave up on it - leaving that match again");
                    if (_shutdown != null) await _shutdown();
                    joined = false;
                }

                if (!joined)
                {
                    if (_recovery?.backToLobby != null)
                    {
                        // The failed join is only recorded when leaving a game; a failure already
                        // in the lobby goes without it.
                        if (owner != null && !(_recovery.inLobby?.Invoke() ?? false))
                            failedJoin = owner;
                        _recovery.backToLobby();
                    }
                    return false;
                }

                // Without an owner, the choice is rebuilt from the assignment's own ruleset, mode
                // and region.
                queuedMatch = owner != null ? owner.Last : new QueueChoice(seat.ruleset, seat.mode, seat.region);
                return true;
            };
        }

        /// <summary>Whether the client's failed join sent it back to the lobby - answered once.</summary>
        public static bool TakeFailedJoin(MatchmakingClient _client)
        {
            MatchmakingClient given = failedJoin;
            failedJoin = null;
            // Reading clears the slot, so the failed-join notice is answered at most once and only
            // for the same client while it still reads Failed.
            return given != null && ReferenceEquals(given, _client) &&
                   _client.State == MatchmakingState.Failed;
        }

        /// <summary>
        /// Turns the current session back into the lobby scene after a join that could not
        /// be completed.
        /// </summary>
        public static void BackToLobby()
        {
            // Checked first because LeaveGame in the lobby would release the player a second time.
            if (InLobby()) return;      // already there - LeaveGame would release the player twice

            var game = GlobalManager.Instance;
            if (game == null)
            {
                Debug.LogError("MatchmakingLobby: no GlobalManager - cannot go back to the lobby after the failed join");
                return;
            }

            Debug.LogWarning("MatchmakingLobby: the match could not be joined - back to the multiplayer lobby");
            if (LoadScreenManager.Exists)
                LoadScreenManager.HideLoadingScreen();
            MenuReturn.LeaveGame(game, null);
        }

        /// <summary>Whether the lobby scene is the active scene.</summary>
        public static bool InLobby() =>
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Start";

        /// <summary>
        /// Whether the API's map name is one this build knows. When the map table cannot be
        /// read the map is taken as known.
        /// </summary>
        public static bool MapKnown(string _map)
        {
            if (string.IsNullOrEmpty(_map)) return false;
            try
            {
                return GameModeMap.maps.ContainsKey(_map);
            }
            catch (Exception)
            {
                // An unreadable map table must not hide every map, so it counts the map as known.
                return true;
            }
        }

        /// <summary>The ruleset a label names, or null for one this client does not speak.</summary>
        public static MatchRulesetType? RulesetOf(string _ruleset)
        {
            if (string.Equals(_ruleset, "season", StringComparison.OrdinalIgnoreCase))
                return MatchRulesetType.Season;
            if (string.Equals(_ruleset, "progression", StringComparison.OrdinalIgnoreCase))
                return MatchRulesetType.Progression;
            return null;
        }

        /// <summary>
        /// The label key for a playlist mode, from the build's own mode names; null for a
        /// label the build has no mode under.
        /// </summary>
        public static string ModeNameKey(string _mode)
        {
            if (string.IsNullOrEmpty(_mode)) return null;

            var indexType = typeof(GameModeType);
            foreach (var value in Enum.GetValues(indexType))
            {
                // ANY is the preference word and never a mode name, so it never yields a key.
                if ((GameModeType)value == GameModeType.ANY) continue;
                if (!string.Equals(value.ToString(), _mode, StringComparison.OrdinalIgnoreCase)) continue;

                // The enum name's underscores become the key's segment separators.
                return "gameMode.types." + value.ToString().ToLowerInvariant().Replace('_', '.') + ".name";
            }
            return null;
        }

        /// <summary>
        /// The label key for a map's name: the map table's own name when it has one, else
        /// "maps.{map}.name".
        /// </summary>
        public static string MapNameKey(string _map)
        {
            if (string.IsNullOrEmpty(_map)) return null;

            try
            {
                if (GameModeMap.maps.TryGetValue(_map, out var map) && !string.IsNullOrEmpty(map.name))
                    return map.name;
            }
            catch (Exception)
            {
                // No map table - the key falls back below.
            }
            // For example, "Old_Town" gives "maps.old.town.name".
            return "maps." + _map.ToLowerInvariant().Replace('_', '.') + ".name";
        }

        /// <summary>The map's preview image in this build, or null unless the build knows the map.</summary>
        public static Texture2D MapPreview(string _map)
        {
            if (string.IsNullOrEmpty(_map)) return null;

            try
            {
                return GameModeMap.maps.TryGetValue(_map, out var map) ? map.preview : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The mode a label shows; "any" reads as Quick join.</summary>
        public static string ModeText(string _mode)
        {
            // Compared with == and not case-blind, so only the exact lower-case "any" reads as
            // Quick join.
            if (_mode == ANY) return LabelManager.Translate(QUICK_JOIN, "Quick join");

            string key = ModeNameKey(_mode);
            // A mode the build does not know is shown as its raw label, never as a key.
            return key == null ? (_mode ?? "") : LabelManager.Translate(key, _mode);
        }

        /// <summary>The map a label shows, falling back to the map's own name; "" for none.</summary>
        public static string MapText(string _map)
        {
            string key = MapNameKey(_map);
            return key == null ? "" : LabelManager.Translate(key, _map);
        }

        /// <summary>A region's short label ("eu" -> "EU") by the convention's key
        /// ("general.matchmaking.region.eu"); "" for none.</summary>
        public static string RegionText(string _region) =>
            string.IsNullOrEmpty(_region) ? ""
                : LabelManager.Translate(REGION_PREFIX + _region, _region.ToUpperInvariant());

        /// <summary>A ruleset's name: the published season name for a season, else the
        /// build's ruleset description, else the label itself.</summary>
        public static string RulesetText(string _ruleset)
        {
            var ruleset = RulesetOf(_ruleset);
            // A published season name wins over the build's generic season description.
            if (ruleset == MatchRulesetType.Season && !string.IsNullOrEmpty(Playlists?.season?.name))
                return Playlists.season.name;
            if (ruleset != null &&
                MatchRulesetDescription.rulesets.TryGetValue(ruleset.Value, out var sheet))
                return LabelManager.Translate(sheet.name, ruleset.Value.ToString());
            return _ruleset ?? "";
        }

        /// <summary>
        /// The play-again label, "{ruleset} · {mode}".
        /// </summary>
        public static string PlayAgainText(QueueChoice _choice)
        {
            var safeRuleset = RulesetText(_choice.ruleset);
            var safeMode = ModeText(_choice.mode);

            return LabelManager.Translate(PLAY_AGAIN_QUEUE, new Dictionary<string, string>
            {
                ["ruleset"] = safeRuleset,
                ["mode"] = safeMode
            }, safeRuleset + " · " + safeMode);
        }

        /// <summary>The key naming a month of the year, "general.month.N".</summary>
        public static string MonthKey(int _month) => MONTH_PREFIX + _month.ToString(CultureInfo.InvariantCulture);

        /// <summary>A month's abbreviated name, translated and falling back to the English
        /// abbreviation; a month outside 1..12 falls back to "".</summary>
        public static string MonthText(int _month)
        {
            // Outside 1..12 the fallback is "", since GetAbbreviatedMonthName throws on such a
            // month.
            string english = _month >= 1 && _month <= 12
                ? CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(_month)
                : "";
            return LabelManager.Translate(MonthKey(_month), english);
        }

        /// <summary>A calendar day in UTC as "5 Jun", with the year appended when asked.</summary>
        public static string DayText(DateTimeOffset _day, bool _year)
        {
            // Converted to UTC first, so the day shown does not move with the player's time zone.
            DateTimeOffset day = _day.ToUniversalTime();
            string text = day.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthText(day.Month);
            return _year ? text + " " + day.Year.ToString(CultureInfo.InvariantCulture) : text;
        }

        /// <summary>
        /// The values of the season-ends label: the whole days left (never below zero) and
        /// the last day of the season.
        /// </summary>
        public static Dictionary<string, string> SeasonEndsValues(double _endsAt, DateTimeOffset _now)
        {
            // Fractional seconds are cut off by the cast.
            var ends = DateTimeOffset.FromUnixTimeSeconds((long)_endsAt);
            // Whole days are floored and held at 0: 2.9 days left reads as 2, an ended season as
            // 0.
            int days = Math.Max(0, (int)Math.Floor((ends - _now).TotalDays));

            return new Dictionary<string, string> {
                ["days"] = days.ToString(CultureInfo.InvariantCulture),
                ["date"] = DayText(ends.AddSeconds(-1), false) };
        }

        /// <summary>A lobby string by its key with its values, falling back to the key; "" for no key.</summary>
        public static string Text(string _key, IReadOnlyDictionary<string, string> _values)
        {
            if (string.IsNullOrEmpty(_key)) return "";

            // Copied into a new dictionary because Translate takes a Dictionary, not a read-only
            // view; a null map becomes an empty one.
            var values = new Dictionary<string, string>();
            if (_values != null)
                foreach (var pair in _values)
                    values[pair.Key] = pair.Value;
            return LabelManager.Translate(_key, values, _key);
        }

        private static async Task<bool> Attempt(Func<Assigned, MatchRulesetType, Task<bool>> _join,
                                                Assigned _seat, MatchRulesetType _ruleset)
        {
            try
            {
                // A joiner that throws must come back as a join that did not happen.
                return await (_join(_seat, _ruleset) ?? Task.FromResult(false));
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                return false;
            }
        }

        /// <summary>The finished start task within the wait's deadline, or null once the
        /// deadline passes with the task still running.</summary>
        private static async Task<bool?> Within(Task<bool> _task, double _deadline, JoinRecovery _recovery)
        {
            // A task already done is read even after the deadline, so a result that arrived in
            // time is never lost.
            if (_task.IsCompleted) return await _task;

            double remaining = _deadline - _recovery.clock();
            if (remaining <= 0d) return null;

            // The delay only bounds the wait; the join task keeps running when the delay wins.
            await Task.WhenAny(_task, _recovery.delay(remaining));
            return _task.IsCompleted ? await _task : null;
        }

        private static async Task<bool> JoinWithRecovery(
            Assigned _seat,
            MatchRulesetType _ruleset,
            Func<Assigned, MatchRulesetType, Task<bool>> _join,
            Func<MatchmakingClient> _owner,
            Func<Task> _shutdown,
            JoinRecovery _recovery)
        {
            // The 30 s deadline covers every retry together, not each one; without Times there is
            // no deadline and no retry.
            double deadline = _recovery.Times ? _recovery.clock() + 30d
                                             : double.PositiveInfinity;
            int attempt = 1;
            while (true)
            {
                Task<bool> start = Attempt(_join, _seat, _ruleset);

                bool? joined = _recovery.Times ? await Within(start, deadline, _recovery) : await start;
                if (joined == null)
                {
                    Debug.LogWarning("MatchmakingLobby: the join is still running after 30 s - giving up on it");
                    MatchmakingClient owner = _owner?.Invoke();
                    // The client is ticked before the shutdown so it can leave Joining first, and
                    // the late success check in JoinFor then sees the join as stale.
                    if (owner != null) await owner.Tick();
                    if (_shutdown != null)
                    {
                        try { await _shutdown(); }
                        catch (Exception error) { Debug.LogException(error); }
                    }

                    // After the give-up, the join gets 10 more seconds to end on its own before it
                    // is left running.
                    bool? late = await Within(start, _recovery.clock() + 10d, _recovery);
                    if (late != null) return late.Value;

                    Debug.LogWarning("MatchmakingLobby: the abandoned join has not ended - going back to the lobby anyway");
                    WatchAbandoned(start, owner, _shutdown);
                    return false;
                }
                if (joined.Value) return true;

                // Only a session-not-found failure is retried, and only with timing on.
                if (_recovery.notFound == null || !_recovery.Times || !_recovery.notFound())
                    return false;

                MatchmakingClient owner2 = _owner?.Invoke();
                // No retry once the client moved on from this assignment.
                if (owner2 != null && (owner2.State != MatchmakingState.Joining || !ReferenceEquals(owner2.Assignment, _seat)))
                    return false;

                // A retry that would start at or past the deadline is skipped, since its 2 s pause
                // alone would use up the time.
                if (_recovery.clock() + 2d >= deadline) return false;

                Debug.LogWarning("MatchmakingLobby: the match's session was not found (try " + attempt
                                 + ") - trying again in 2 s");
                await _recovery.delay(2d);
                attempt++;
            }
        }

        /// <summary>Watches an abandoned join to leave it should it still connect, and
        /// registers the watch on the owner's hold slot.</summary>
        private static void WatchAbandoned(Task<bool> _start, MatchmakingClient _owner, Func<Task> _shutdown)
        {
            // The current generation is captured now; ShutDownIfLate compares it later to spot a
            // newer join.
            Task watch = ShutDownIfLate(_start, joinGeneration, _shutdown);
            // The owner holds the watch so its own logic can wait on the abandoned join.
            _owner?.HoldJoin(watch);
        }

        /// <summary>After the give-up, the join may still run to its end - when it connects,
        /// that match is left again, unless a newer join has started since.</summary>
        private static async Task ShutDownIfLate(Task<bool> _start, int _generation,
                                                 Func<Task> _shutdown)
        {
            // A join that failed or cannot be shut down needs nothing more.
            if (!await _start || _shutdown == null)
                return;
            // A newer join shares the same session, so shutting down here would end that one
            // instead.
            if (_generation != joinGeneration)
            {
                Debug.LogWarning("MatchmakingLobby: the abandoned join connected after a newer join started - not shutting the newer one down");
                return;
            }
            Debug.LogWarning("MatchmakingLobby: the abandoned join connected after all - leaving that match again");
            try
            {
                await _shutdown();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
            }
        }

        /// <summary>Every static back to its fresh-process state, also at each entered play
        /// mode.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Playlists = null;
            LastReadAt = null;
            Refusal = null;
            RankedHostPolicy.ResetForTests();
            Version = 0;
            changed = null;
            client = null;
            refreshing = false;
            queuedMatch = null;

            failedJoin = null;
        }
    }

    /// <summary>What a queue covers: its modes, players, round length and maps.</summary>
    public sealed class SearchQueueInfo
    {
        /// <summary>Distinct modes in queue.</summary>
        public IReadOnlyList<string> Modes { get; }
        /// <summary>Minimum players a match needs across the queued modes (0 when none known).</summary>
        public int MinPlayers { get; }
        /// <summary>Capacity a match needs across the queued modes (0 when none known).</summary>
        public int MaxPlayers { get; }
        /// <summary>Shortest round across the queued modes, minutes (0 when none known).</summary>
        public int MinMinutes { get; }
        /// <summary>Longest round across the queued modes, minutes (0 when none known).</summary>
        public int MaxMinutes { get; }
        /// <summary>Union of the queued modes' map pools, deduped.</summary>
        public IReadOnlyList<string> Maps { get; }

        /// <summary>True once there is something worth showing.</summary>
        public bool Known => Modes.Count > 0;

        private SearchQueueInfo(List<string> _modes, int _minPlayers, int _maxPlayers,
                                int _minMinutes, int _maxMinutes, List<string> _maps)
        {
            Modes = _modes;
            MinPlayers = _minPlayers;
            MaxPlayers = _maxPlayers;
            MinMinutes = _minMinutes;
            MaxMinutes = _maxMinutes;
            Maps = _maps;
        }

        /// <summary>
        /// The queue for a playlist and mode. "any" takes every mode of the playlist, so its
        /// players and round read as ranges; a named mode is that one mode's own numbers.
        /// </summary>
        public static SearchQueueInfo For(PlaylistData _playlist, string _mode)
        {
            var modes = new List<string>();
            var maps = new List<string>();
            // Sentinels so the first rule found sets the minimum; reset to 0 below when no mode
            // had rules.
            int minPlayers = int.MaxValue, maxPlayers = 0;
            int minMinutes = int.MaxValue, maxMinutes = 0;

            if (_playlist?.modes != null && !string.IsNullOrEmpty(_mode))
            {
                foreach (var queued in _playlist.modes)
                {
                    if (queued == null || string.IsNullOrEmpty(queued.mode)) continue;
                    // Under "any" every mode counts; a named mode matches case-blind.
                    if (_mode != MatchmakingLobby.ANY && !string.Equals(queued.mode, _mode, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!modes.Contains(queued.mode))
                        modes.Add(queued.mode);

                    if (queued.rules != null)
                    {
                        minPlayers = Math.Min(minPlayers, (int)queued.rules.minPlayers);
                        maxPlayers = Math.Max(maxPlayers, (int)queued.rules.capacity);

                        // Round minutes are rounded: 450 s becomes 8 minutes (7.5 rounds to even,
                        // so 8), 420 s becomes 7.
                        int minutes = (int)Math.Round(queued.rules.matchSeconds / 60d);
                        minMinutes = Math.Min(minMinutes, minutes);
                        maxMinutes = Math.Max(maxMinutes, minutes);
                    }

                    if (queued.maps != null)
                        foreach (var map in queued.maps)
                            if (!string.IsNullOrEmpty(map) && !maps.Contains(map))
                                maps.Add(map);
                }
            }

            if (minPlayers == int.MaxValue) minPlayers = 0;
            if (minMinutes == int.MaxValue) minMinutes = 0;

            return new SearchQueueInfo(modes, minPlayers, maxPlayers, minMinutes, maxMinutes, maps);
        }

        /// <summary>A fact shown the way the lobby shows a setting: a single number or a
        /// "min-max" range, blank while the maximum is not above 0.</summary>
        public static string RangeText(int _min, int _max)
        {
            if (_max <= 0) return "";
            string high = _max.ToString(CultureInfo.InvariantCulture);
            string low = _min.ToString(CultureInfo.InvariantCulture);
            // A missing or zero minimum shows the maximum alone, so 0 and 8 reads "8", not "0-8".
            return _min == _max || _min <= 0
                ? high
                : MatchmakingLobby.Text(MatchmakingLobby.RULES_RANGE, new Dictionary<string, string> { ["min"] = low, ["max"] = high });
        }
    }
}
