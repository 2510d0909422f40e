/*
 * Two Harmony prefixes, on Player.UpdateKnownRecipesList and Player.GetAvailableRecipes, both call
 * ItemRegistry.RefreshKeyed before the game's method reads recipes.
 */
using GunPowdered.Integrations.Items;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// Keyed recipes are refreshed before the game updates the known recipes and before it
// lists the available ones.
[HarmonyPatch]
internal static class RecipeGatePatch
{
    /// <summary>
    /// Runs on every call; nothing here limits how often RefreshKeyed is invoked.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    static void BeforeDiscover() { Refresh(); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    static void BeforeList() { Refresh(); }

    /// <summary>
    /// The prefixes return void, so the game's method always runs afterwards, and a failed refresh
    /// is only logged.
    /// </summary>
    static void Refresh()
    {
        try { ItemRegistry.RefreshKeyed(); }
        catch (System.NullReferenceException nre) { ModLog.Warn($"RecipeGatePatch: NullReferenceException - an object it used is not set or was taken away - {nre.GetType().FullName}: {nre.Message} - keyed recipes keep their state\n{nre.StackTrace}"); }
        catch (UnityEngine.MissingReferenceException mre) { ModLog.Warn($"RecipeGatePatch: MissingReferenceException - a destroyed Unity object was used - {mre.GetType().FullName}: {mre.Message} - keyed recipes keep their state\n{mre.StackTrace}"); }
        catch (System.Exception ex) { ModLog.Warn($"RecipeGatePatch: {ex.GetType().FullName}: {ex.Message} - keyed recipes keep their state\n{ex.StackTrace}"); }
    }
}
