using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace ValheimHost
{
    /// <summary>
    /// Starts the stand-in game with the plug-ins and runs frames in real time. Each line read
    /// from standard input goes to the test lab on the game's loop and its answer is printed; the
    /// end of the input ends the game.
    /// </summary>
    public static class Program
    {
        private const float FrameSeconds = 1f / 30f;

        public static void Main()
        {
            Host.Start(AppContext.BaseDirectory);
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!lines.IsCompleted)
            {
                while (lines.TryTake(out string line))
                {
                    if (line.Trim().Length == 0) continue;
                    System.Console.WriteLine("> " + line);
                    System.Console.WriteLine(Host.Run(line));
                }
                double now = clock.Elapsed.TotalSeconds;
                StandInLoop.Step((float)Math.Min(now - last, 0.1));
                last = now;
                Thread.Sleep((int)(FrameSeconds * 1000));
            }
        }
    }
}
