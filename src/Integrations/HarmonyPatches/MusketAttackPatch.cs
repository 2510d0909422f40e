/*
 * A Harmony prefix on Humanoid.StartAttack takes over attacks for the local player while
 * MusketGun.Held finds a musket. The primary attack calls MusketGun.Fire, and both attacks report
 * false and skip the game's method.
 */
using GunPowdered.Core;
using GunPowdered.Features.Musket.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

// With the musket in hand, the local player's primary attack fires it and the secondary
// does nothing; the game's own attack never starts.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class MusketAttackPatch
{
    static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        // Any exception below makes the prefix return true, so the game's attack runs as if
        // unpatched.
        try
        {
            Player player = __instance as Player;
            // Other players, creatures and a local player without the musket go on to the game's
            // own attack.
            if (player == null || player != Player.m_localPlayer || MusketGun.Held(player) is null)
            { if (RuleLog.Due("MusketAttackPatch.Prefix:22", 2d)) ModLog.Every("MusketAttackPatch.Prefix:22", 2d, "MusketAttackPatch.Prefix: returns true because player == null || player != Player.m_localPlayer || MusketGun.Held(player) == null (line 22)"); return true; }
            // A secondary attack fires nothing, yet it is still swallowed.
            if (!secondaryAttack) MusketGun.Fire(player);
            // False is reported whatever Fire did, so the game treats the attack as not started.
            __result = false;
            if (RuleLog.Due("MusketAttackPatch.Prefix:25", 2d)) ModLog.Every("MusketAttackPatch.Prefix:25", 2d, "MusketAttackPatch.Prefix: returns false (line 25)");
            return false;
        }
        catch (System.NullReferenceException nre)
        { ModLog.Warn("MusketAttackPatch: NullReferenceException - an object it used is not set or was taken away - " + nre.GetType().FullName + ": " + nre.Message + " - the attack goes on as usual\n" + nre.StackTrace); return true; }
        catch (MissingReferenceException mre)
        { ModLog.Warn("MusketAttackPatch: MissingReferenceException - a destroyed Unity object was used - " + mre.GetType().FullName + ": " + mre.Message + " - the attack goes on as usual\n" + mre.StackTrace); return true; }
        catch (System.Exception ex)
        { ModLog.Warn("MusketAttackPatch: " + ex.GetType().FullName + ": " + ex.Message + " - the attack goes on as usual\n" + ex.StackTrace); return true; }
    }
}
