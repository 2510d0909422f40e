/*
 * Binds the cannon ball, the cannon and its stock to one feature id so they are switched as a
 * group. The constructor registers the three items with ItemRegistry under that id. Start and Stop
 * go through a FeatureLifecycle built on the EnableCannon setting. Each passes it a callback that
 * enables or disables the whole group in ItemRegistry.
 */
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.Cannon.Infrastructure
{
    // The cannon ball, the cannon and its stock, switched on and off
    // together with the cannon setting.
    internal sealed class CannonFeature : IFeature
    {
        /// <summary>
        /// The same string is both the lifecycle id and the ItemRegistry group key, and SetEnabled
        /// relies on that match.
        /// </summary>
        internal const string FeatureId = "cannon";

        private readonly FeatureLifecycle _lifecycle =
            new FeatureLifecycle(FeatureId, () => ModSettings.EnableCannon);

        internal CannonFeature()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonFeature.CannonFeature()");

            // Registration happens at construction, so the items are known to the registry before
            // any Start or Stop.
            ItemRegistry.Register(FeatureId,
                ItemCatalog.CannonBall,
                ItemCatalog.Cannon,
                ItemCatalog.CannonStock);
        }

        public string Id => _lifecycle.Id;
        public bool IsEnabled() => _lifecycle.IsEnabled();
        public bool Start() => _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));
        public bool Stop() => _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
    }
}
