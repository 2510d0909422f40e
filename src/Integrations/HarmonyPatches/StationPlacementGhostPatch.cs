using GunPowdered.Integrations.Valheim;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches
{
    /// <summary>
    /// Runs the station placement check on the placement ghost after the game
    /// has updated it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class StationPlacementGhostPatch
    {
        /// <summary>The ghost checks after the game's verdict is in hand.</summary>
        private static void Postfix(Player __instance)
        {
            // An exception is logged and swallowed so placement keeps running. The ghost keeps
            // whatever state the game's UpdatePlacementGhost left, plus any change CheckGhost made
            // before it threw.
            try { StationPlacement.CheckGhost(__instance); }
            catch (System.NullReferenceException e) { ModLog.Warn("StationPlacementGhostPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().FullName + ": " + e.Message + " - the ghost keeps the game's verdict\n" + e.StackTrace); }
            catch (MissingReferenceException e) { ModLog.Warn("StationPlacementGhostPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().FullName + ": " + e.Message + " - the ghost keeps the game's verdict\n" + e.StackTrace); }
            catch (System.Exception e) { ModLog.Warn("StationPlacementGhostPatch: " + e.GetType().FullName + ": " + e.Message + " - the ghost keeps the game's verdict\n" + e.StackTrace); }
        }
    }
}
