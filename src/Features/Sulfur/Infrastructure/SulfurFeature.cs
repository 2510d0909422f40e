/*
 * Connects the sulfur feature to the mod's feature lifecycle. Building it registers the sulfurous
 * mud item under the id "sulfur". Start and Stop switch that item on or off through the item
 * registry, and the EnableSulfur setting serves as the lifecycle's switch.
 */
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.Sulfur.Infrastructure
{
    internal sealed class SulfurFeature : IFeature
    {
        internal const string FeatureId = "sulfur";
        /// <summary>
        /// The lambda reads the setting each time the lifecycle asks for it, instead of capturing
        /// it once.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle = new FeatureLifecycle(FeatureId, () => ModSettings.EnableSulfur);

        internal SulfurFeature()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("SulfurFeature.SulfurFeature()");
            ItemRegistry.Register(FeatureId, ItemCatalog.SulfurousMud);
        }

        public string Id => _lifecycle.Id;
        public bool IsEnabled() => _lifecycle.IsEnabled();
        public bool Start() => _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));
        public bool Stop() => _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
    }
}
