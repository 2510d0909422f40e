// Replacement of the core library (KydlCore), written from the mod's calls: the flight recorder.
// A tracked object's state, as its describe callback gives it, is written to the debug log once a
// second while the object lives; its end is written once it is gone.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using KydlCore.Common;
using UnityEngine;

namespace KydlCore.Features.Diagnostics.Contracts
{
    public static class FlightRecorder
    {
        private const float Interval = 1f;

        private sealed class Recording
        {
            public Component Target;
            public string Label;
            public Func<string> Describe;
            public Assembly Owner;
            public float Next;
            public int Samples;
        }

        private static readonly List<Recording> Tracks = new List<Recording>();

        /// <summary>Records the target's state while it lives; false for a null target or callback. A second Track of the same target and label replaces the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Track(Component target, string label, Func<string> describe)
        {
            if (target == null || describe == null) return false;
            Tracks.RemoveAll(t => t.Target == target && t.Label == label);
            Tracks.Add(new Recording { Target = target, Label = label ?? target.name, Describe = describe, Owner = Assembly.GetCallingAssembly(), Next = Time.realtimeSinceStartup });
            return true;
        }

        /// <summary>One sample of each track that is due; called every frame by the core plug-in.</summary>
        internal static void Sample()
        {
            float now = Time.realtimeSinceStartup;
            for (int i = Tracks.Count - 1; i >= 0; i--)
            {
                Recording t = Tracks[i];
                if (t.Target == null)
                {
                    Tracks.RemoveAt(i);
                    if (ModLog.DebugOn) ModLog.WriteFrom(t.Owner, LogLevel.Debug, "FlightRecorder: " + t.Label + " ended after " + t.Samples + " sample(s) (object gone)");
                    continue;
                }
                if (now < t.Next) continue;
                t.Next = now + Interval;
                t.Samples++;
                if (!ModLog.DebugOn) continue;
                string state;
                try { state = t.Describe(); }
                catch (Exception e) { state = "describe failed: " + e.Message; }
                ModLog.WriteFrom(t.Owner, LogLevel.Debug, "FlightRecorder: " + t.Label + " @" + now.ToString("0.0") + "s: " + state);
            }
        }
    }
}
