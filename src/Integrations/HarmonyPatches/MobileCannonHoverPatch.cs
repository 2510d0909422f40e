/*
 * When a cart carries a MobileCannonGun and the player is not looking at its handle, this Harmony
 * prefix on Vagon.GetHoverText puts the gun's loading text in the result and skips the game's
 * method. In every other case it returns true, so the game builds its own prompt.
 */
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// Away from the handle, a cart carrying the gun shows the loading text instead of the
// cart's own prompt.
[HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
internal static class MobileCannonHoverPatch
{
    static bool Prefix(Vagon __instance, ref string __result)
    {
        MobileCannonGun gun = __instance != null ? __instance.GetComponent<MobileCannonGun>() : null;
        // The gun check comes first, so MobileCannonLook.AtHandle is only asked about carts that
        // carry the gun.
        if (gun == null || MobileCannonLook.AtHandle(__instance))
        { if (RuleLog.Due("MobileCannonHoverPatch.Prefix:game", 2d)) ModLog.Every("MobileCannonHoverPatch.Prefix:game", 2d, "MobileCannonHoverPatch.Prefix: returns true (the cart's own Use) because gun == null || MobileCannonLook.AtHandle(__instance) (line 18)"); return true; }
        __result = gun.LoadHoverText();
        if (RuleLog.Due("MobileCannonHoverPatch.Prefix:load", 2d)) ModLog.Every("MobileCannonHoverPatch.Prefix:load", 2d, "MobileCannonHoverPatch.Prefix: returns false - not at the handle, shows the loading text (line 20)");
        return false;
    }
}
