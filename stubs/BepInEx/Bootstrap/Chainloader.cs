// Stand-in for BepInEx (the plug-in loader): the chainloader. The host hands it the plug-in
// assemblies; it orders them by their dependencies and puts each plug-in on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static ManualLogSource _log;
        private static bool _listening;

        /// <summary>
        /// Stand-in entry point (the real chainloader scans BepInEx/plugins): sets Paths from the
        /// game root, adds the console and disk log listeners, finds every [BepInPlugin] class in
        /// the given assemblies, orders them by [BepInDependency] and loads each one not loaded
        /// yet. A plug-in whose hard dependency is missing is skipped with an error line.
        /// </summary>
        public static void StandInLoad(string gameRoot, params Assembly[] pluginAssemblies)
        {
            if (!_listening)
            {
                Paths.SetRoot(gameRoot);
                Directory.CreateDirectory(Paths.ConfigPath);
                Directory.CreateDirectory(Paths.PluginPath);
                Logging.Logger.Listeners.Add(new ConsoleLogListener());
                Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
                _log = Logging.Logger.CreateLogSource("BepInEx");
                _listening = true;
            }

            var found = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<string, Type>();
            foreach (Assembly asm in pluginAssemblies ?? new Assembly[0])
            {
                if (asm == null) continue;
                foreach (Type t in LoadableTypes(asm))
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null) continue;
                    if (PluginInfos.ContainsKey(meta.GUID) || found.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = new PluginInfo
                    {
                        Metadata = meta,
                        Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(t, typeof(BepInDependency)),
                        Location = asm.Location,
                    };
                    types[meta.GUID] = t;
                }
            }

            foreach (PluginInfo info in Order(found))
            {
                string missing = string.Join(", ", info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID));
                if (missing.Length > 0)
                {
                    _log.LogError("Could not load [" + info + "] because it has missing dependencies: " + missing);
                    continue;
                }
                _log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    go.AddComponent(types[info.Metadata.GUID]);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    UnityEngine.Object.Destroy(go);
                    _log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            _log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<Type> LoadableTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Dependencies first (depth first over the GUIDs found), else by GUID.</summary>
        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var done = new HashSet<string>();
            var order = new List<PluginInfo>();
            void Visit(string guid, HashSet<string> path)
            {
                if (done.Contains(guid) || !found.TryGetValue(guid, out PluginInfo info) || !path.Add(guid)) return;
                foreach (BepInDependency d in info.Dependencies) Visit(d.DependencyGUID, path);
                path.Remove(guid);
                done.Add(guid);
                order.Add(info);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, new HashSet<string>());
            return order;
        }
    }
}
