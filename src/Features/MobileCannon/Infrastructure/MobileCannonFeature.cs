/*
 * Registers three items under one feature id when the feature is constructed: the mobile cannon,
 * the Asksvin harness and the flametal cannon ball. It then ties them to the cannon setting
 * through a shared lifecycle helper. Start and Stop each pass that helper a callback that switches
 * the registered items on or off.
 */
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Infrastructure;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Utils;
using UnityEngine;
namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    internal sealed class MobileCannonFeature : IFeature
    {
        internal const string FeatureId = "mobilecannon";

        /// <summary>
        /// The enable check is a lambda, so ModSettings.EnableCannon is read whenever the lifecycle
        /// invokes it, not once at construction.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle =
            new FeatureLifecycle(FeatureId, () => ModSettings.EnableCannon);

        internal MobileCannonFeature()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("MobileCannonFeature.MobileCannonFeature()");
            ItemRegistry.Register(FeatureId,
                ItemCatalog.MobileCannon, ItemCatalog.AsksvinHarness, ItemCatalog.FlametalCannonBall);
        }

        public string Id => _lifecycle.Id;

        public bool IsEnabled() => _lifecycle.IsEnabled();

        public bool Start() => _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));

        public bool Stop() => _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
    }
}
