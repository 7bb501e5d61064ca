using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using chronicle;
using Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chronicle.Tests
{
    /// <summary>Starts the game as the start does, with its data in a fresh folder.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string dataFolder = Path.Combine(Path.GetTempPath(), "chronicle-tests-" + Guid.NewGuid().ToString("N"));
        Microsoft.AspNetCore.Builder.WebApplication api;

        protected GameTest()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", dataFolder);
            Restart();
        }

        static SynchronizationContext mainThread;

        /// <summary>The program started again over the same data folder.</summary>
        protected static void Restart()
        {
            Headless.Reset();
            PlayerPrefs.Reload();
            Host.Program.Start();
            mainThread = SynchronizationContext.Current;
        }

        /// <summary>
        /// The game's main-thread context in place of the test framework's, which would wait at a
        /// test's end for every async void the game left awaiting its next frame.
        /// </summary>
        static void OnMainThread() => SynchronizationContext.SetSynchronizationContext(mainThread);

        /// <summary>
        /// The web API stand-in on the address the game's ApiConfig names, requiring this version;
        /// the game is started again after it, as a user starts the API first.
        /// </summary>
        protected void StartApi(string _requiredVersion, params string[] _settings)
        {
            api = ApiServer.Api.Build(_settings.Append("--Api:RequiredVersion=" + _requiredVersion).ToArray());
            System.Threading.Tasks.Task.Run(() => api.StartAsync()).Wait();
            Restart();
        }

        /// <summary>
        /// Runs frames in real time until the condition holds (HTTP answers come back on the loop),
        /// and no fewer frames than the seconds hold in game time, which slow frames on a loaded
        /// machine would otherwise cut short.
        /// </summary>
        protected static bool Until(Func<bool> _condition, float _seconds = 10f)
        {
            OnMainThread();
            DateTime end = DateTime.UtcNow.AddSeconds(_seconds);
            for (int frame = 0; DateTime.UtcNow < end || frame < _seconds * 60f; frame++)
            {
                Headless.Step(1f / 60f);
                if (_condition()) return true;
                Thread.Sleep(5);
            }
            return false;
        }

        protected static void Frames(int _count)
        {
            OnMainThread();
            for (int i = 0; i < _count; i++) Headless.Step(1f / 60f);
        }

        public void Dispose()
        {
            Headless.Reset();
            // The API's own awaits must not wait for the game's main thread, which is stopped here.
            if (api != null) System.Threading.Tasks.Task.Run(async () => { await api.StopAsync(); await api.DisposeAsync(); }).Wait();
            if (Directory.Exists(dataFolder)) Directory.Delete(dataFolder, true);
        }
    }

    public class StartTests : GameTest
    {
        [Fact]
        public void TheStartSceneHoldsTheManagersAndLoadsTheDefaultLanguage()
        {
            Assert.Equal("Start", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.NotNull(GlobalManager.Instance);
            Assert.True(AudioManager.Exists && IconManager.Exists);
            string text = LabelManager.Translate("menu.start.version", new Dictionary<string, string> { { "version", "1.2.3" } });
            Assert.Equal("Version 1.2.3", text);
        }
    }

    public class StartMenuTests : GameTest
    {
        [Fact]
        public void TheMenuShowsMultiplayerSettingsAndQuitButNotSingleplayer()
        {
            Frames(1);
            Assert.NotNull(TextConsole.Find("Multiplayer"));
            Assert.NotNull(TextConsole.Find("Settings"));
            Assert.NotNull(TextConsole.Find("Quit"));
            Assert.Null(TextConsole.Find("Singleplayer"));
        }

        [Fact]
        public void TheVersionGateHoldsMultiplayerWhileCheckingThenFreesIt()
        {
            StartApi(Application.version);
            Frames(1);
            Assert.False(TextConsole.Find("Multiplayer").enabledInHierarchy);
            Assert.NotNull(TextConsole.Find("VersionChecking"));
            Assert.True(Until(() => TextConsole.Find("Multiplayer").enabledInHierarchy));
            Assert.Null(TextConsole.Find("VersionChecking"));
        }

        [Fact]
        public void AnOutdatedBuildIsToldSoAndSentToTheWebsite()
        {
            StartApi("9.9.9");
            Assert.True(Until(() => TextConsole.Find("Multiplayer").enabledInHierarchy));
            TextConsole.Click("Multiplayer");
            Assert.Contains("9.9.9", ((chronicle.UI.Label)TextConsole.Find("Message")).LabelText + TextConsole.Screen());
            TextConsole.Click("Confirm");
            Frames(1);
            Assert.Contains("http://127.0.0.1:3000", Application.openedUrls);
            Assert.True(Headless.quitRequested);
        }

        [Fact]
        public void QuitAsksFirstThenEndsTheProgram()
        {
            Frames(1);
            TextConsole.Click("Quit");
            Assert.NotNull(TextConsole.Find("QuitConfirm"));
            TextConsole.Click("Cancel");
            Assert.False(Headless.quitRequested);
            TextConsole.Click("Quit");
            TextConsole.Click("Confirm");
            Assert.True(Headless.quitRequested);
        }

        [Fact]
        public void MultiplayerOpensTheMultiplayerMenu()
        {
            StartApi(Application.version);
            Assert.True(Until(() => TextConsole.Find("Multiplayer").enabledInHierarchy));
            TextConsole.Click("Multiplayer");
            Assert.True(Until(() => TextConsole.Find("LoginPane") != null));
            Assert.Null(TextConsole.Find("Settings"));
        }
    }

    public class SettingsTests : GameTest
    {
        [Fact]
        public void SettingsAreKeptAcrossARestartAndBackReturns()
        {
            Frames(1);
            TextConsole.Click("Settings");
            TextConsole.Click("Toggle_ShowBandwidth");
            TextConsole.Click("TabAudio");
            TextConsole.Type("Slider_Music", "40");
            TextConsole.Click("TabGraphics");
            TextConsole.Type("Select_WindowMode", "Windowed");
            TextConsole.Click("TabControls");
            TextConsole.Type("Slider_Sensitivity", "20");
            Assert.NotNull(TextConsole.Find("Controls_Movement"));
            TextConsole.Click("Back");
            Assert.NotNull(TextConsole.Find("Multiplayer"));
            Application.Quit();

            Restart();
            Frames(1);
            TextConsole.Click("Settings");
            Assert.True(((Toggle)TextConsole.Find("Toggle_ShowBandwidth").Q<Toggle>()).value);
            Assert.Equal(0.4f, AudioManager.GetMixerVolume(AudioMixerType.Music), 3);
            Assert.Equal(FullScreenMode.Windowed, UnityEngine.Screen.fullScreenMode);
            Assert.Equal(2f, LookSensitivity.Value, 3);
        }
    }
}
