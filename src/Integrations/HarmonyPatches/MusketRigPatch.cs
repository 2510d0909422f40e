/*
 * A Harmony postfix on Player.Awake attaches a MusketRig to each player through
 * MusketRig.AttachTo.
 */
using GunPowdered.Features.Musket.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// Every player gets the musket rig when it wakes.
[HarmonyPatch(typeof(Player), "Awake")]
internal static class MusketRigPatch
{
    static void Postfix(Player __instance)
    {
        try
        {
            // Exceptions are caught and logged, so a failed attach never breaks the player's
            // Awake.
            MusketRig rig = MusketRig.AttachTo(__instance);
            // rig != null uses Unity equality, so a destroyed rig logs false.
            ModLog.Verbose($"MusketRigPatch: {__instance.name} rig {rig != null}");
        }
        catch (UnityEngine.MissingComponentException mce)
        { ModLog.Warn($"MusketRigPatch: {mce.Message} - this player keeps the crossbow hold"); }
        catch (System.Exception ex)
        { ModLog.Warn($"MusketRigPatch: {ex.GetType().FullName}: {ex.Message} - this player keeps the crossbow hold\n{ex.StackTrace}"); }
    }
}
