using System.Collections.Generic;
using System.Reflection;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

// Every float overload of ZInput.GetMouseScrollWheel gets a Postfix. While the crank of an
// own cannon is hovered, the wheel turns the cannon's aim and the game reads 0, so it does
// nothing else with the wheel.
[HarmonyPatch]
internal static class MobileCannonScrollPatch
{
    /// <summary>
    /// Every non-generic float overload is patched, so whichever one the game calls, the wheel is
    /// taken while the crank is hovered.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("MobileCannonScrollPatch.TargetMethods()");
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
            if (m.Name == "GetMouseScrollWheel" && m.ReturnType == typeof(float) && !m.IsGenericMethod)
                yield return m;
    }

    /// <summary>
    /// Frame of the last turn; -1 matches no frame, so the first wheel read turns the aim.
    /// </summary>
    static int _lastFrame = -1;

    // The wheel may be read more than once in a frame: only the first read turns the aim,
    // every read gets 0.
    static void Postfix(ref float __result)
    {
        try
        {
            // A zero wheel has nothing to turn and already reads 0 for the game.
            if (__result == 0f)
            { if (RuleLog.Due("MobileCannonScrollPatch.Postfix:33", 2d)) ModLog.Every("MobileCannonScrollPatch.Postfix:33", 2d, "MobileCannonScrollPatch.Postfix: returns because __result == 0f (line 33)"); return; }
            MobileCannonCrank crank = MobileCannonCrank.Hovered();
            // With no hovered crank or no aim, the wheel reaches the game unchanged.
            if (crank == null || crank.Aim == null)
            { if (RuleLog.Due("MobileCannonScrollPatch.Postfix:35", 2d)) ModLog.Every("MobileCannonScrollPatch.Postfix:35", 2d, "MobileCannonScrollPatch.Postfix: returns because crank == null || crank.Aim == null (line 35)"); return; }
            if (_lastFrame != Time.frameCount)
            {
                _lastFrame = Time.frameCount;
                int notches = MobileCannonAimRules.Notches(__result);
                bool sent = crank.Aim.Turn(notches);
                ModLog.Verbose($"MobileCannonScrollPatch: wheel {__result:0.00} -> {notches} notch(es), sent {sent}");
            }
            // Set on every read while hovering, so a second read in the same frame also sees 0.
            __result = 0f;
        }
        catch (System.NullReferenceException nre) { ModLog.Warn("MobileCannonScrollPatch: " + nre.Message + " - the wheel goes to the game"); }
    }
}
