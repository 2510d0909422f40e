/*
 * Ties the explosive arrow item to the "arrows" feature. The constructor registers the item under
 * FeatureId, and Start and Stop switch it on and off in ItemRegistry through FeatureLifecycle,
 * which reads the EnableExplosiveArrows setting.
 */
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.ExplosiveArrows.Infrastructure
{
    // A thin feature: the item lifecycle lives in ItemRegistry and the gate in
    // FeatureLifecycle.
    internal sealed class ExplosiveArrowsFeature : IFeature
    {
        internal const string FeatureId = "arrows";

        /// <summary>
        /// The lifecycle id is the literal "arrows", equal to FeatureId, so Id and the registry key
        /// stay the same.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle
            = new FeatureLifecycle("arrows", () => ModSettings.EnableExplosiveArrows);

        internal ExplosiveArrowsFeature()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowsFeature.ExplosiveArrowsFeature()");
            ItemRegistry.Register(FeatureId, ItemCatalog.ExplosiveArrow);
        }

        public string Id { get { return _lifecycle.Id; } }
        public bool IsEnabled() { return _lifecycle.IsEnabled(); }
        public bool Start() { return _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true)); }
        public bool Stop() { return _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false)); }

    }
}
