using System;
using BepInEx.Configuration;
using GunPowdered.Configuration;
using KydlCore.Common;

namespace GunPowdered.Bootstrap
{
    /// <summary>
    /// A feature's id and its switch. The switch is looked up each time it is read, so a feature
    /// built before the settings were bound still reads the bound entry.
    /// </summary>
    internal sealed class FeatureLifecycle
    {
        private readonly Func<ConfigEntry<bool>> _enable;

        internal FeatureLifecycle(string id, Func<ConfigEntry<bool>> enable)
        {
            Id = id;
            _enable = enable;
        }

        public string Id { get; }

        /// <summary>The master switch and the feature's own switch are both on.</summary>
        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(_enable());
        }

        public bool Start(Func<bool> turnOn)
        {
            bool ok = turnOn();
            ModLog.State("feature " + Id, "stopped", "started", ok ? "switched on" : "switched on, but not everything answered");
            return ok;
        }

        public bool Stop(Func<bool> turnOff)
        {
            bool ok = turnOff();
            ModLog.State("feature " + Id, "started", "stopped", ok ? "switched off" : "switched off, but not everything answered");
            return ok;
        }
    }
}
