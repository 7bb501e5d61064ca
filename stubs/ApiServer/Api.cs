// Stand-in for the game's web API: a small HTTP server on 127.0.0.1 answering the routes the game
// calls, in the envelope ApiEnvelope reads ({success, data} or {success:false, error, code, details}).
// Settings (appsettings.json, environment variables such as Api__RequiredVersion, or command-line
// arguments such as --Api:RequiredVersion=1.0.0): the address it listens on, the version a build
// must have to play multiplayer, the matchmaking switch the info read carries, the client key
// account creation must send, the key a host's match records must carry, what a new account starts with, the seasons, playlists and regions,
// and how often the pool's game servers beat. Matchmaking seats full groups on the game servers registered with the pool.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ApiServer
{
    public static class Api
    {
        static readonly Regex NAME = new Regex(@"^[A-Za-z0-9_-]{3,20}$");
        static readonly Regex EMAIL = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");

        public static WebApplication Build(string[] _args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = _args, ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(builder.Configuration["Api:Url"] ?? "http://127.0.0.1:3001");
            var app = builder.Build();
            var config = app.Configuration;
            var accounts = new Accounts();
            var catalog = Catalog.From(config);
            var tickets = new Dictionary<string, Ticket>();
            var xpTokens = new Dictionary<string, Ticket>();
            var identities = new Dictionary<string, Ticket>();
            var records = new Dictionary<string, JsonObject>();
            var queue = new Matchmaking();
            var servers = new Dictionary<string, PoolServer>();
            int beatSeconds = config.GetValue("Api:Pool:HeartbeatSeconds", 2);
            var api = app.MapGroup("/api/v1");

            // A match ticket and XP token for one session, as POST /me/match-ticket hands them out.
            Ticket MatchTicket(Account _account, string _session, string _ruleset, out string _id, out string _xpToken)
            {
                var ticket = new Ticket { Account = _account, Session = _session, Ruleset = _ruleset, ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300 };
                _id = Secret(); _xpToken = Secret();
                lock (tickets) { tickets[_id] = ticket; xpTokens[_xpToken] = ticket; }
                return ticket;
            }

            // A seat as a player is handed it: the session, and a match ticket and XP token for it.
            object Assigned(Account _account, string _region, Seating _seating)
            {
                MatchTicket(_account, _seating.sessionName, _seating.ruleset, out string ticket, out string xpToken);
                return new { _seating.sessionName, region = _region, _seating.ruleset, _seating.mode, _seating.map, ticket, xpToken };
            }

            bool Online(PoolServer _server, long _now) => _now - _server.BeatAt <= 3 * beatSeconds;

            // Seats the oldest requests of one queue (a mode of a playlist, with the requests for any of its
            // modes) on a free server when enough of them carry the server's build and scene hash and the
            // mode offers a map the server has. Under the pool's lock.
            void Seat(PoolServer _server, long _now)
            {
                if (!Online(_server, _now) || _server.State != "idle" || _server.Assignment != null) return;
                Season season = catalog.CurrentSeason(_now);
                foreach (var ruleset in queue.Waiting().Where(r => r.Region == _server.Region && r.BuildVersion == _server.BuildVersion && r.SceneHash == _server.SceneHash).GroupBy(r => r.Ruleset))
                foreach (PlaylistMode entry in PlaylistOf(catalog, season, ruleset.Key)?.modes ?? new List<PlaylistMode>())
                {
                    List<MatchRequest> group = ruleset.Where(r => r.Mode == entry.mode || r.Mode == Matchmaking.ANY).ToList();
                    string map = entry.maps?.Find(_server.Maps.Contains);
                    if (map == null || group.Count < entry.rules.minPlayers) continue;
                    List<MatchRequest> seated = group.Take(entry.rules.capacity).ToList();
                    MatchRequest first = seated[0];
                    var seating = new Seating("mm-" + Guid.NewGuid().ToString("N")[..12], first.Ruleset, first.SeasonId, entry.mode, map, first.Ruleset + "/" + entry.mode + "/" + first.Region, entry.rules);
                    if (!queue.Seat(seated, seating.sessionName, r => Assigned(r.Account, r.Region, seating))) continue;
                    _server.Assignment = seating;
                    _server.Reserved = seated.Select(r => (object)new { userId = r.Account.Id, requestId = r.Id, secondsLeft = 60 }).ToList();
                    return;
                }
            }

            // The server holding a seat for the account, as its last beat said, or null. Under the pool's lock.
            PoolServer Holding(Account _account, long _now) => servers.Values.FirstOrDefault(s => s.Assignment != null && s.Held.TryGetValue(_account.Id, out long until) && until > _now);

            api.MapGet("/info", () => Ok(new
            {
                version = config["Api:RequiredVersion"] ?? "1.0.0",
                matchmaking = config["Api:Matchmaking"] ?? "host",
            }));

            // --- Accounts ----------------------------------------------------------------------

            api.MapPost("/user/create", async (HttpRequest _request) =>
            {
                if (!ClientKeyGiven(_request, config)) return Fail(403, "CLIENT_KEY_INVALID", "Account creation needs the client key");
                JsonObject body = await Body(_request);
                string name = Text(body, "name"), email = Text(body, "email"), password = Text(body, "password");
                string field = !NAME.IsMatch(name) ? "name" : !EMAIL.IsMatch(email) ? "email" : !PasswordFits(password) ? "password" : null;
                if (field != null) return Fail(400, "VALIDATION_FAILED", "Invalid " + field, field);
                Account account = accounts.Create(name, email, password, NewProfile(config), out string taken);
                if (account == null) return Fail(409, taken, taken == "NAME_TAKEN" ? "Name already taken" : "E-mail already taken");
                return Ok(account.Public);
            });

            api.MapPost("/user/login", async (HttpRequest _request) =>
            {
                JsonObject body = await Body(_request);
                Account account = accounts.Check(Text(body, "login"), Text(body, "password"));
                if (account == null) return Fail(401, "INVALID_CREDENTIALS", "Wrong login or password");
                return Ok(new { id = account.Id, name = account.Name, email = account.Email, createdAt = account.CreatedAt, updatedAt = account.UpdatedAt, sessionToken = accounts.IssueToken(account) });
            });

            api.MapPost("/user/logout", (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account _, out IResult refused)) return refused;
                accounts.DropToken(Token(_request));
                return Ok(null);
            });

            api.MapGet("/user/me", (HttpRequest _request) =>
                Authed(_request, accounts, out Account account, out IResult refused) ? Ok(account.Public) : refused);

            api.MapPost("/user/change-password", async (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                JsonObject body = await Body(_request);
                if (!account.PasswordIs(Text(body, "passwordOld"))) return Fail(401, "INVALID_OLD_PASSWORD", "The old password is wrong");
                string password = Text(body, "passwordNew");
                if (!PasswordFits(password)) return Fail(400, "VALIDATION_FAILED", "Invalid password", "passwordNew");
                account.SetPassword(password);
                return Ok(null);
            });

            api.MapPost("/user/password-reset/request", async (HttpRequest _request, ILogger<Accounts> _log) =>
            {
                string email = Text(await Body(_request), "email");
                if (!EMAIL.IsMatch(email)) return Fail(400, "VALIDATION_FAILED", "Invalid e-mail", "email");
                // No mail leaves this machine: the reset is logged. The answer is the same for an unknown address.
                if (accounts.ByEmail(email) != null) _log.LogWarning("Password reset requested for {Email}", email);
                return Ok(new { sent = true });
            });

            // --- Profile and loadouts ----------------------------------------------------------

            api.MapGet("/me/profile", (HttpRequest _request) =>
                Authed(_request, accounts, out Account account, out IResult refused) ? Ok(account.Profile) : refused);

            api.MapPost("/me/looks/selection", async (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                JsonObject body = await Body(_request);
                string race = Text(body, "selectedRace");
                if (race != "" && !Unlocked(account, race)) return Fail(403, "RACE_LOCKED", "This race is locked");
                var slots = body["activeSlots"] as JsonObject ?? new JsonObject();
                foreach (var slot in slots)
                    if (slot.Value is not JsonValue v || !v.TryGetValue(out int n) || n is < 0 or > 2 || RaceLooks(account, slot.Key)["templates"][n] == null)
                        return Fail(400, "TEMPLATE_EMPTY", "No template in that slot");
                if (race != "") account.Profile["selectedRace"] = race;
                foreach (var slot in slots) RaceLooks(account, slot.Key)["activeSlot"] = slot.Value.DeepClone();
                var active = new JsonObject();
                foreach (var entry in account.Profile["looks"].AsObject()) active[entry.Key] = entry.Value?["activeSlot"]?.DeepClone();
                return Ok(new JsonObject { ["selectedRace"] = account.Profile["selectedRace"]?.DeepClone(), ["activeSlots"] = active });
            });

            api.MapPost("/me/looks/{race}/slots/{slot:int}", async (HttpRequest _request, string race, int slot) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                if (slot is < 0 or > 2) return Fail(400, "VALIDATION_FAILED", "No such slot", "slot");
                if (!Unlocked(account, race)) return Fail(403, "RACE_LOCKED", "This race is locked");
                JsonObject look = (await Body(_request))["look"] as JsonObject;
                if (look == null) return Fail(400, "VALIDATION_FAILED", "No look", "look");
                string name = Text(look, "name");
                if (name.Length is < 1 or > 10) return Fail(400, "VALIDATION_FAILED", "A template name has 1 to 10 characters", "name");
                JsonObject looks = RaceLooks(account, race);
                looks["templates"][slot] = look.DeepClone();
                return Ok(looks);
            });

            api.MapPost("/me/looks/{race}/slots/{slot:int}/delete", (HttpRequest _request, string race, int slot) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                if (slot is < 0 or > 2) return Fail(400, "VALIDATION_FAILED", "No such slot", "slot");
                JsonObject looks = RaceLooks(account, race);
                looks["templates"][slot] = null;
                if (looks["activeSlot"]?.GetValue<int>() == slot) looks["activeSlot"] = null;
                return Ok(looks);
            });

            api.MapGet("/me/loadouts", (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                lock (account) return Ok(new { scopes = account.Loadouts.ToDictionary(e => e.Key, e => e.Value.DeepClone()) });
            });

            api.MapPut("/me/loadouts/{scope}", async (HttpRequest _request, string scope) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                JsonObject loadout = await Body(_request);
                long updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                loadout["updatedAt"] = updatedAt;
                lock (account) account.Loadouts[scope] = loadout;
                return Ok(new { scope, updatedAt });
            });

            api.MapGet("/players/{name}", (string name) =>
            {
                Account account = accounts.ByName(name);
                if (account == null) return Fail(404, "PLAYER_NOT_FOUND", "No such player");
                List<JsonObject> played;
                lock (records) played = records.Values.Where(r => r["participants"] is JsonArray rows && rows.Any(p => Text(p.AsObject(), "userId") == account.Id || Text(p.AsObject(), "name") == account.Name)).Select(r => r.DeepClone().AsObject()).ToList();
                return Ok(new { name = account.Name, season = (object)null, progression = account.Profile["progression"], matches = played });
            });

            // --- Match tickets and progression ---------------------------------------------------

            // A player's proof for one session: the host resolves it to the player's progression,
            // and the XP token lets the host save what the player earned in that session.
            api.MapPost("/me/match-ticket", async (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                JsonObject body = await Body(_request);
                Ticket ticket = MatchTicket(account, Text(body, "session"), Text(body, "ruleset"), out string id, out string xpToken);
                return Ok(new { userId = account.Id, ticket = id, expiresAt = ticket.ExpiresAt, xpToken });
            });

            api.MapPost("/matches/player", async (HttpRequest _request) =>
            {
                if (!ClientKeyGiven(_request, config)) return Fail(403, "CLIENT_KEY_INVALID", "The client key is wrong");
                Ticket ticket = Valid(tickets, await Body(_request));
                if (ticket == null) return Fail(403, "MATCH_TICKET_INVALID", "The match ticket is not valid");
                Season season = catalog.CurrentSeason(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                return Ok(new { userId = ticket.Account.Id, name = ticket.Account.Name, seasonId = ticket.Ruleset == "season" ? season?.seasonId : null, ruleset = ticket.Ruleset, progression = ticket.Account.Profile["progression"], counters = ticket.Account.Profile["counters"], xpFactor = 1.0 });
            });

            // A player's proof of who they are, for one session on a game server.
            api.MapPost("/me/identity-ticket", async (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                var ticket = new Ticket { Account = account, Session = Text(await Body(_request), "session"), ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300 };
                string id = Secret();
                lock (identities) identities[id] = ticket;
                return Ok(new { userId = account.Id, ticket = id, expiresAt = ticket.ExpiresAt });
            });

            api.MapPost("/matches/identity", async (HttpRequest _request) =>
            {
                if (!ClientKeyGiven(_request, config)) return Fail(403, "CLIENT_KEY_INVALID", "The client key is wrong");
                Ticket ticket = Valid(identities, await Body(_request));
                if (ticket == null) return Fail(403, "IDENTITY_TICKET_INVALID", "The identity ticket is not valid");
                return Ok(new { userId = ticket.Account.Id, name = ticket.Account.Name });
            });

            // The host's totals for a player after a session: each perk's level and XP, and the counters, replace the stored ones.
            api.MapPost("/matches/progress", async (HttpRequest _request) =>
            {
                if (!ClientKeyGiven(_request, config)) return Fail(403, "CLIENT_KEY_INVALID", "The client key is wrong");
                Ticket ticket;
                lock (tickets) xpTokens.TryGetValue(_request.Headers["X-Match-Xp-Token"].ToString(), out ticket);
                if (ticket == null) return Fail(403, "MATCH_XP_TOKEN_INVALID", "The XP token is not valid");
                JsonObject body = await Body(_request);
                JsonObject perks = ticket.Account.Profile["progression"]["perks"].AsObject(), counters = ticket.Account.Profile["counters"].AsObject();
                foreach (var perk in body["perks"] as JsonObject ?? new JsonObject()) perks[perk.Key] = perk.Value?.DeepClone();
                foreach (var counter in body["counters"] as JsonObject ?? new JsonObject()) counters[counter.Key] = counter.Value?.DeepClone();
                return Ok(new { userId = ticket.Account.Id, session = ticket.Session, seasonDropped = false, applied = new { perks, races = ticket.Account.Profile["progression"]["races"], counters } });
            });

            // A host's record of a match: snapshots while it runs, the last one final. A snapshot
            // older than the kept one, or any after the final one, is not applied.
            api.MapPut("/matches/{id}/record", async (HttpRequest _request, string id) =>
            {
                if (_request.Headers["X-Match-Record-Key"] != (config["Api:MatchRecordKey"] ?? "")) return Fail(403, "MATCH_RECORD_KEY_INVALID", "The match record key is wrong");
                JsonObject body = await Body(_request);
                int seq = body["seq"] is JsonValue s && s.TryGetValue(out int n) ? n : 0;
                bool final = body["final"] is JsonValue f && f.TryGetValue(out bool b) && b, applied;
                lock (records)
                {
                    applied = !records.TryGetValue(id, out JsonObject kept) || !kept["final"].GetValue<bool>() && kept["seq"].GetValue<int>() < seq;
                    if (applied) { body["matchId"] = id; body["seq"] = seq; body["final"] = final; records[id] = body; }
                }
                return Ok(new { matchId = id, seq, final, applied });
            });

            // --- Seasons, playlists, pools -----------------------------------------------------

            api.MapGet("/seasons", () =>
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return Ok(catalog.Seasons.Select(s => new { s.seasonId, s.name, s.startsAt, s.endsAt, current = s.Current(now) }));
            });

            api.MapGet("/seasons/{id}", (string id) =>
            {
                Season season = catalog.Seasons.Find(s => s.seasonId == id);
                if (season == null) return Fail(404, "SEASON_NOT_FOUND", "No such season");
                return Ok(new { season.seasonId, season.name, season.startsAt, season.endsAt, current = season.Current(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), season.playlist, season.playlistLog });
            });

            api.MapGet("/matchmaking/playlists", () =>
            {
                Season season = catalog.CurrentSeason(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                return Ok(new
                {
                    matchmaking = config["Api:Matchmaking"] ?? "host",
                    season = season == null ? null : new { season.seasonId, season.name, season.startsAt, season.endsAt, season.playlist },
                    progression = catalog.Progression == null ? null : new { playlist = catalog.Progression },
                });
            });

            // --- Matchmaking ----------------------------------------------------------------------

            api.MapPost("/matchmaking", async (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                JsonObject body = await Body(_request);
                string ruleset = Text(body, "ruleset"), mode = Text(body, "mode"), region = Text(body, "region");
                Season season = catalog.CurrentSeason(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Playlist playlist = PlaylistOf(catalog, season, ruleset);
                PlaylistMode entry = playlist?.modes?.Find(m => m.mode == mode || mode == Matchmaking.ANY);
                if (entry == null) return Fail(400, "MATCHMAKING_NOT_IN_PLAYLIST", "The playlist offers no such mode", "mode");
                if (region == "") region = playlist.regions?.FirstOrDefault() ?? "";
                if (playlist.regions?.Contains(region) == false) return Fail(400, "MATCHMAKING_NOT_IN_PLAYLIST", "The playlist is not played in that region", "region");
                if (queue.Open(account) != null) return Fail(409, "MATCHMAKING_REQUEST_OPEN", "A search is already running");
                MatchRequest request = queue.Add(new MatchRequest { Account = account, Ruleset = ruleset, Mode = mode, Region = region, SeasonId = ruleset == "season" ? season.seasonId : null, BuildVersion = Text(body, "buildVersion"), SceneHash = Text(body, "sceneHash"), Needed = entry.rules?.minPlayers ?? 1 });
                return Ok(new { requestId = request.Id, status = request.Status });
            });

            // Registered before /matchmaking/{id}, which would take "active" for an id.
            api.MapGet("/matchmaking/active", (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                MatchRequest open = queue.Open(account);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                object held = null;
                lock (servers)
                    if (Holding(account, now) is PoolServer s)
                        held = new { s.Assignment.sessionName, region = s.Region, s.Assignment.ruleset, s.Assignment.mode, s.Assignment.map, secondsLeft = s.Held[account.Id] - now };
                return Ok(new { request = open == null ? null : new { requestId = open.Id, status = open.Status, ruleset = open.Ruleset, mode = open.Mode, region = open.Region, seasonId = open.SeasonId }, held });
            });

            api.MapGet("/matchmaking/{id}", (HttpRequest _request, string id) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                MatchRequest request = queue.Of(account, id);
                if (request == null) return Fail(404, "MATCHMAKING_NOT_FOUND", "No such search");
                lock (servers) foreach (PoolServer server in servers.Values) Seat(server, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                return Ok(new
                {
                    requestId = request.Id, status = request.Status, found = queue.Found(request), needed = request.Needed, waitSeconds = (double?)null,
                    queuedSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - request.CreatedAt, assignment = request.Assignment,
                    ruleset = request.Ruleset, mode = request.Mode, region = request.Region, seasonId = request.SeasonId,
                });
            });

            api.MapDelete("/matchmaking/{id}", (HttpRequest _request, string id) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                MatchRequest request = queue.Of(account, id);
                if (request == null) return Fail(404, "MATCHMAKING_NOT_FOUND", "No such search");
                if (!queue.Cancel(request)) return Fail(409, "MATCHMAKING_NOT_CANCELLABLE", "The search is no longer waiting");
                return Ok(new { requestId = request.Id, status = request.Status });
            });

            // A seat a game server holds for a player who left its match: taken up again, or given up.
            api.MapPost("/matchmaking/rejoin", async (HttpRequest _request) =>
            {
                if (!Authed(_request, accounts, out Account account, out IResult refused)) return refused;
                bool accept = Flag(await Body(_request), "accept") == true;
                lock (servers)
                {
                    PoolServer server = Holding(account, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    if (server == null) return Fail(404, "MATCHMAKING_NO_SEAT", "No seat is held for you");
                    if (accept) return Ok(Assigned(account, server.Region, server.Assignment));
                    server.Declined.Add(account.Id);
                    server.Held.Remove(account.Id);
                    return Ok(new { declined = true });
                }
            });

            // --- Server pool ---------------------------------------------------------------------

            // A game server (re)registers: it starts idle, with nothing assigned.
            api.MapPost("/pool/servers/{serverId}", async (HttpRequest _request, string serverId) =>
            {
                JsonObject body = await Body(_request);
                var server = new PoolServer { Region = Text(body, "region"), BuildVersion = Text(body, "buildVersion"), SceneHash = Text(body, "sceneHash"), Maps = Texts(body, "maps"), BeatAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                lock (servers) servers[serverId] = server;
                return Ok(new { heartbeatSeconds = beatSeconds, requiredVersion = config["Api:RequiredVersion"] });
            });

            // A beat: what the server reports is kept, an idle one may be given a group, and what is
            // pending for it (an assignment not yet ready, declined seats, a drain request) is answered.
            api.MapPost("/pool/servers/{serverId}/heartbeat", async (HttpRequest _request, string serverId) =>
            {
                JsonObject body = await Body(_request);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                lock (servers)
                {
                    if (!servers.TryGetValue(serverId, out PoolServer server)) return Fail(404, "POOL_SERVER_UNKNOWN", "No such pool server");
                    server.State = Text(body, "state");
                    server.Phase = Text(body, "phase");
                    server.Held = (body["held"] as JsonArray ?? new JsonArray()).Select(h => h.AsObject()).ToDictionary(h => Text(h, "userId"), h => now + (long)h["secondsLeft"].GetValue<double>());
                    server.BeatAt = now;
                    Seat(server, now);
                    bool repeat = server.Assignment != null && !server.Ready;
                    IResult answer = Ok(new { assignment = repeat ? server.Assignment : null, reserved = repeat ? server.Reserved : new List<object>(), declined = server.Declined.ToList(), drain = server.Drain, reregister = server.Reregister, requiredVersion = config["Api:RequiredVersion"] });
                    server.Declined.Clear();
                    server.Drain = false;
                    server.Reregister = null;
                    return answer;
                }
            });

            // The pool operator asks a server to drain; its next beat carries the request. It drains for
            // good unless the body asks {"reregister":true}.
            api.MapPost("/pool/servers/{serverId}/drain", async (HttpRequest _request, string serverId) =>
            {
                bool reregister = Flag(await Body(_request), "reregister") ?? false;
                lock (servers)
                {
                    if (!servers.TryGetValue(serverId, out PoolServer server)) return Fail(404, "POOL_SERVER_UNKNOWN", "No such pool server");
                    server.Drain = true;
                    server.Reregister = reregister;
                }
                return Ok(new { });
            });

            // A server's reports: ready for its assignment, its match phase, a player's conduct, its session ended, draining.
            api.MapPost("/pool/servers/{serverId}/{report}", async (HttpRequest _request, string serverId, string report, ILogger<PoolServer> _log) =>
            {
                JsonObject body = await Body(_request);
                lock (servers)
                {
                    if (!servers.TryGetValue(serverId, out PoolServer server)) return Fail(404, "POOL_SERVER_UNKNOWN", "No such pool server");
                    switch (report)
                    {
                        case "ready": server.Ready = true; server.Session = Text(body, "session"); break;
                        case "phase": server.Phase = Text(body, "phase"); break;
                        case "conduct": _log.LogWarning("Conduct report from {Server} in {Session}: {UserId} {Kind}", serverId, Text(body, "session"), Text(body, "userId"), Text(body, "kind")); break;
                        case "ended":
                            queue.End(Text(body, "session"));
                            server.State = "idle"; server.Assignment = null; server.Session = null; server.Ready = false; server.Held.Clear();
                            break;
                        case "draining": server.State = "draining"; break;
                        default: return Fail(404, "POOL_REPORT_UNKNOWN", "No such report");
                    }
                }
                return Ok(new { });
            });

            // Each region's servers (online: beaten within three heartbeats; free: online, idle and
            // unassigned), the matches on its online servers and its waiting requests; green with a free server, yellow with one online.
            api.MapGet("/pool/status", () =>
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                List<MatchRequest> waiting = queue.Waiting();
                var regions = new List<object>();
                var states = new List<string>();
                lock (servers)
                    foreach (string region in catalog.Regions)
                    {
                        List<PoolServer> here = servers.Values.Where(s => s.Region == region).ToList();
                        int online = here.Count(s => Online(s, now)), free = here.Count(s => Online(s, now) && s.State == "idle" && s.Assignment == null);
                        string state = free > 0 ? "green" : online > 0 ? "yellow" : "red";
                        states.Add(state);
                        regions.Add(new { region, state, servers = new { total = here.Count, online, free }, matches = new { running = here.Count(s => Online(s, now) && s.Session != null), joinable = here.Count(s => Online(s, now) && s.Session != null && s.Phase == "filling") }, queued = waiting.Count(r => r.Region == region) });
                    }
                return Ok(new { state = states.Contains("green") ? "green" : states.Contains("yellow") ? "yellow" : "red", regions, at = now });
            });

            return app;
        }

        /// <summary>32 random bytes, base64url: the form match tickets and XP tokens take on the wire.</summary>
        static string Secret() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        class Ticket { public Account Account; public string Session, Ruleset; public long ExpiresAt; }

        /// <summary>The ticket the body names, when it belongs to the body's userId and session and has not expired; else null.</summary>
        static Ticket Valid(Dictionary<string, Ticket> _tickets, JsonObject _body)
        {
            Ticket ticket;
            lock (_tickets) _tickets.TryGetValue(Text(_body, "ticket"), out ticket);
            return ticket != null && ticket.Account.Id == Text(_body, "userId") && ticket.Session == Text(_body, "session") && ticket.ExpiresAt >= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? ticket : null;
        }

        /// <summary>The playlist a ruleset queues from: the current season's, or progression's.</summary>
        static Playlist PlaylistOf(Catalog _catalog, Season _season, string _ruleset) => _ruleset == "season" ? _season?.playlist : _ruleset == "progression" ? _catalog.Progression : null;

        static JsonObject NewProfile(IConfiguration _config)
        {
            var races = new JsonArray((_config.GetSection("Api:NewAccount:Races").Get<string[]>() ?? Array.Empty<string>()).Select(r => (JsonNode)r).ToArray());
            return new JsonObject
            {
                ["selectedRace"] = null,
                ["unlocked"] = new JsonObject { ["races"] = races, ["cosmetics"] = new JsonArray() },
                ["looks"] = new JsonObject(),
                // The perks a new account starts with, from the settings.
                ["progression"] = new JsonObject { ["perks"] = new JsonObject(_config.GetSection("Api:NewAccount:Perks").GetChildren().Select(p => KeyValuePair.Create(p.Key, (JsonNode)new JsonObject { ["level"] = int.Parse(p.Value), ["xp"] = 0 }))), ["races"] = new JsonObject() },
                ["counters"] = new JsonObject(),
            };
        }

        static bool Unlocked(Account _account, string _race) => _account.Profile["unlocked"]["races"].AsArray().Any(r => (string)r == _race);

        /// <summary>A race's looks as the profile keeps them: the active slot, a loose look and three templates.</summary>
        static JsonObject RaceLooks(Account _account, string _race)
        {
            JsonObject looks = _account.Profile["looks"].AsObject();
            if (looks[_race] is not JsonObject raceLooks)
                looks[_race] = raceLooks = new JsonObject { ["activeSlot"] = null, ["active"] = null, ["templates"] = new JsonArray(null, null, null) };
            return raceLooks;
        }

        static bool PasswordFits(string _password) => _password.Length >= 6 && _password.Length <= 200;

        /// <summary>Whether the request carries the client key the settings name (X-Client-Key).</summary>
        static bool ClientKeyGiven(HttpRequest _request, IConfiguration _config) => _request.Headers["X-Client-Key"] == (_config["Api:ClientKey"] ?? "");

        static string Token(HttpRequest _request)
        {
            string header = _request.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;
        }

        /// <summary>The account the bearer token belongs to; a missing or dead token is a 401.</summary>
        static bool Authed(HttpRequest _request, Accounts _accounts, out Account _account, out IResult _refused)
        {
            string token = Token(_request);
            _account = _accounts.ByToken(token);
            _refused = token == null ? Fail(401, "AUTH_MISSING", "No session token")
                : _account == null ? Fail(401, "AUTH_INVALID", "The session token is not valid") : null;
            return _account != null;
        }

        static async Task<JsonObject> Body(HttpRequest _request)
        {
            try { return await JsonNode.ParseAsync(_request.Body) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { return new JsonObject(); }
        }

        static string Text(JsonObject _body, string _name) => _body[_name] is JsonValue v && v.TryGetValue(out string s) ? s : "";

        static List<string> Texts(JsonObject _body, string _name) => (_body[_name] as JsonArray ?? new JsonArray()).Select(n => (string)n).ToList();

        static bool? Flag(JsonObject _body, string _name) => _body[_name] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

        static IResult Ok(object _data) => Results.Json(new { success = true, data = _data });

        static IResult Fail(int _status, string _code, string _error, string _field = null) =>
            Results.Json(new { success = false, error = _error, code = _code, details = _field == null ? null : new { field = _field } }, statusCode: _status);
    }
}
