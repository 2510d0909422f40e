/*
 * Ties the dynamite items to the EnableDynamite setting. The items are registered with
 * ItemRegistry as soon as the feature is constructed, and Start and Stop switch them on or off
 * through a FeatureLifecycle keyed by the "dynamite" id.
 */
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.Dynamite.Infrastructure
{
    /// <summary>The dynamite feature: registers the dynamite items and switches them on and off with the setting.</summary>
    internal sealed class DynamiteFeature : IFeature
    {
        internal const string FeatureId = "dynamite";

        /// <summary>
        /// Reads ModSettings.EnableDynamite through a lambda, so each check sees the setting's
        /// current value rather than one captured at construction.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle =
            new FeatureLifecycle(FeatureId, () => ModSettings.EnableDynamite);

        internal DynamiteFeature()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("DynamiteFeature.DynamiteFeature()"); }

            // Registration happens in the constructor whatever the setting is; Start and Stop only
            // toggle the registered items.
            ItemRegistry.Register(FeatureId, ItemCatalog.Dynamite, ItemCatalog.DeepNorthPack);
        }

        public string Id
        {
            get
            {
                return _lifecycle.Id;
            }
        }
        public bool IsEnabled()
        {
            return _lifecycle.IsEnabled();
        }

        public bool Start()
        {
            // The enabling step is handed to _lifecycle, and Start returns its result.
            return _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));
        }

        public bool Stop()
        {
            return _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
        }
    }
}
