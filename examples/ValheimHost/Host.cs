using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using KydlCore.Common;
using UnityEngine;

namespace ValheimHost
{
    /// <summary>
    /// What the game and BepInEx do before and around the mod: the chainloader loads the core
    /// library and the mod, then the game builds its world. The tests start the game the same way.
    /// Beside the test lab's hook lines, a few plain words stand in for the player's keyboard,
    /// mouse and pad, and for the weather.
    /// </summary>
    public static class Host
    {
        /// <summary>Where the game's files are: BepInEx/config and the logs go below it.</summary>
        public static string GameRoot { get; private set; }

        /// <summary>Buttons and keys pressed for one frame, let go after it; the wheel, turned for one frame.</summary>
        private static readonly List<Action> AfterFrame = new List<Action>();

        /// <summary>How many of the game's messages have been handed out.</summary>
        private static int _messagesShown;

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

        /// <summary>
        /// One line: a plain word (hold, release, press NAME; look DX DY; face NAME; scroll V;
        /// rain on|off), else a line for the core library's test lab: "GunPowdered.hook arg ...".
        /// </summary>
        public static string Run(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w.Length == 0 ? "" : w[0])
            {
                case "hold" when w.Length == 2: Set(w[1], true); return "holding " + w[1];
                case "release" when w.Length == 2: Set(w[1], false); return "released " + w[1];
                case "press" when w.Length == 2:
                    Set(w[1], true);
                    AfterFrame.Add(() => Set(w[1], false));
                    return "pressed " + w[1];
                case "look" when w.Length == 3 && Number(w[1], out float dx) && Number(w[2], out float dy):
                    ZInput.StandInSetLook(new Vector2(dx, dy));
                    return "turned " + dx + " right, " + dy + " up";
                case "face" when w.Length == 2: return Face(w[1]);
                case "scroll" when w.Length == 2 && Number(w[1], out float v):
                    ZInput.StandInSetScroll(v);
                    AfterFrame.Add(() => ZInput.StandInSetScroll(0f));
                    return "wheel " + v;
                case "rain" when w.Length == 2 && (w[1] == "on" || w[1] == "off"):
                    EnvMan.StandInSetRain(w[1] == "on");
                    return "rain " + w[1];
                default: return TestLab.Run(line);
            }
        }

        /// <summary>One frame of the game; what was pressed for one frame is let go after it.</summary>
        public static void Frame(float seconds)
        {
            StandInLoop.Step(seconds);
            Action[] due = AfterFrame.ToArray();
            AfterFrame.Clear();
            foreach (Action a in due) a();
        }

        /// <summary>The messages the game has shown the player since the last call.</summary>
        public static IEnumerable<string> NewMessages()
        {
            List<string> all = MessageHud.StandInMessages;
            if (all.Count < _messagesShown) _messagesShown = 0;
            string[] fresh = all.Skip(_messagesShown).ToArray();
            _messagesShown = all.Count;
            return fresh;
        }

        /// <summary>A key by its KeyCode name (T, Mouse2, ...), else a game button (Forward, Use, Hotbar1, JoyUse, ...).
        /// As in the game, a pad button makes the pad the active device, and a key or another button the keyboard.</summary>
        private static void Set(string name, bool down)
        {
            ZInput.StandInGamepad = name.StartsWith("Joy", StringComparison.Ordinal);
            if (!char.IsDigit(name[0]) && Enum.TryParse(name, out KeyCode key)) Input.StandInSetKey(key, down);
            else ZInput.StandInSetButton(name, down);
        }

        private static bool Number(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>Turns the view to the nearest active object of that name (also its "(Clone)"), so
        /// that the camera's ray, from behind the player, meets the middle of its collider.</summary>
        private static string Face(string name)
        {
            Player p = Player.m_localPlayer;
            if (p == null || GameCamera.instance == null) return "no player";
            Vector3 eye = p.GetEyePoint();
            // The object the test lab would hand a hook for that name.
            GameObject target = TestLab.FindObject(name);
            if (target == null) return "nothing named " + name;
            Collider body = target.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled);
            Vector3 point = body != null ? body.bounds.center : target.transform.position;
            // The camera stands behind and beside the eye along the view, so the view is set again
            // from where the camera then stands, until it holds still.
            Vector3 dir = (point - eye).normalized;
            for (int i = 0; i < 5; i++)
            {
                p.StandInLook(dir);
                GameCamera.instance.LateUpdate();
                dir = (point - GameCamera.instance.transform.position).normalized;
            }
            p.StandInLook(dir);
            return "facing " + target.name + ", " + Vector3.Distance(eye, point).ToString("0.0", CultureInfo.InvariantCulture) + " m away";
        }
    }
}
