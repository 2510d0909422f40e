using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>The rifled musket - one-piece grip and stock, long heavy barrel at the tip, a
    /// priming pan over its breech, a trigger and a ramrod down its side. Registers the musket,
    /// paper, iron bullet and paper cartridge items.</summary>
    internal sealed class MusketFeature : IFeature
    {
        internal const string FeatureId = "musket";

        /// <summary>
        /// The setting is read through the lambda, so every check sees its current value.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle = new FeatureLifecycle(FeatureId, () => ModSettings.EnableMusket);

        internal MusketFeature()
        {
            ModLog.Verbose("MusketFeature.MusketFeature()");
            // Items and input are registered once, whatever the setting. Start and Stop only
            // switch the items under this id on or off; the input stays registered.
            ItemRegistry.Register(FeatureId, ItemCatalog.Musket, ItemCatalog.Paper, ItemCatalog.IronBullet, ItemCatalog.PaperCartridge);
            MusketInput.Register();
        }

        public string Id => _lifecycle.Id;
        public bool IsEnabled() => _lifecycle.IsEnabled();
        public bool Start() => _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));
        public bool Stop() => _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
    }
}
