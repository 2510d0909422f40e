// Replacement of the core library (KydlCore), written from the mod's calls: the test lab. It finds
// the [TestHook] methods of the loaded plug-ins and calls one by name with arguments given as text
// (TestLab.Run, to which the host hands each input line), runs a mod's in-game self-checks
// (TestLabSupport), moves the player to the test arena (TestArena) and puts test-dug ground back
// (TestTerrainRestore, ModContexts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using KydlCore.Utils;
using UnityEngine;

namespace KydlCore.Common
{
    public static class TestLab
    {
        private static Dictionary<string, MethodInfo> _hooks;
        private static int _pluginCount = -1;

        /// <summary>
        /// Runs one line "GunPowdered.name arg1 arg2 ..." (arguments split at spaces; "quoted text"
        /// for one argument with spaces) and gives back the hook's result as text (invariant
        /// culture), or a line saying the hook is unknown or the arguments are wrong.
        /// </summary>
        public static string Run(string line)
        {
            List<string> words = Split(line ?? "");
            if (words.Count == 0) return "empty line: give a hook name and its arguments";
            string name = words[0];
            Dictionary<string, MethodInfo> hooks = Hooks();
            if (!hooks.TryGetValue(name, out MethodInfo method))
            {
                method = hooks.Where(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).FirstOrDefault();
                if (method == null) return "unknown hook " + name;
            }
            ParameterInfo[] ps = method.GetParameters();
            var values = new object[ps.Length];
            int next = 1;
            for (int i = 0; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                if (next >= words.Count)
                {
                    if (!p.HasDefaultValue) return WrongArguments(name, ps, words, "too few arguments");
                    values[i] = p.DefaultValue;
                    continue;
                }
                string text = words[next++];
                if (p.ParameterType == typeof(GameObject))
                {
                    GameObject target = FindObject(text);
                    if (target == null) return "no active object named " + text + " for " + name;
                    values[i] = target;
                }
                else if (!TryConvert(text, p.ParameterType, out values[i]))
                    return WrongArguments(name, ps, words, "'" + text + "' is not a " + p.ParameterType.Name + " for " + p.Name);
            }
            if (next < words.Count) return WrongArguments(name, ps, words, "too many arguments");

            object result;
            try
            {
                result = method.Invoke(null, values);
            }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException ?? e;
                ModLog.Warn("TestLab: " + name + " threw " + inner);
                return "hook " + name + " failed: " + inner.GetType().Name + ": " + inner.Message;
            }
            if (method.ReturnType == typeof(void)) return "done";
            if (result == null) return "null";
            if (result is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return result.ToString();
        }

        /// <summary>Every hook of the loaded plug-ins by its name (found again when plug-ins were added).</summary>
        private static Dictionary<string, MethodInfo> Hooks()
        {
            if (_hooks != null && _pluginCount == Chainloader.PluginInfos.Count) return _hooks;
            var hooks = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
            var assemblies = Chainloader.PluginInfos.Values.Where(i => i.Instance != null)
                .Select(i => i.Instance.GetType().Assembly).Distinct();
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = (TestHookAttribute)Attribute.GetCustomAttribute(m, typeof(TestHookAttribute));
                        if (attr == null || string.IsNullOrEmpty(attr.Name)) continue;
                        if (hooks.ContainsKey(attr.Name)) ModLog.Warn("TestLab: hook " + attr.Name + " is declared twice; " + t.FullName + "." + m.Name + " is left out");
                        else hooks[attr.Name] = m;
                    }
            }
            _hooks = hooks;
            _pluginCount = Chainloader.PluginInfos.Count;
            return hooks;
        }

        private static string WrongArguments(string name, ParameterInfo[] ps, List<string> words, string why)
        {
            string wanted = string.Join(", ", ps.Select(p => p.ParameterType.Name + " " + p.Name + (p.HasDefaultValue ? " = " + p.DefaultValue : "")));
            return "wrong arguments for " + name + " (" + why + "): it takes (" + wanted + "), got " + (words.Count - 1);
        }

        private static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) { value = text; return true; }
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                value = b;
                return true;
            }
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
            if (type == typeof(double)) { value = d; return true; }
            if (type == typeof(float)) { value = (float)d; return true; }
            if (d != Math.Floor(d)) return false;
            if (type == typeof(int) && d >= int.MinValue && d <= int.MaxValue) { value = (int)d; return true; }
            if (type == typeof(long) && d >= long.MinValue && d <= long.MaxValue) { value = (long)d; return true; }
            return false;
        }

        /// <summary>The active object of that name (also its "(Clone)"), nearest to the local player.</summary>
        public static GameObject FindObject(string name)
        {
            string bare = name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            GameObject best = null;
            float bestDistance = float.MaxValue;
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                GameObject go = t.gameObject;
                if (!go.activeInHierarchy || (go.name != bare && go.name != bare + "(Clone)")) continue;
                float distance = (t.position - from).sqrMagnitude;
                if (distance < bestDistance) { best = go; bestDistance = distance; }
            }
            return best;
        }

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(sb.ToString());
                    sb.Clear();
                    any = false;
                    continue;
                }
                sb.Append(c);
                any = true;
            }
            if (any) words.Add(sb.ToString());
            return words;
        }
    }

    /// <summary>Runs a mod's in-game self-checks.</summary>
    public static class TestLabSupport
    {
        /// <summary>
        /// Calls the holder's static string methods without parameters named Startup_* (and
        /// World_* when inWorld), each answering PASS, FAIL or SKIP with detail. Gives "All N
        /// passed" or the failures.
        /// </summary>
        public static string RunInGameTests(Type holder, bool inWorld)
        {
            if (holder == null) return "no test holder";
            var tests = holder.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0
                    && (m.Name.StartsWith("Startup_", StringComparison.Ordinal) || (inWorld && m.Name.StartsWith("World_", StringComparison.Ordinal))))
                .OrderBy(m => m.Name.StartsWith("Startup_", StringComparison.Ordinal) ? 0 : 1).ThenBy(m => m.MetadataToken)
                .ToList();
            int passed = 0, skipped = 0;
            var failed = new List<string>();
            foreach (MethodInfo m in tests)
            {
                string result;
                try { result = (string)m.Invoke(null, null) ?? "FAIL: no answer"; }
                catch (TargetInvocationException e) { result = "FAIL: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
                if (result.StartsWith("PASS", StringComparison.Ordinal)) passed++;
                else if (result.StartsWith("SKIP", StringComparison.Ordinal)) skipped++;
                else failed.Add(m.Name + ": " + result);
                ModLog.Info("InGameTest " + m.Name + ": " + result);
            }
            string summary = failed.Count == 0
                ? "All " + passed + " passed" + (skipped > 0 ? ", " + skipped + " skipped" : "")
                : failed.Count + " of " + tests.Count + " failed: " + string.Join("; ", failed);
            ModLog.Info("TestLabSupport: " + holder.Name + ": " + summary);
            return summary;
        }
    }

    /// <summary>The fixed flat spot where test runs start.</summary>
    public static class TestArena
    {
        private const float X = -60f, Z = -60f;

        /// <summary>Where MovePlayer puts the player (0.2 m above the ground); default(Vector3) before any arena.</summary>
        public static Vector3 Spot { get; private set; }

        public static string MovePlayer()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player to move to the arena";
            if (ZoneSystem.instance == null) return "no world for the arena";
            float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(X, 0f, Z));
            Spot = new Vector3(X, ground + 0.2f, Z);
            p.transform.position = Spot;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = Spot;
                body.linearVelocity = Vector3.zero;
            }
            string ret = "player moved to the arena at " + TextFormat.Show(Spot);
            ModLog.Info("TestArena: " + ret);
            return ret;
        }
    }

    /// <summary>Which mod a type belongs to.</summary>
    public sealed class ModContext
    {
        internal ModContext(Assembly assembly, string guid, string name) { Assembly = assembly; Guid = guid; Name = name; }
        public Assembly Assembly { get; }
        public string Guid { get; }
        public string Name { get; }
    }

    public static class ModContexts
    {
        public static ModContext For(Type typeInMod)
        {
            Assembly asm = typeInMod != null ? typeInMod.Assembly : Assembly.GetCallingAssembly();
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info.Instance != null && info.Instance.GetType().Assembly == asm)
                    return new ModContext(asm, info.Metadata.GUID, info.Metadata.Name);
            return new ModContext(asm, asm.GetName().Name, asm.GetName().Name);
        }
    }

    /// <summary>Puts the ground of the zones around a point back to the generated template.</summary>
    public static class TestTerrainRestore
    {
        private const float ZoneSize = 64f;

        /// <summary>Resets the 3 x 3 zones (64 m each) around the point; returns how many had changed ground.</summary>
        public static int Run(ModContext ctx, Vector3 around)
        {
            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(around, ZoneSize * 2f, maps);
            int zx = Mathf.FloorToInt((around.x + ZoneSize / 2f) / ZoneSize);
            int zz = Mathf.FloorToInt((around.z + ZoneSize / 2f) / ZoneSize);
            int zones = 0;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var centre = new Vector3((zx + dx) * ZoneSize, 0f, (zz + dz) * ZoneSize);
                    int edits = 0;
                    // The circle through the zone's corners covers the whole zone.
                    foreach (Heightmap hm in maps) edits += hm.StandInReset(centre, ZoneSize * 0.7072f);
                    if (edits > 0) zones++;
                }
            ModLog.Info("TestTerrainRestore: " + zones + " zone(s) around " + TextFormat.Show(around) + " put back to the template for " + (ctx != null ? ctx.Name : "?"));
            return zones;
        }
    }
}
