using System;

namespace GunPowdered.Features.Sulfur.Domain;

/// <summary>
/// Amount ranges per source: a Writhan drops 3-5, sulfurous mud 1-3 and any other source 1-2.
/// </summary>
internal static class SulfurRules
{
    /// <summary>The drop is always at least one.</summary>
    internal const int Min = 1;

    /// <summary>The chance that a kill drops sulfur.</summary>
    internal const double KillDropChance = 0.1;

    /// <summary>The default drop chance of a Writhan.</summary>
    internal const double WrithanDropChance = 0.2;

    /// <summary>
    /// Whether a creature's kill drops any sulfur at all: one roll per kill against
    /// <see cref="KillDropChance"/>.
    /// </summary>
    internal static bool KillDrops(double roll01)
    {
        // The guard keeps the message string from being built while rule logging is off.
        if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"{nameof(SulfurRules)}.{nameof(KillDrops)}(roll01={Core.RuleLog.Shown(roll01)})");
        return Core.Roll.Chance(KillDropChance, roll01);
    }

    /// <summary>
    /// How often a source drops, clamped to 0..1: a Writhan uses its own chance,
    /// sulfurous mud always drops and every other source uses the blob/oozer chance.
    /// </summary>
    internal static double KillChance(SulfurSource source, double blobOozerChance, double writhanChance)
    {
        if (Core.RuleLog.Due($"{nameof(SulfurRules)}.{nameof(KillChance)}", 2.0)) Core.RuleLog.Every($"{nameof(SulfurRules)}.{nameof(KillChance)}", 2.0, $"{nameof(SulfurRules)}.{nameof(KillChance)}(source={Core.RuleLog.Shown(source)}, blobOozerChance={Core.RuleLog.Shown(blobOozerChance)}, writhanChance={Core.RuleLog.Shown(writhanChance)})");
        // Sulfurous mud ignores both configured chances and always drops.
        var configured = source switch
        {
            SulfurSource.Writhan => writhanChance,
            SulfurSource.SulfurousMud => 1.0,
            _ => blobOozerChance
        };
        // Clamping keeps an out-of-range setting usable: a configured 1.3 gives 1.0 and -0.2 gives
        // 0.0.
        var _derived_value = Math.Max(0.0, Math.Min(1.0, configured));
        if (Core.RuleLog.Due($"{nameof(SulfurRules)}.{nameof(KillChance)}:45", 2.0)) Core.RuleLog.Every($"{nameof(SulfurRules)}.{nameof(KillChance)}:45", 2.0, $"{nameof(SulfurRules)}.{nameof(KillChance)}: returns {_derived_value} (line 45)");
        return _derived_value;
    }

    /// <summary>
    /// How much one drop yields, between <see cref="MinOf"/> and <see cref="Max"/>.
    /// Deterministic given the same <paramref name="next01"/>.
    /// </summary>
    internal static int Amount(SulfurSource source, Func<double> next01)
    {
        if (Core.RuleLog.Due($"{nameof(SulfurRules)}.{nameof(Amount)}", 2.0)) Core.RuleLog.Every($"{nameof(SulfurRules)}.{nameof(Amount)}", 2.0, $"{nameof(SulfurRules)}.{nameof(Amount)}(source={Core.RuleLog.Shown(source)}, next01={Core.RuleLog.Shown(next01)})");
        // next01 is called once per drop, so one draw picks the whole amount within the source's
        // range.
        return Core.Roll.IntInclusive(MinOf(source), Max(source), next01());
    }

    /// <summary>The smallest drop: three for a Writhan, one otherwise.</summary>
    internal static int MinOf(SulfurSource source)
    {
        if (Core.RuleLog.Due($"{nameof(SulfurRules)}.{nameof(MinOf)}", 2.0)) Core.RuleLog.Every($"{nameof(SulfurRules)}.{nameof(MinOf)}", 2.0, $"{nameof(SulfurRules)}.{nameof(MinOf)}(source={Core.RuleLog.Shown(source)})");
        // Only a Writhan raises the floor; every other source shares Min.
        return source == SulfurSource.Writhan ? 3 : Min;
    }

    /// <summary>The largest drop: five for a Writhan, three for sulfurous mud, two otherwise.</summary>
    internal static int Max(SulfurSource source)
    {
        if (Core.RuleLog.Due($"{nameof(SulfurRules)}.{nameof(Max)}", 2.0)) Core.RuleLog.Every($"{nameof(SulfurRules)}.{nameof(Max)}", 2.0, $"{nameof(SulfurRules)}.{nameof(Max)}(source={Core.RuleLog.Shown(source)})");
        return source == SulfurSource.Writhan ? 5 : source == SulfurSource.SulfurousMud ? 3 : 2;
    }
}
