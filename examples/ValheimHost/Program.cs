using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace ValheimHost
{
    /// <summary>
    /// Starts the stand-in game with the plug-ins and runs frames in real time. Each line read
    /// from standard input goes to the host (a plain word or a test lab line) on the game's loop,
    /// one a frame, and its answer is printed, as is each message the game shows the player; the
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
                // One line a frame, so that lines that come together still have the game run between them.
                if (lines.TryTake(out string line) && line.Trim().Length > 0)
                {
                    System.Console.WriteLine("> " + line);
                    System.Console.WriteLine(Host.Run(line));
                }
                double now = clock.Elapsed.TotalSeconds;
                Host.Frame((float)Math.Min(now - last, 0.1));
                last = now;
                foreach (string message in Host.NewMessages()) System.Console.WriteLine("[Message] " + message);
                Thread.Sleep((int)(FrameSeconds * 1000));
            }
        }
    }
}
