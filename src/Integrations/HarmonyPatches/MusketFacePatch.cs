using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Musket.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// Where the game would not turn the body with the camera, the musket's pose rules decide:
// held and raised, the body faces the aim.
[HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
internal static class MusketFacePatch
{
    static void Postfix(Player __instance, ref bool __result)
    {
        // Only a false result is changed; when the game already turns the body, it stays so.
        if (__result || __instance == null)
        { if (RuleLog.Due("MusketFacePatch.Postfix:skip", 2d)) ModLog.Every("MusketFacePatch.Postfix:skip", 2d, "MusketFacePatch.Postfix: returns because __result || __instance == null (line 18)"); return; }
        MusketRig rig = __instance.GetComponent<MusketRig>();
        // Without a rig the musket counts as neither held nor raised.
        bool face = MusketPoseRules.FacesAim(rig != null && MusketGun.Held(__instance) != null, rig != null && rig.Raised);
        __result = face;
        if (RuleLog.Due("MusketFacePatch.Postfix", 2d)) ModLog.Every("MusketFacePatch.Postfix", 2d, $"MusketFacePatch.Postfix: {__instance.GetPlayerName()} faces the aim {face} - returns (line 22)");
    }
}
