namespace GunPowdered.Features.Skilling.Infrastructure;

/// <summary>
/// Three skills - Explosives, Muskets, Cannons: levelling one makes its weapon
/// quicker (<see cref="Domain.SkillRules"/> - the fuses, the musket reload, the
/// cannon load; the cannon also hits harder with its level). The skills are
/// registered on start; stopping leaves them registered, so players keep their levels.
/// </summary>
internal sealed class SkillingFeature : KydlCore.Core.IFeature
{
    internal const string FeatureId = "skills";

    /// <summary>
    /// Only the mod-wide switch gates this feature; the skills have no setting of their own.
    /// </summary>
    private readonly Bootstrap.FeatureLifecycle _lifecycle = new(FeatureId, () => Configuration.ModSettings.EnableMod);

    public string Id => _lifecycle.Id;

    public bool IsEnabled() => _lifecycle.IsEnabled();

    public bool Start()
        => _lifecycle.Start(() => GunSkills.Register());

    /// <summary>
    /// Stop undoes nothing, so a later Start reaches the registration guard and answers true.
    /// </summary>
    public bool Stop()
        => _lifecycle.Stop(() =>
        {
            KydlCore.Common.ModLog.Verbose($"{nameof(SkillingFeature)}: the skills stay registered (players keep their levels)");
            return true;
        });
}
