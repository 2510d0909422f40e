using System;
using System.Globalization;
using GunPowdered.Core;

namespace GunPowdered.Features.Dynamite.Domain;

/// <summary>
/// The pure rules of the dynamite: clearing, timing and wording, as plain
/// values so a test can state them.
/// </summary>
internal static class DynamiteRules
{
    internal const float FuseSeconds = 4f;
    internal const float KneelSeconds = 1f;
    internal const float NoPunchSeconds = 0.6f;
    internal const float CreatureShare = 0.2f;
    internal const float PlaceDistance = 1.2f;
    internal const string NeedTorch = "Hold a Torch to light the fuse";
    internal const string Burning = "The fuse is burning - get away!";
    internal const string NoGround = "No place for the dynamite here";
    internal const float ChestHeight = 1f;
    internal const float BlockMargin = 0.25f;
    internal const float NearestPlace = 0.3f;
    internal const float SurfaceBelow = 1f;
    internal const float SurfaceAbove = 0.8f;
    internal const float TimerMargin = 10f;

    /// <summary>Swallow the punch that starts dropping a stick: started less than NoPunchSeconds ago, hands empty.</summary>
    internal static bool SwallowsPunch(float secondsSincePlaced, bool handsEmpty)
    {
        // A negative time never swallows, and exactly NoPunchSeconds no longer does. A punch with
        // something in hand always goes through.
        bool r = handsEmpty && secondsSincePlaced >= 0f && secondsSincePlaced < NoPunchSeconds;
        if (RuleLog.Due("DynamiteRules.SwallowsPunch", 2.0)) RuleLog.Every("DynamiteRules.SwallowsPunch", 2.0, $"DynamiteRules.SwallowsPunch(secondsSincePlaced={secondsSincePlaced}, handsEmpty={handsEmpty}): returns {r}");
        return r;
    }

    /// <summary>How far from the thrower the stick goes: the wanted distance, kept BlockMargin short of whatever blocks the way, and never nearer than NearestPlace. A negative blockedAt means nothing blocks.</summary>
    internal static float ClearDistance(float wanted, float blockedAt)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose($"DynamiteRules.ClearDistance(wanted={RuleLog.Shown(wanted)}, blockedAt={RuleLog.Shown(blockedAt)})");
        }

        // A blockedAt of exactly 0 counts as blocked. Example: wanted 1.2 with a wall at 1.0 gives
        // 0.75.
        float withWall = blockedAt < 0f ? wanted : Math.Min(wanted, blockedAt - BlockMargin);
        // NearestPlace wins over BlockMargin: a wall at 0.4 gives 0.15, raised to 0.3.
        withWall = Math.Max(NearestPlace, withWall);
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose($"DynamiteRules.ClearDistance: returns {RuleLog.Shown(withWall)}");
        }

        return withWall;
    }

    /// <summary>Whether a ray's first finding is the ground it looked at: solid ground may be up to SurfaceBelow lower (a Cultivator hole, a pit) and some SurfaceAbove higher (a foundation), everything else is something else.</summary>
    internal static bool SurfaceOk(float feetY, float surfaceY)
    {
        // Both ends are inclusive. Feet at y 10 accept a surface from 9 up to 10.8.
        bool r = surfaceY >= feetY - SurfaceBelow && surfaceY <= feetY + SurfaceAbove;
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose($"DynamiteRules.SurfaceOk(feetY={RuleLog.Shown(feetY)}, surfaceY={RuleLog.Shown(surfaceY)}): returns {r}");
        }

        return r;
    }

    /// <summary>Whether a placed stick shows its timer: within its blast radius plus TimerMargin - the player must be able to tell walking away has been enough before the letters are gone.</summary>
    internal static bool ShowsTimer(float distance, float blastRadius)
    {
        if (RuleLog.Due("DynamiteRules.ShowsTimer", 2.0))
        {
            RuleLog.Every("DynamiteRules.ShowsTimer", 2.0, "DynamiteRules.ShowsTimer(distance=" + RuleLog.Shown(distance) + ", blastRadius=" + RuleLog.Shown(blastRadius) + ")");
        }

        // With blast radius 8 the timer shows out to 18 m. A negative distance never shows it.
        return distance >= 0f && distance <= blastRadius + TimerMargin;
    }

    /// <summary>The timer line: "name: 3.5 s - get away!", always with one decimal.</summary>
    internal static string TimerText(string name, float secondsLeft)
    {
        if (RuleLog.Due("DynamiteRules.TimerText", 2.0))
        {
            RuleLog.Every("DynamiteRules.TimerText", 2.0, "DynamiteRules.TimerText(name=" + RuleLog.Shown(name) + ", secondsLeft=" + RuleLog.Shown(secondsLeft) + ")");
        }

        // A fuse past its end reads 0.0 rather than a negative time. InvariantCulture keeps the
        // point as the decimal sign whatever the player's locale.
        float left = secondsLeft > 0f ? secondsLeft : 0f;
        string _ = name + ": " + left.ToString("0.0", CultureInfo.InvariantCulture) + " s - get away!"; if (RuleLog.Due("DynamiteRules.TimerText:71", 2.0)) RuleLog.Every("DynamiteRules.TimerText:71", 2.0, "DynamiteRules.TimerText: returns " + _ + " (line 71)"); return _;
    }

    /// <summary>A creature the blast catches takes a fifth of the building damage (CreatureShare).</summary>
    internal static float CreatureDamage(float buildingDamage)
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Verbose($"DynamiteRules.CreatureDamage(buildingDamage={RuleLog.Shown(buildingDamage)})");
        }

        // Written as a negated greater-than so that NaN, zero and negative damage all give 0.
        // Example: 50 building damage gives 10.
        if (!(buildingDamage > 0f))
        {
            return 0f;
        }

        return buildingDamage * CreatureShare;
    }

    /// <summary>Seconds left of a fuse lit at litAt, seen from now - the same clock Blows uses, so what the player reads and when the thing goes off can never disagree.</summary>
    internal static float FuseLeft(double litAt, double now, float fuseSeconds = FuseSeconds)
    {
        if (RuleLog.Due("DynamiteRules.FuseLeft", 2.0))
        {
            RuleLog.Every("DynamiteRules.FuseLeft", 2.0, "DynamiteRules.FuseLeft(litAt=" + RuleLog.Shown(litAt) + ", now=" + RuleLog.Shown(now) + ")");
        }

        // A negative litAt means not lit, so the whole fuse is shown.
        if (litAt < 0.0)
        {
            return fuseSeconds;
        }

        // Example: lit at 100 with the 4 s fuse; at 102.5 this gives 1.5, and from 104 on it gives
        // 0.
        double left = fuseSeconds - (now - litAt);
        float _ = left > 0.0 ? (float)left : 0f; if (RuleLog.Due("DynamiteRules.FuseLeft:87", 2.0)) RuleLog.Every("DynamiteRules.FuseLeft:87", 2.0, $"DynamiteRules.FuseLeft: returns {_} (line 87)"); return _;
    }

    /// <summary>
    /// Goes off from the moment the full fuse has passed, boundary included, which is the same
    /// instant FuseLeft reaches 0. Never goes off while litAt is negative.
    /// </summary>
    internal static bool Blows(double litAt, double now, float fuseSeconds = FuseSeconds)
    {
        if (RuleLog.Due("DynamiteRules.Blows", 2.0))
        {
            RuleLog.Every("DynamiteRules.Blows", 2.0, "DynamiteRules.Blows(litAt=" + RuleLog.Shown(litAt) + ", now=" + RuleLog.Shown(now) + ")");
        }

        return litAt >= 0.0 && now - litAt >= fuseSeconds;
    }

    /// <summary>Why the fuse cannot be lit, or null when it can.</summary>
    internal static string WhyNotLight(bool lit, bool torchInHand)
    {
        if (RuleLog.Due("DynamiteRules.WhyNotLight", 2.0))
        {
            RuleLog.Every("DynamiteRules.WhyNotLight", 2.0, "DynamiteRules.WhyNotLight(lit=" + RuleLog.Shown(lit) + ", torchInHand=" + RuleLog.Shown(torchInHand) + ")");
        }

        // A burning fuse reports Burning even with a torch in hand, so relighting is refused
        // first.
        if (lit)
        {
            return Burning;
        }

        // Null is the only answer that lets the fuse be lit.
        string _ = torchInHand ? null : NeedTorch; if (RuleLog.Due("DynamiteRules.WhyNotLight:102", 2.0)) RuleLog.Every("DynamiteRules.WhyNotLight:102", 2.0, "DynamiteRules.WhyNotLight: returns " + _ + " (line 102)"); return _;
    }
}
