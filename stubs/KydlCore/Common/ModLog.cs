// Replacement of the core library (KydlCore), written from the mod's calls: the mods' logger. Each
// line goes through BepInEx's logger under the calling plug-in's name. Info, Warn, Error and Check
// always write; Verbose, Every, Decision and State only while DebugOn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static readonly Dictionary<string, float> EveryStamps = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> DueStamps = new Dictionary<string, float>();
        private static readonly List<ExpectedWarning> Expected = new List<ExpectedWarning>();
        private static readonly Dictionary<Assembly, ManualLogSource> Sources = new Dictionary<Assembly, ManualLogSource>();
        private static readonly Dictionary<Assembly, ManualLogSource> Unloaded = new Dictionary<Assembly, ManualLogSource>();
        private static readonly object Gate = new object();

        /// <summary>The debug-log switch; the mod sets it from its own setting.</summary>
        public static bool DebugOn { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Verbose(string message)
        {
            if (!DebugOn) return;
            Write(Assembly.GetCallingAssembly(), LogLevel.Debug, message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string message) => Write(Assembly.GetCallingAssembly(), LogLevel.Info, message);

        /// <summary>A warning; counted by every ExpectWarning whose fragment it contains.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string message)
        {
            lock (Gate)
                foreach (ExpectedWarning e in Expected)
                    if (message != null && message.IndexOf(e.Fragment, StringComparison.Ordinal) >= 0) e.Count++;
            Write(Assembly.GetCallingAssembly(), LogLevel.Warning, message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message) => Write(Assembly.GetCallingAssembly(), LogLevel.Error, message);

        /// <summary>Writes at most one line per key and interval (debug log only).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Every(string key, double seconds, string message)
        {
            if (!DebugOn || !Stamp(EveryStamps, key, seconds)) return;
            Write(Assembly.GetCallingAssembly(), LogLevel.Debug, message);
        }

        /// <summary>Every with the default interval of 2 seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Every(string key, string message)
        {
            if (!DebugOn || !Stamp(EveryStamps, key, 2.0)) return;
            Write(Assembly.GetCallingAssembly(), LogLevel.Debug, message);
        }

        /// <summary>True at most once per key and interval; its stamps are its own, apart from Every's.</summary>
        public static bool IsDue(string key, double seconds) => Stamp(DueStamps, key, seconds);

        /// <summary>A decision and its reason (debug log only).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Decision(string subject, string decision, string why)
        {
            if (!DebugOn) return;
            Write(Assembly.GetCallingAssembly(), LogLevel.Debug, "Decision: " + subject + ": " + decision + " - " + why);
        }

        /// <summary>A state change and its reason (debug log only).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void State(string subject, string from, string to, string why)
        {
            if (!DebugOn) return;
            Write(Assembly.GetCallingAssembly(), LogLevel.Debug, "State: " + subject + ": " + from + " -> " + to + " (" + why + ")");
        }

        /// <summary>
        /// A checked value: "CHECK ok" when actual lies within expected ± tolerance, else a warning
        /// line "CHECK OFF" that names the band. Returns whether it passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Check(string label, double actual, double expected, double tolerance, string unit)
        {
            bool ok = Math.Abs(actual - expected) <= tolerance;
            string line = (ok ? "CHECK ok: " : "CHECK OFF: ") + label + " = " + Num(actual) + " " + unit
                + " (band " + Num(expected) + " ± " + Num(tolerance) + " " + unit + ")";
            Write(Assembly.GetCallingAssembly(), ok ? LogLevel.Info : LogLevel.Warning, line);
            return ok;
        }

        /// <summary>Counts the Warn lines that contain the fragment from now on.</summary>
        public static ExpectedWarning ExpectWarning(string fragment)
        {
            var e = new ExpectedWarning(fragment ?? "");
            lock (Gate) Expected.Add(e);
            return e;
        }

        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static bool Stamp(Dictionary<string, float> stamps, string key, double seconds)
        {
            float now = Time.realtimeSinceStartup;
            lock (Gate)
            {
                if (key == null) key = "";
                if (stamps.TryGetValue(key, out float last) && now - last < seconds) return false;
                stamps[key] = now;
                return true;
            }
        }

        private static void Write(Assembly caller, LogLevel level, string message)
        {
            SourceOf(caller).Log(level, message);
        }

        /// <summary>A line under the name of the plug-in that holds the given assembly (for the core's own helpers).</summary>
        internal static void WriteFrom(Assembly caller, LogLevel level, string message) => Write(caller, level, message);

        /// <summary>The log source named after the plug-in the calling assembly holds.</summary>
        private static ManualLogSource SourceOf(Assembly caller)
        {
            lock (Gate)
            {
                if (Sources.TryGetValue(caller, out ManualLogSource s)) return s;
                string name = null;
                foreach (var info in Chainloader.PluginInfos.Values)
                    if (info.Instance != null && info.Instance.GetType().Assembly == caller) name = info.Metadata.Name;
                if (name != null)
                {
                    s = BepInEx.Logging.Logger.CreateLogSource(name);
                    Sources[caller] = s;
                    return s;
                }
                // Not (yet) a loaded plug-in: its assembly's name, asked again on the next line.
                if (!Unloaded.TryGetValue(caller, out s))
                    Unloaded[caller] = s = BepInEx.Logging.Logger.CreateLogSource(caller.GetName().Name);
                return s;
            }
        }
    }

    /// <summary>What ModLog.ExpectWarning hands back: how many matching warnings came since.</summary>
    public sealed class ExpectedWarning
    {
        internal ExpectedWarning(string fragment) { Fragment = fragment; }
        public string Fragment { get; }
        public int Count { get; internal set; }
    }
}
