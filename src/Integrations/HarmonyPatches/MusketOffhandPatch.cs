/*
 * When MusketRules.FitsBesideLoweredMusket accepts the item's type and the player holds a lowered
 * musket, this Harmony prefix on Humanoid.EquipItem puts the item into the private right-hand slot
 * itself. It then skips the game's EquipItem, so the musket stays equipped. The slot is written
 * through a field reference, and the private SetupEquipment is called afterwards so the game
 * rebuilds the equipment from the new slot contents. Every other case, and any exception, returns
 * true and leaves equipping to the game.
 */
using System;
using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Musket.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// A carried item that fits beside the lowered musket goes into the right-hand slot, next
// to the musket, instead of replacing it. While the musket is raised the game decides.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class MusketOffhandPatch
{
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

    static readonly Action<Humanoid> SetupEquipment =
        AccessTools.MethodDelegate<Action<Humanoid>>(AccessTools.Method(typeof(Humanoid), "SetupEquipment"));

    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
    {
        try
        {
            Player player = __instance as Player;
            // The rule gets the item type's enum name, such as Torch, rather than the enum value.
            if (player == null || item is null || !MusketRules.FitsBesideLoweredMusket(item.m_shared.m_itemType.ToString()))
            { if (RuleLog.Due("MusketOffhandPatch.Prefix:other", 2d)) ModLog.Every("MusketOffhandPatch.Prefix:other", 2d, "MusketOffhandPatch.Prefix: not a torch or shield for a player - the game equips it"); return true; }
            ItemDrop.ItemData gun = MusketGun.Held(player);
            MusketRig rig = gun is not null ? player.GetComponent<MusketRig>() : null;
            if (rig == null || rig.Raised)
            { ModLog.Verbose($"MusketOffhandPatch: {item.m_shared.m_itemType} while the musket is {(gun is null ? "not held" : "raised")} - the game's own rule"); return true; }
            // An item that is already equipped or not in the inventory is left to the game, so the
            // slot only takes items the player carries.
            if (player.IsItemEquiped(item) || !player.GetInventory().ContainsItem(item))
            { ModLog.Verbose($"MusketOffhandPatch: {item.m_shared.m_itemType} already equipped or not carried - the game decides"); return true; }

            ItemDrop.ItemData old = RightItem(player);
            // An old right-hand item is unequipped first, using the caller's effect flag; the
            // musket itself is never unequipped here.
            if (old is not null && old != gun) player.UnequipItem(old, triggerEquipEffects);
            RightItem(player) = item;
            // Set by hand because the game's EquipItem, which would mark it, is skipped.
            item.m_equipped = true;
            SetupEquipment(player);
            __result = true;
            ModLog.Info($"MusketOffhandPatch: {player.GetPlayerName()} holds {item.m_shared.m_name} ({item.m_shared.m_itemType}) next to the lowered musket");
            return false;
        }
        catch (NullReferenceException nre)
        { ModLog.Warn("MusketOffhandPatch: NullReferenceException - an object it used is not set or was taken away - " + nre.GetType().FullName + ": " + nre.Message + " - the game equips the item its own way\n" + nre.StackTrace); return true; }
        catch (UnityEngine.MissingReferenceException mre)
        { ModLog.Warn("MusketOffhandPatch: MissingReferenceException - a destroyed Unity object was used - " + mre.GetType().FullName + ": " + mre.Message + " - the game equips the item its own way\n" + mre.StackTrace); return true; }
        catch (Exception ex)
        { ModLog.Warn("MusketOffhandPatch: " + ex.GetType().FullName + ": " + ex.Message + " - the game equips the item its own way\n" + ex.StackTrace); return true; }
    }
}
