/*
 * A Harmony postfix on Humanoid's private GetCurrentBlocker swaps the game's choice for the
 * right-hand item when that item is a shield and the character is a player holding the musket.
 * Blocker lets other code ask for the current blocker through Traverse. Because the game's method
 * is patched, that call also passes through this postfix.
 */
using GunPowdered.Core;
using GunPowdered.Features.Musket.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// A shield in the right-hand slot beside the musket is the player's blocker.
[HarmonyPatch(typeof(Humanoid), "GetCurrentBlocker")]
internal static class MusketOffhandBlockerPatch
{
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

    static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
    {
        // Errors leave the game's result untouched, since __result is only written after every
        // check passes.
        try
        {
            ItemDrop.ItemData right = RightItem(__instance);
            // The slot checks run first; the type pattern binds player, which the log line after
            // the swap uses.
            if (right is null || right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                || __instance is not Player player || MusketGun.Held(player) is null)
            {
                if (RuleLog.Due("MusketOffhandBlockerPatch:none", 2d)) ModLog.Every("MusketOffhandBlockerPatch:none", 2d, "MusketOffhandBlockerPatch: no shield beside the musket - the game's blocker"); return;
            }
            // Overrides whatever the game returned, even a blocker it had already chosen.
            __result = right;
            if (RuleLog.Due("MusketOffhandBlockerPatch:shield", 2d)) ModLog.Every("MusketOffhandBlockerPatch:shield", 2d, $"MusketOffhandBlockerPatch: {player.GetPlayerName()} blocks with {right.m_shared.m_name} (beside the lowered musket)");
        }
        catch (System.NullReferenceException nre)
        { ModLog.Warn("MusketOffhandBlockerPatch: NullReferenceException - an object it used is not set or was taken away - " + nre.GetType().FullName + ": " + nre.Message + " - the game's blocker stays\n" + nre.StackTrace); }
        catch (UnityEngine.MissingReferenceException mre)
        { ModLog.Warn("MusketOffhandBlockerPatch: MissingReferenceException - a destroyed Unity object was used - " + mre.GetType().FullName + ": " + mre.Message + " - the game's blocker stays\n" + mre.StackTrace); }
        catch (System.Exception ex)
        { ModLog.Warn("MusketOffhandBlockerPatch: " + ex.GetType().FullName + ": " + ex.Message + " - the game's blocker stays\n" + ex.StackTrace); }
    }

    // The character's current blocker, read through the game's private lookup.
    internal static ItemDrop.ItemData Blocker(Humanoid human)
    {
        // A null or destroyed character gives null without calling the game.
        if (!human) { ModLog.Verbose("MusketOffhandBlockerPatch.Blocker: no character - returns null"); return null; }
        // Traverse looks up the private method by name on each call.
        ItemDrop.ItemData blocker = Traverse.Create(human).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();
        ModLog.Verbose($"MusketOffhandBlockerPatch.Blocker: returns {(blocker is not null ? blocker.m_shared.m_name : "null")}");
        return blocker;
    }
}
