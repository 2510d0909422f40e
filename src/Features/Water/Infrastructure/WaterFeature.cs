/*
 * Connects the water feature to the mod's feature lifecycle. Construction registers the water,
 * bucket, full bucket and rain barrel items under the id "water". Start and Stop enable or disable
 * all four items through the item registry, and EnableWater serves as the lifecycle's switch.
 */
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.Water.Infrastructure
{
    internal sealed class WaterFeature : IFeature
    {
        internal const string FeatureId = "water";
        /// <summary>
        /// RainBarrel.Tick also checks EnableWater, so barrels stop gathering rain while this
        /// feature is off.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle = new FeatureLifecycle(FeatureId, () => ModSettings.EnableWater);

        internal WaterFeature()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("WaterFeature.WaterFeature()");
            ItemRegistry.Register(FeatureId, ItemCatalog.Water, ItemCatalog.Bucket, ItemCatalog.BucketFull,
                ItemCatalog.RainBarrel);
        }

        public string Id => _lifecycle.Id;
        public bool IsEnabled() => _lifecycle.IsEnabled();
        public bool Start() => _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));
        public bool Stop() => _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
    }
}
