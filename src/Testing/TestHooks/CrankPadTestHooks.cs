using GunPowdered.Bootstrap;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using TestHookAttribute = KydlCore.Common.TestHookAttribute;

namespace GunPowdered.Testing.TestHooks;

/// <summary>Hooks for the cannon's crank pad — turn it from its own session, with no test wire-in.</summary>
internal static class CrankPadTestHooks
{
    /// <summary>Point the crank at or away from the test cannon's crank — the test name for what
    /// walking up to the pad does (<c>MobileCannonCrank.TestHover</c>).</summary>
    [TestHook("GunPowdered.crankPadHover")]
    private static string Hover(int on)
    {
        // Turning off never needs a cannon; turning on with no crank found returns "no cannon" and
        // leaves TestHover as it was.
        GameObject obj = MobileCannonTestHooks.Cannon;
        MobileCannonCrank crank = obj != null ? obj.GetComponentInChildren<MobileCannonCrank>() : null;
        if (on != 0 && crank == null) { if (RuleLog.IsOn()) { ModLog.Verbose("CrankPadTestHooks.Hover: returns \"no cannon\""); } return "no cannon"; }
        // Any non-zero value counts as on.
        MobileCannonCrank.TestHover = on != 0 ? crank : null;
        string answer = on != 0 ? "crank looked at" : "crank not looked at";
        ModLog.Info("CrankPadTestHooks: " + answer);
        return answer;
    }
}
