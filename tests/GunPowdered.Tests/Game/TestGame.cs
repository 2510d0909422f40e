using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using ValheimHost;

namespace GunPowdered.Tests.Game
{
    /// <summary>
    /// The one stand-in game of a test run, started the way the example host starts it, in a
    /// fresh game folder. Every log line is kept, so a test can read what the mod wrote.
    /// </summary>
    internal static class TestGame
    {
        private static readonly object Gate = new object();
        internal static readonly List<string> Log = new List<string>();

        internal static void Start()
        {
            lock (Gate)
            {
                if (Host.GameRoot != null) return;
                BepInEx.Logging.Logger.Listeners.Add(new Listener());
                string root = Path.Combine(Path.GetTempPath(), "gunpowdered-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                Host.Start(root);
            }
        }

        internal static string Lab(string line) { return Host.Run(line); }

        internal static void Run(float seconds) { StandInLoop.Run(seconds); }

        internal static string ConfigFile
        {
            get { return Path.Combine(Host.GameRoot, "BepInEx", "config", "com.velvemex.GunPowdered.cfg"); }
        }

        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                lock (Log) Log.Add(eventArgs.ToString());
            }

            public void Dispose() { }
        }
    }
}
