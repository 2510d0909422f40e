/*
 * Test hooks that each return a one-line text summary for a test to compare against. Item and
 * piece lookups fetch the prefab through KyPrefabs.Get and read its ItemDrop or Piece component.
 * Recipe lookups scan ObjectDB's recipe list, and the listing counts come from
 * KyItemsContributions. Numbers are formatted with the invariant culture, so the strings do not
 * change with the machine's locale. Lookups that can fail return a "no …" string instead of
 * throwing.
 */
using System.Globalization;
using System.Text;
using GunPowdered.Core;
using GunPowdered.Integrations.KyRegistry;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

internal static class ItemListingTestHooks {
    // What the KY item registry knows about a prefab, as a small view.
    [TestHook("GunPowdered.itemOf")]
    private static string ItemOf(string prefab) {
        if (RuleLog.IsOn()) {
            ModLog.Verbose("ItemListingTestHooks.ItemOf(prefab=" + prefab + ")");
        }
        // A missing prefab and a prefab without an ItemDrop both end in the same "no item" reply.
        GameObject obj = KyPrefabs.Get(prefab);
        ItemDrop drop  = obj != null ? obj.GetComponent<ItemDrop>() : null;
        if (drop == null) {
            string _no = "no item " + prefab;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("ItemListingTestHooks.ItemOf: returns " + _no + " because drop == null (line 55)");
            }
            return _no;
        }
        ItemDrop.ItemData.SharedData sd = drop.m_itemData.m_shared;
        // The "0.##" format drops trailing zeros, so a weight of 2 prints "2" and 1.25 prints
        // "1.25", giving for example "stack 50, weight 1.25, type Material".
        string ret =
            "stack " + sd.m_maxStackSize.ToString(CultureInfo.InvariantCulture) +
            ", weight " + sd.m_weight.ToString("0.##", CultureInfo.InvariantCulture) +
            ", type " + sd.m_itemType.ToString();
        if (RuleLog.IsOn()) {
            ModLog.Verbose("ItemListingTestHooks.ItemOf: returns " + ret + " (line 57)");
        }
        return ret;
    }

    // The recipe a prefab is made by — the station, its tier, and the
    // materials, counted against the game's own recipe list.
    [TestHook("GunPowdered.recipeOf")]
    private static string RecipeOf(string prefab) {
        if (ObjectDB.instance == null) {
            // The log is keyed by call site and throttled by the 2.0 interval, so repeated calls
            // before ObjectDB exists do not flood the log.
            if (RuleLog.Due("ItemListingTestHooks.RecipeOf:19", 2.0)) {
                ModLog.Every("ItemListingTestHooks.RecipeOf:19", 2.0, "ItemListingTestHooks.RecipeOf: returns \"no ObjectDB\" because ObjectDB.instance == null (line 19)");
            }
            return "no ObjectDB";
        }
        // Recipes are matched on the GameObject name of the made item; the first match returns,
        // and any later recipe for the same prefab is never reported.
        foreach (Recipe r in ObjectDB.instance.m_recipes) {
            if (r == null || r.m_item == null || r.m_item.name != prefab) {
                // Every non-matching recipe reaches this branch, which is why this log is
                // throttled rather than written each time.
                if (RuleLog.Due("ItemListingTestHooks.RecipeOf:22", 2.0)) {
                    ModLog.Every("ItemListingTestHooks.RecipeOf:22", 2.0, "ItemListingTestHooks.RecipeOf: skips to the next item (continue) because r == null || r.m_item == null || r.m_item.name != prefab (line 22)");
                }
                continue;
            }
            StringBuilder sb = new StringBuilder();
            // Example result: "forge level 2, makes 1, enabled True: Wood x4, Iron x2", where the
            // booleans print as True or False.
            sb.Append(r.m_craftingStation != null ? r.m_craftingStation.name : "no station")
              .Append(" level ").Append(r.m_minStationLevel.ToString(CultureInfo.InvariantCulture));
            sb.Append(", makes ").Append(r.m_amount.ToString(CultureInfo.InvariantCulture))
              .Append(", enabled ").Append(r.m_enabled).Append(':');
            // The first material follows the colon after a space and later ones follow a comma. A
            // recipe with no materials ends at the colon.
            for (int i = 0; i < r.m_resources.Length; i++) {
                sb.Append(i == 0 ? " " : ", ")
                  .Append(r.m_resources[i].m_resItem.name)
                  .Append(" x").Append(r.m_resources[i].m_amount.ToString(CultureInfo.InvariantCulture));
            }
            ModLog.Verbose("ItemListingTestHooks: recipe of " + prefab + " = " + sb);
            return sb.ToString();
        }
        // Reached only when no recipe in the list matched the prefab.
        string _no2 = "no recipe for " + prefab;
        if (RuleLog.Due("ItemListingTestHooks.RecipeOf:30", 2.0)) {
            ModLog.Every("ItemListingTestHooks.RecipeOf:30", 2.0, "ItemListingTestHooks.RecipeOf: returns " + _no2 + " (line 30)");
        }
        return _no2;
    }

    // How a piece appears in the build menu — its category, its station,
    // its materials, and whether it was listed under KY-Items.
    [TestHook("GunPowdered.pieceOf")]
    private static string PieceOf(string prefab) {
        GameObject obj     = KyPrefabs.Get(prefab);
        Piece      p       = obj != null ? obj.GetComponent<Piece>() : null;
        if (p == null) {
            string _no = "no piece " + prefab;
            if (RuleLog.IsOn()) {
                ModLog.Verbose("ItemListingTestHooks.PieceOf: returns " + _no + " because p == null (line 39)");
            }
            return _no;
        }
        StringBuilder sb = new StringBuilder();
        // A piece in the category held by KyItems.Category prints as "KY-Items"; any other
        // category prints its enum name.
        sb.Append("category ").Append(p.m_category == KyItems.Category ? "KY-Items" : p.m_category.ToString())
          .Append(", station ").Append(p.m_craftingStation != null ? p.m_craftingStation.name : "none")
          .Append(", enabled ").Append(p.m_enabled).Append(':');
        for (int i = 0; i < p.m_resources.Length; i++) {
            sb.Append(i == 0 ? " " : ", ")
              .Append(p.m_resources[i].m_resItem.name)
              .Append(" x").Append(p.m_resources[i].m_amount.ToString(CultureInfo.InvariantCulture));
        }
        // The listing flag prints as True or False at the end, after the materials.
        sb.Append(", in KY-Items ").Append(KyItemsContributions.IsListed(prefab));
        ModLog.Verbose("ItemListingTestHooks: piece " + prefab + " = " + sb);
        return sb.ToString();
    }

    // How many of the prefabs wanted are listed under KY-Items' Items tab.
    [TestHook("GunPowdered.kyItemsListed")]
    private static string KyItemsListed() {
        int listed = KyItemsContributions.ListedCount();
        int wanted = KyItemsContributions.WantedCount();
        ModLog.Verbose("ItemListingTestHooks: KY-Items lists " + listed + " of " + wanted);
        // With 12 listed of 12 wanted the reply is "all 12 listed"; with 10 of 12 it is "10 of 12
        // listed".
        return listed == wanted ? "all " + wanted + " listed"
                                : listed + " of " + wanted + " listed";
    }

    // How many of our materials KY-Items' Materials tab holds.
    [TestHook("GunPowdered.kyMaterialsListed")]
    private static string KyMaterialsListed() {
        string summary = KyItemsContributions.MaterialsListed();
        // The summary is expected in "held/total" form, so parts[0] is the held count and parts[1]
        // the total. For example, "5/5" gives "all 5 materials" and "3/5" gives "3/5 materials".
        string[] parts = summary.Split('/');
        ModLog.Verbose("ItemListingTestHooks: KY-Items holds " + summary + " materials");
        return parts[0] == parts[1] ? "all " + parts[1] + " materials" : summary + " materials";
    }
}
