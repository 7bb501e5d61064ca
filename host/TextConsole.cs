using System;
using System.IO;
using UnityEngine;

namespace Host
{
    /// <summary>Text commands a person or a script types on standard input.</summary>
    public class TextConsole
    {
        readonly TextWriter output;

        public TextConsole(TextWriter _output) { output = _output; }

        /// <summary>"wait [seconds]": true with the seconds (1 when none is given).</summary>
        public static bool WaitSeconds(string _line, out float _seconds)
        {
            string[] parts = _line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            _seconds = 1f;
            if (parts.Length == 0 || parts[0].ToLowerInvariant() != "wait") return false;
            if (parts.Length > 1) _seconds = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        public void Execute(string _line)
        {
            string[] parts = _line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "quit":
                    Application.Quit();
                    if (!Headless.quitRequested) output.WriteLine("(the game holds the quit)");
                    break;
                case "help":
                    output.WriteLine("commands: wait <seconds>, quit");
                    break;
                default:
                    output.WriteLine($"unknown command '{parts[0]}' (help lists them)");
                    break;
            }
            output.Flush();
        }
    }
}
