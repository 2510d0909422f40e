using System.IO;
using BepInEx;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Presentation.Hub.Registration;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Bootstrap
{
    /// <summary>
    /// The plug-in BepInEx creates: binds the settings, wires the rule log, patches the game,
    /// installs the features and registers the mod's page in the hub.
    /// </summary>
    [BepInPlugin(Guid, "GunPowdered", "1.0.0")]
    [BepInDependency("com.velvemex.KydlCore")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.velvemex.GunPowdered";
        /// <summary>The asset bundle's file name, beside the plug-in's DLL.</summary>
        internal const string BundleFile = "gunpowdered";

        /// <summary>The live plug-in; coroutines that outlive their caller run on it.</summary>
        internal static Plugin Instance { get; private set; }

        /// <summary>The mod's models and icons; null without the bundle file, and the items then
        /// keep the looks of the prefabs they are cloned from.</summary>
        internal static AssetBundle Bundle { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            string bundlePath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", BundleFile);
            Bundle = File.Exists(bundlePath) ? AssetBundle.LoadFromFile(bundlePath) : null;
            ModSettings.Bind(Config);
            // The debug-log setting switches the mod's own rule log and the core library's log.
            RuleLog.Sink = ModLog.Verbose;
            RuleLog.DebugOn = () => ModSettings.DebugLog.Value;
            ModLog.DebugOn = ModSettings.DebugLog.Value;
            ModSettings.DebugLog.SettingChanged += (s, e) => ModLog.DebugOn = ModSettings.DebugLog.Value;
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            ModInstaller.Install(Config);
            HubTabs.RegisterModPage(Config);
            ModLog.Info("GunPowdered: started, " + ModInstaller.Current.Features.Count + " features, bundle "
                + (Bundle != null ? "loaded" : "not found (" + bundlePath + "), placeholder looks"));
        }

        private void OnDestroy()
        {
            HubTabs.UnregisterModPage();
            ModInstaller.Uninstall();
            if (_harmony != null) _harmony.UnpatchAll(Guid);
            if (Bundle != null) Bundle.Unload(false);
            Bundle = null;
            Instance = null;
        }
    }
}
