// Stand-in for BepInEx (the plug-in loader): the plug-in base class, its attributes, PluginInfo and
// Paths, as the chainloader fills them.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a plug-in class: its id (GUID), display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public string Version { get; protected set; }
    }

    /// <summary>Another plug-in this one needs (hard) or only wants to load after (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    /// <summary>What the chainloader knows of one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BepInDependency[] Dependencies { get; internal set; } = new BepInDependency[0];
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>The plug-in's assembly file.</summary>
        public string Location { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>The folders BepInEx works in; set by the chainloader.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");

        internal static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    /// <summary>
    /// A plug-in: a MonoBehaviour on its own GameObject. Its Info, Logger and Config are set when
    /// the chainloader adds it (in the constructor, as BepInEx does).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Plugin " + GetType().FullName + " has no [BepInPlugin] attribute");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Info = info;
            else
            {
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(GetType(), typeof(BepInDependency)),
                    Location = GetType().Assembly.Location,
                };
            }
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
