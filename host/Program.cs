using System;
using System.Threading;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The start: does Unity's part for this game. Registers the scenes, runs the load hooks,
    /// loads the first scene and runs the player loop, taking text commands on standard input.
    /// </summary>
    public static class Program
    {
        /// <summary>Unity's part at start: the build's scenes, the load hooks, the first scene.</summary>
        public static void Start()
        {
            Headless.Reset();
            Scenes.Register();
            Prefabs.Register();
            Headless.Boot(typeof(chronicle.LabelManager).Assembly);
        }

        public static int Main(string[] _args)
        {
            Start();
            var console = new TextConsole(Console.Out);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string command = line;
                    // Waiting lets the game run on in real time before the next command is read.
                    if (TextConsole.WaitSeconds(command, out float seconds)) { Thread.Sleep((int)(seconds * 1000)); continue; }
                    Headless.Post(() => console.Execute(command));
                }
                Headless.Post(() => console.Execute("quit"));
            }) { IsBackground = true };
            reader.Start();
            Headless.Run();
            return Application.exitCode;
        }
    }
}
