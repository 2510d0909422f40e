namespace GunPowdered.Features.Saltpeter.Infrastructure;

/// <summary>
/// Saltpeter: registers the saltpeter and its stations (the leaching vat, the leach
/// barrel, the settling tank, the black metal boiler, the Dvergr drip pipes and the
/// flametal heater) and switches them on and off with the feature.
/// </summary>
internal sealed class SaltpeterFeature : KydlCore.Core.IFeature
{
    internal const string FeatureId = "saltpeter";

    private readonly Bootstrap.FeatureLifecycle _lifecycle = new(FeatureId, () => Configuration.ModSettings.EnableSaltpeter);

    internal SaltpeterFeature()
    {
        if (Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"{nameof(SaltpeterFeature)}.{nameof(SaltpeterFeature)}()");

        // The items are registered once, in the constructor, under the feature id. Start and Stop
        // only switch that group by the same id.
        Integrations.Items.ItemRegistry.Register(
            FeatureId,
            Core.ItemCatalog.Saltpeter,
            Core.ItemCatalog.LeachingVat,
            Core.ItemCatalog.LeachBarrel,
            Core.ItemCatalog.SettlingTank,
            Core.ItemCatalog.BlackMetalBoiler,
            Core.ItemCatalog.DvergrDripPipes,
            Core.ItemCatalog.FlametalHeater);
    }

    public string Id => _lifecycle.Id;

    public bool IsEnabled() => _lifecycle.IsEnabled();

    public bool Start()
        => _lifecycle.Start(() => Integrations.Items.ItemRegistry.SetEnabled(FeatureId, true));

    public bool Stop()
        => _lifecycle.Stop(() => Integrations.Items.ItemRegistry.SetEnabled(FeatureId, false));
}
