using System;
using System.Runtime.InteropServices;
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
        public static void Start(bool _server = false)
        {
            Headless.Reset();
            Scenes.Register(_server);
            Prefabs.Register();
            Headless.Boot(typeof(chronicle.LabelManager).Assembly);
        }

        public static int Main(string[] _args)
        {
            // With the server's settings (any argument, or SERVER_ID or ASSIGN_SESSION in the
            // environment) the program runs as the dedicated server build, which takes no commands
            // and quits on SIGTERM as a Unity player does.
            if (_args.Length > 0 || Environment.GetEnvironmentVariable("SERVER_ID") != null || Environment.GetEnvironmentVariable("ASSIGN_SESSION") != null)
            {
                Start(true);
                using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _context => { _context.Cancel = true; Headless.Post(() => Application.Quit()); });
                Headless.Run();
                return Application.exitCode;
            }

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
