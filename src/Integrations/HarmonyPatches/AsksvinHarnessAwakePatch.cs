/*
 * Adds the AsksvinHarness and AsksvinReverse components to every Tameable whose prefab name is
 * "Asksvin", right after the game's own Awake has run. Any other tameable creature is left
 * untouched.
 */
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches
{
	[HarmonyPatch(typeof(Tameable), "Awake")]
	internal static class AsksvinHarnessAwakePatch
	{
		private static void Postfix(Tameable __instance)
		{
			if (RuleLog.Due("AsksvinHarnessAwakePatch.Postfix", 2))
				ModLog.Every("AsksvinHarnessAwakePatch.Postfix", 2, "AsksvinHarnessAwakePatch.Postfix(__instance=" + RuleLog.Shown(__instance) + ")");
			if (__instance == null ||
				Utils.GetPrefabName(__instance.gameObject) != "Asksvin")
				return;
			// Each component is added only when it is not already there, so running Awake again
			// never stacks a second copy of either one.
			if (__instance.GetComponent<AsksvinHarness>() == null)
				__instance.gameObject.AddComponent<AsksvinHarness>();
			if (__instance.GetComponent<AsksvinReverse>() == null)
				__instance.gameObject.AddComponent<AsksvinReverse>();
		}
	}
}
