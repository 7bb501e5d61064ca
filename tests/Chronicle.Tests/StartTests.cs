using System;
using System.Collections.Generic;
using System.IO;
using chronicle;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chronicle.Tests
{
    /// <summary>Starts the game as the start does, with its data in a fresh folder.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string dataFolder = Path.Combine(Path.GetTempPath(), "chronicle-tests-" + Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA", dataFolder);
            PlayerPrefs.Reload();
            Host.Program.Start();
        }

        protected static void Frames(int _count)
        {
            for (int i = 0; i < _count; i++) Headless.Step(1f / 60f);
        }

        public void Dispose()
        {
            Headless.Reset();
            if (Directory.Exists(dataFolder)) Directory.Delete(dataFolder, true);
        }
    }

    public class StartTests : GameTest
    {
        [Fact]
        public void TheStartSceneLoadsTheDefaultLanguage()
        {
            Assert.Equal("Start", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            string text = LabelManager.Translate("menu.start.version", new Dictionary<string, string> { { "version", "1.2.3" } });
            Assert.Equal("Version 1.2.3", text);
        }
    }
}
