/*
 * After every ObjectDB.UpdateRegisters, this postfix asks DynamiteSetup.ListCrater to add the
 * dynamite's crater to the terrain operations and logs what it returns.
 */
using GunPowdered.Features.Dynamite.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Lists the dynamite's crater among the terrain operations whenever ObjectDB updates
/// its registers.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
static class DynamiteTerrainPatch
{
	static void Postfix(ObjectDB __instance)
	{
		try
		{
			var built = DynamiteSetup.ListCrater(__instance);
			ModLog.Verbose($"DynamiteTerrainPatch: crater listed as a terrain operation {built}");
		}
		catch (System.NullReferenceException ex)
		{
			// A failure is only logged, and the crater stays unlisted until the next register
			// update runs this postfix again.
			ModLog.Warn($"DynamiteTerrainPatch: {ex.Message} - dynamite will not dig a crater");
		}
		catch (System.Exception ex)
		{
			ModLog.Warn($"DynamiteTerrainPatch: {ex.GetType().FullName}: {ex.Message} - dynamite will not dig a crater\n{ex.StackTrace}");
		}
	}
}
