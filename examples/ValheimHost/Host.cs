using System.Reflection;
using BepInEx.Bootstrap;
using KydlCore.Common;
using UnityEngine;

namespace ValheimHost
{
    /// <summary>
    /// What the game and BepInEx do before and around the mod: the chainloader loads the core
    /// library and the mod, then the game builds its world. The tests start the game the same way.
    /// </summary>
    public static class Host
    {
        /// <summary>Where the game's files are: BepInEx/config and the logs go below it.</summary>
        public static string GameRoot { get; private set; }

        public static void Start(string gameRoot)
        {
            if (GameRoot != null) return;
            GameRoot = gameRoot;
            Chainloader.StandInLoad(gameRoot,
                Assembly.Load("KydlCore"),
                Assembly.Load("GunPowdered"));
            StandInGame.Start();
            // One second of frames, so that everything the world's start set in motion has run.
            StandInLoop.Run(1f);
        }

        /// <summary>One line for the core library's test lab: "GunPowdered.hook arg ...".</summary>
        public static string Run(string line)
        {
            return TestLab.Run(line);
        }
    }
}
