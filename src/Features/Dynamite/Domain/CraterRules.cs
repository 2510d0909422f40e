using System;
using GunPowdered.Core;

namespace GunPowdered.Features.Dynamite.Domain;

/// <summary>How the charges cut the ground.</summary>
internal static class CraterRules
{
    /// <summary>How far down each charge finds ground to dig into.</summary>
    internal const float StickDepth = 3f;
    internal const float PackDepth = 5f;
    internal const float GrenadeDepth = 1.5f;

    /// <summary>The ground a charge digs down to, given its height, the
    /// ground under it and how far it digs. NaN: whatever is under the
    /// charge is out of its reach and it stays above ground.</summary>
    internal static float Top(float chargeY, float groundY, float depth)
    {
        // NaN ground means nothing was found below. With StickDepth 3, a charge at y 10 digs from
        // ground at 7 but not at 6.5. Ground at 12, above the charge, gives 10, so the hole never
        // starts above the charge.
        float r = float.IsNaN(groundY) || chargeY - groundY > depth
            ? float.NaN
            : Math.Min(groundY, chargeY);
        if (RuleLog.Due("CraterRules.Top", 2.0)) RuleLog.Every("CraterRules.Top", 2.0, "CraterRules.Top(chargeY=" + RuleLog.Shown(chargeY) + ", groundY=" + RuleLog.Shown(groundY) + ", depth=" + RuleLog.Shown(depth) + "): returns " + RuleLog.Shown(r) + " (" + (float.IsNaN(r) ? "ground out of reach" : "hole from there") + ")");
        return r;
    }
}
