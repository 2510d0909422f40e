namespace GunPowdered.Features.Guano.Infrastructure;

/// <summary>
/// Guano: registers the bat guano and its deposit and switches them on and off with the
/// feature.
/// </summary>
internal sealed class GuanoFeature : KydlCore.Core.IFeature
{
    internal const string FeatureId = "guano";

    private readonly Bootstrap.FeatureLifecycle _lifecycle = new(FeatureId, () => Configuration.ModSettings.EnableGuano);

    internal GuanoFeature()
    {
        if (Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"{nameof(GuanoFeature)}.{nameof(GuanoFeature)}()");
        Integrations.Items.ItemRegistry.Register(FeatureId, Core.ItemCatalog.BatGuano, Core.ItemCatalog.GuanoDeposit);
    }

    public string Id => _lifecycle.Id;

    public bool IsEnabled() => _lifecycle.IsEnabled();

    public bool Start()
        => _lifecycle.Start(() => Integrations.Items.ItemRegistry.SetEnabled(FeatureId, true));

    public bool Stop()
        => _lifecycle.Stop(() => Integrations.Items.ItemRegistry.SetEnabled(FeatureId, false));
}
