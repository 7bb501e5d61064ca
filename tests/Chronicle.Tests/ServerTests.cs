/*
 * Runs the Host program as a dedicated server and checks its exit codes, report lines, drain flag
 * and state files, and the joins its door accepts. It runs either as a child dotnet process whose
 * output is collected, or booted inside the test process itself. ServerProcess gathers stdout and
 * stderr into one locked list, which Printed and Reports read while the child is still running.
 * The in-process tests set the ASSIGN_ environment variables only for the boot, then join with
 * Fusion client runners that carry tokens from ProgressionJoinWire.Encode. The drain tests kill
 * the child in a finally block if it has not exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using chronicle;
using Fusion;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Chronicle.Tests
{
    /// <summary>The program run as the dedicated server in a process of its own, its output lines collected as they come.</summary>
    public sealed class ServerProcess
    {
        /// <summary>
        /// The process's reader threads fill this list while the test thread reads it, so every
        /// access takes a lock on the list itself.
        /// </summary>
        public readonly List<string> lines = new List<string>();
        public readonly Process process;

        public ServerProcess(string[] _args, params (string key, string value)[] _environment)
        {
            // dotnet runs the file of the assembly that holds Host.Program. Both streams are
            // redirected so that error lines land in the same list as output lines.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(typeof(Host.Program).Assembly.Location);
            foreach (string arg in _args) start.ArgumentList.Add(arg);
            // Each entry is added to the environment the child inherits and replaces any variable
            // of the same name.
            foreach (var (key, value) in _environment) start.Environment[key] = value;
            process = Process.Start(start);
            // A null Data marks the end of a stream and is skipped.
            DataReceivedEventHandler keep = (_, _line) => { if (_line.Data != null) lock (lines) lines.Add(_line.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            // Reading begins only here, after both handlers are attached, so no line arrives
            // before a handler exists.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Waits for the exit, then for the last output lines still on their way to the collected ones.</summary>
        public bool Exited(int _milliseconds)
        {
            // Returns false when the timed wait runs out, and the process is left running.
            if (!process.WaitForExit(_milliseconds)) return false;
            process.WaitForExit();
            return true;
        }

        /// <summary>
        /// Compares whole lines exactly, not as a substring search.
        /// </summary>
        public bool Printed(string _line) { lock (lines) return lines.Contains(_line); }

        /// <summary>
        /// Only lines that start with ServerReport.PREFIX count as reports, kept in the order they
        /// arrived.
        /// </summary>
        public string[] Reports() { lock (lines) return lines.Where(l => l.StartsWith(ServerReport.PREFIX)).ToArray(); }
    }

    /// <summary>The dedicated server: the program run with the server's settings, as the README's server command runs it.</summary>
    public class ServerTests : LobbyTest
    {
        /// <summary>
        /// The same assignment given as command-line flags. The 5-second fill window lets an
        /// unjoined match reach its abort quickly.
        /// </summary>
        static readonly string[] ASSIGNED = { "-assign-session", "s1", "-assign-ruleset", "season", "-assign-mode", "Arena_Deathmatch", "-assign-map", "Arena_Crypt", "-assign-fill-seconds", "5" };

        [Fact]
        public void ABadSettingPrintsItsLineAndExitsOne()
        {
            // 99999 is outside 1..65535, so the server must print the exact settings error line
            // and exit with EXIT_FAILED.
            var server = new ServerProcess(new[] { "-port", "99999" });
            Assert.True(server.Exited(30000));
            Assert.Equal(ServerLifecycle.EXIT_FAILED, server.process.ExitCode);
            Assert.True(server.Printed("[error] [Server] PORT: must be a port 1..65535 (got '99999')"));
        }

        [Fact]
        public void AnAssignedMatchNobodyJoinsIsAbortedUnfilledReportedAndExitsZero()
        {
            var server = new ServerProcess(ASSIGNED);
            Assert.True(server.Exited(60000));
            Assert.Equal(ServerLifecycle.EXIT_OK, server.process.ExitCode);
            // The first two reports are skipped. The four after them must be the ready, filling,
            // aborted and ended lines in that order, and the last must give the reason
            // aborted_unfilled.
            Assert.Equal(new[] { "[Server] ready s1", "[Server] phase filling", "[Server] phase aborted", "[Server] ended s1 aborted_unfilled" }, server.Reports().Skip(2));
        }

        [Fact]
        public void TheDrainFlagFinishesTheMatchWritesDrainedAndSigtermExitsZero()
        {
            // A flag file left from an earlier run would be seen by this server, so it is removed
            // before the start and again in the finally block.
            File.Delete(ServerDrain.FLAG_FILE);
            var server = new ServerProcess(ASSIGNED);
            try
            {
                // The flag is written only once the filling phase has begun.
                Assert.True(Until(() => server.Printed("[Server] phase filling"), 30f));
                File.WriteAllText(ServerDrain.FLAG_FILE, "");
                Assert.True(Until(() => server.Printed(ServerDrain.DRAINED_LINE), 30f));
                // Reports five and six must be the flag being seen and the match being aborted.
                Assert.Equal(new[] { "[Server] drain flag seen", "[Server] phase aborted" }, server.Reports().Skip(4).Take(2));
                Assert.True(Until(() => File.ReadAllText(ServerDrain.STATE_FILE) == ServerDrain.STATE_DRAINED));
                // Draining does not end the process. It keeps running, with the state file saying
                // drained, until the kill command sends SIGTERM, and then it must exit with
                // EXIT_OK.
                Assert.False(server.process.HasExited);
                Process.Start("kill", "-TERM " + server.process.Id).WaitForExit();
                Assert.True(server.Exited(30000));
                Assert.Equal(ServerLifecycle.EXIT_OK, server.process.ExitCode);
            }
            finally
            {
                File.Delete(ServerDrain.FLAG_FILE);
                if (!server.process.HasExited) server.process.Kill();
            }
        }

        /// <summary>The server booted in this process on an assigned match given through the environment, which the settings read as well.</summary>
        static void BootedHere(params (string key, string value)[] _more)
        {
            // These are the same assignment settings as ASSIGNED, without the fill seconds.
            // Entries in _more can add keys or override these.
            var settings = new Dictionary<string, string> { ["ASSIGN_SESSION"] = "s1", ["ASSIGN_RULESET"] = "season", ["ASSIGN_MODE"] = "Arena_Deathmatch", ["ASSIGN_MAP"] = "Arena_Crypt" };
            foreach (var (key, value) in _more) settings[key] = value;
            foreach (var setting in settings) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            try
            {
                // Adding ServerBoot starts the server inside this process. It counts as up once
                // DedicatedMatch.View is set.
                new GameObject("ServerBoot").AddComponent<ServerBoot>();
                Assert.True(Until(() => DedicatedMatch.View != null));
            }
            finally
            {
                // Setting a variable to null removes it, so the assignment does not carry into
                // later tests in this process, whether the boot passed or failed.
                foreach (var setting in settings) Environment.SetEnvironmentVariable(setting.Key, null);
            }
        }

        /// <summary>
        /// Each call makes a new client runner on its own GameObject for session "s1" and blocks on
        /// the start task until it has a result.
        /// </summary>
        static StartGameResult Join(byte[] _token) => new GameObject("Client").AddComponent<NetworkRunner>()
            .StartGame(new StartGameArgs { GameMode = Fusion.GameMode.Client, SessionName = "s1", ConnectionToken = _token }).Result;

        [Fact]
        public void APoolServerDrainedByABeatWritesDrainedAndSigtermExitsZero()
        {
            StartApi(Application.version);
            var server = new ServerProcess(new string[0], ("API_URL", "http://127.0.0.1:3001"), ("SERVER_ID", "srv-d"), ("POOL_ID", "local"), ("PUBLIC_IP", "127.0.0.1"));
            try
            {
                // The server must have registered under srv-d before the drain for that id is
                // posted.
                Assert.True(Until(() => server.Printed("[Server] pool registered srv-d"), 30f));
                using var http = new System.Net.Http.HttpClient();
                // The drain is posted through the API. The server must then print the pool drain
                // line and write drained to its state file before it is sent SIGTERM.
                Post(http, "/pool/servers/srv-d/drain", new JObject());
                Assert.True(Until(() => server.Printed(ServerDrain.POOL_DRAIN_LINE), 30f));
                Assert.True(Until(() => File.ReadAllText(ServerDrain.STATE_FILE) == ServerDrain.STATE_DRAINED));
                Process.Start("kill", "-TERM " + server.process.Id).WaitForExit();
                Assert.True(server.Exited(30000));
                Assert.Equal(ServerLifecycle.EXIT_OK, server.process.ExitCode);
            }
            finally
            {
                if (!server.process.HasExited) server.process.Kill();
            }
        }

        [Fact]
        public void TwoReservedPlayersFillAnAssignedMatchWhichPlaysToItsEndAndTheServerQuits()
        {
            StartApi(Application.version);
            // A 60-second match, so the match can end within the Headless steps below.
            BootedHere(("ASSIGN_MATCH_SECONDS", "60"));
            foreach (string name in new[] { "dua", "dub" })
            {
                // Each player's match ticket for the session, as the assignment hands it out, and
                // the pool's reservation.
                using var http = ApiAccount(name, out string userId);
                // The ticket comes back under "data", with the "ticket" and "xpToken" fields used
                // in the join token.
                JToken ticket = Post(http, "/me/match-ticket", new JObject { ["session"] = "s1", ["ruleset"] = "season" })["data"];
                // The reservation is offered before the join, so the door already holds it when
                // the token arrives.
                DedicatedMatch.Inbox.Offer(userId, 60.0, DedicatedMatch.Clock);
                Assert.True(Join(ProgressionJoinWire.Encode(CustomizableCatalog.Default, userId, (string)ticket["ticket"], HeroLooks.ForMultiplayer(), (string)ticket["xpToken"])).Ok);
            }
            // The game mode is cast to the multiplayer mode to read its phase. The two joins must
            // bring it to Playing.
            var mode = (GameMode_Multiplayer)chronicle.GameMode.Instance;
            Assert.True(Until(() => mode.Phase == MatchPhase.Playing));
            // Up to 2000 steps of 0.2, 400 in all, run the match past its 60 seconds. The loop
            // stops early once a quit is requested.
            for (int i = 0; i < 2000 && !Headless.quitRequested; i++) Headless.Step(0.2f);
            Assert.True(Until(() => Headless.quitRequested, 20f));
            // The exit code the server set on Application must be EXIT_OK.
            Assert.Equal(ServerLifecycle.EXIT_OK, Application.exitCode);
            // The result the match handed on stays in this process for a lobby a server never opens.
            MatchResultHandoff.Clear();
        }

        [Fact]
        public void TheServersDoorAdmitsAReservedJoinerAndRefusesABadToken()
        {
            BootedHere();

            // The pool's reservation for the joiner, as a beat hands it on.
            string userId = Guid.NewGuid().ToString("D");
            // A new id is reserved before it joins, as in the two-player test.
            DedicatedMatch.Inbox.Offer(userId, 60.0, DedicatedMatch.Clock);
            string ticket = Convert.ToBase64String(new byte[32]).TrimEnd('=');
            // No xpToken is passed here, unlike in the two-player test.
            byte[] token = ProgressionJoinWire.Encode(CustomizableCatalog.Default, userId, ticket, HeroLooks.ForMultiplayer());

            Assert.True(Join(token).Ok);
            // Three bytes are not a valid token, so that runner shuts down with ConnectionRefused,
            // while the reserved joiner's start succeeds.
            Assert.Equal(ShutdownReason.ConnectionRefused, Join(new byte[] { 1, 2, 3 }).ShutdownReason);
        }
    }
}
