using GunPowdered.Integrations.Valheim;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches
{
    /// <summary>
    /// Passes the result of the game's <c>Player.FindClosestSnapPoints</c>
    /// through the station placement snap filter.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
    internal static class StationSnapPatch
    {
        /// <summary>Lets the station placement filter adjust the chosen snap points and the result.</summary>
        private static void Postfix(Player __instance, Transform ghost, float maxSnapDistance,
            ref Transform a, ref Transform b, ref bool __result)
        {
            // An exception is logged and swallowed so snapping keeps running. Because a, b and
            // __result are passed by ref, anything FilterSnap assigned before throwing stays
            // assigned.
            try { StationPlacement.FilterSnap(__instance, ghost, maxSnapDistance, ref a, ref b, ref __result); }
            catch (System.NullReferenceException e) { ModLog.Warn("StationSnapPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().FullName + ": " + e.Message + " - the game's snap stays\n" + e.StackTrace); }
            catch (MissingReferenceException e) { ModLog.Warn("StationSnapPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().FullName + ": " + e.Message + " - the game's snap stays\n" + e.StackTrace); }
            catch (System.Exception e) { ModLog.Warn("StationSnapPatch: " + e.GetType().FullName + ": " + e.Message + " - the game's snap stays\n" + e.StackTrace); }
        }
    }
}
