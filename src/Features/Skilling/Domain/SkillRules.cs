using System;

namespace GunPowdered.Features.Skilling.Domain;

/// <summary>
/// Every skill effect is a straight line between a level-0 value and a level-100 value. Falling and
/// rising lines both go through the same Lerp.
/// </summary>
internal static class SkillRules
{
    /// <summary>
    /// The Iron Musket takes 1.8 s per cartridge at level 0 down to 1.2 s at
    /// level 100.
    /// </summary>
    internal const float MusketReloadAtZero = 1.8f;
    internal const float MusketReloadAtHundred = 1.2f;

    /// <summary>
    /// The dynamite fuse runs from 5 s at level 0 down to 3 s at level 100; the
    /// grenade fuse from 3 s down to 1 s.
    /// </summary>
    internal const float DynamiteFuseAtZero = 5f;
    internal const float DynamiteFuseAtHundred = 3f;
    internal const float GrenadeFuseAtZero = 3f;
    internal const float GrenadeFuseAtHundred = 1f;

    /// <summary>
    /// The cannon load scales down to this share of its configured time at level
    /// 100 — 4 s down to 2.5 s with the default settings.
    /// </summary>
    internal const float CannonLoadShareAtZero = 1f;
    /// <summary>
    /// At level 50 the share is 0.8125, so a 4 s load takes 3.25 s.
    /// </summary>
    internal const float CannonLoadShareAtHundred = 0.625f;

    /// <summary>
    /// The cannon's blunt damage factor runs from x1.0 at level 0 to x1.5 at
    /// level 100.
    /// </summary>
    internal const float CannonBluntAtZero = 1f;
    internal const float CannonBluntAtHundred = 1.5f;

    /// <summary>
    /// The skill raises per use: lighting or throwing an explosive, a cannon shot,
    /// a cartridge loaded.
    /// </summary>
    internal const float GainLight = 1f;
    internal const float GainCannonShot = 1f;
    /// <summary>
    /// Five cartridges train the musket as much as one cannon shot trains the cannons.
    /// </summary>
    internal const float GainCartridge = 0.2f;

    /// <summary>
    /// The level → endpoint share, 0-1: the level clamped to 0-100, then / 100.
    /// </summary>
    internal static float Share(float level)
    {
        // NaN is mapped to 0 first, because the Min/Max clamp would pass it through. Level 50
        // gives 0.5, 150 gives 1 and -10 gives 0.
        var _derived_value = float.IsNaN(level) ? 0f : Math.Max(0f, Math.Min(1f, level / 100f));
        if (Core.RuleLog.Due($"{nameof(SkillRules)}.{nameof(Share)}", 2.0)) Core.RuleLog.Every($"{nameof(SkillRules)}.{nameof(Share)}", 2.0, $"{nameof(SkillRules)}.{nameof(Share)}(level={level}): returns {_derived_value}");
        return _derived_value;
    }

    /// <summary>
    /// The value between two endpoints by level.
    /// </summary>
    internal static float Lerp(float atZero, float atHundred, float level)
    {
        // The musket reload at level 50 is 1.8 + (1.2 - 1.8) × 0.5 = 1.5 s.
        var _derived_value = atZero + (atHundred - atZero) * Share(level);
        if (Core.RuleLog.Due($"{nameof(SkillRules)}.{nameof(Lerp)}", 2.0)) Core.RuleLog.Every($"{nameof(SkillRules)}.{nameof(Lerp)}", 2.0, $"{nameof(SkillRules)}.{nameof(Lerp)}(atZero={atZero}, atHundred={atHundred}, level={level}): returns {_derived_value}");
        return _derived_value;
    }

    internal static float MusketReloadSeconds(float level) => Lerp(MusketReloadAtZero, MusketReloadAtHundred, level);

    internal static float DynamiteFuseSeconds(float level) => Lerp(DynamiteFuseAtZero, DynamiteFuseAtHundred, level);

    /// <summary>
    /// A grenade at level 25 burns 3 + (1 - 3) × 0.25 = 2.5 s.
    /// </summary>
    internal static float GrenadeFuseSeconds(float level) => Lerp(GrenadeFuseAtZero, GrenadeFuseAtHundred, level);

    /// <summary>
    /// The cannon load time at a level: the configured time down to its level-100
    /// share of it (level 0 is the configured time as set).
    /// </summary>
    internal static float CannonLoadSeconds(float configured, float level)
        => configured * Lerp(CannonLoadShareAtZero, CannonLoadShareAtHundred, level);

    /// <summary>
    /// The cannon's blunt damage factor at a level: x1.0 at level 0 to x1.5 at
    /// level 100.
    /// </summary>
    internal static float CannonBluntFactor(float level) => Lerp(CannonBluntAtZero, CannonBluntAtHundred, level);
}
