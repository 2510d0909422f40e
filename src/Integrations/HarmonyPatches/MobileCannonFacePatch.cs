using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// The body follows the camera while a mobile cannon is pulling the player
/// along.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
static class MobileCannonFacePatch
{
	static void Postfix(Player __instance, ref bool __result)
	{
		if (RuleLog.Due("MobileCannonFacePatch.Postfix", 2d)) ModLog.Every("MobileCannonFacePatch.Postfix", 2d, "MobileCannonFacePatch.Postfix(__instance=" + RuleLog.Shown(__instance) + ", __result=" + RuleLog.Shown(__result) + ")");
		// The result only ever goes from false to true. A true from the game is never changed, so
		// the patch only adds camera-following while pulled.
		if (!__result && MobileCannonPull.PulledBy(__instance) != null)
			__result = true;
	}
}
