using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// Use on the cart is the game's own grab at the handle, on a hold, on a cart without the gun,
// or by the one hitched to it (the game's own letting go). Anywhere else around the gun, use
// starts loading it.
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
[HarmonyPriority(Priority.High)]
internal static class MobileCannonUsePatch
{
    /// <summary>
    /// High priority puts this prefix ahead of normal-priority prefixes on Interact, so loading is
    /// decided before they see the use.
    /// </summary>
    static bool Prefix(Vagon __instance, Humanoid character, bool hold, ref bool __result)
    {
        MobileCannonGun gun = __instance != null ? __instance.GetComponent<MobileCannonGun>() : null;
        if (gun == null || hold || __instance.IsAttached(character) || MobileCannonLook.AtHandle(__instance))
        {
            if (RuleLog.Due("MobileCannonUsePatch.Prefix:game", 2d)) ModLog.Every("MobileCannonUsePatch.Prefix:game", 2d, "MobileCannonUsePatch.Prefix: returns true (the cart's own grab) because gun == null || hold || __instance.IsAttached(character) || MobileCannonLook.AtHandle(__instance) (line 32)");
            return true;
        }
        // A non-player user loads nothing and gets false, but the game's grab is still skipped.
        __result = character is Player p && gun.Load(p);
        ModLog.Decision("mobile cannon E", "load", $"not at the handle - load started {__result}");
        return false;
    }
}
