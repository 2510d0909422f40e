/*
 * Registers the mod's catalog items with the KyItems registry, each under an id built from its
 * prefab name, with a kind, tags and an optional recipe. Start subscribes once to
 * KyPrefabs.PrefabsRegistered and then runs ContributeAll straight away. Entries whose prefab is
 * not loaded yet are skipped, and every later registration event retries the whole catalog.
 * Entries already in the registry count as done and are not contributed again. ListedCount,
 * IsListed and MaterialsListed look up the same ids in the registry, and _hooked is the only state
 * the class keeps.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using UnityEngine;
using KyItem = KydlCore.Features.Items.Contracts.KyItems;

namespace GunPowdered.Integrations.KyRegistry
{
    /// <summary>
    /// Lists the mod's catalog items in KY-Items under the mod's own id, with kind, tags
    /// and recipe.
    /// </summary>
    internal static class KyItemsContributions
    {
        /// <summary>
        /// Set before the subscription and never cleared, so calling Start again only reruns
        /// ContributeAll and never adds a second handler.
        /// </summary>
        private static bool _hooked;

        /// <summary>The listed id of a catalog item: "gunpowdered:" plus the lower-case prefab name.</summary>
        internal static string IdOf(string prefab) { return "gunpowdered:" + prefab.ToLowerInvariant(); }

        /// <summary>
        /// Subscribes once to PrefabsRegistered and contributes every catalog item whose
        /// prefab is already loaded.
        /// </summary>
        internal static bool Start()
        {
            // Because _hooked is true by the time Start returns, Start returns true on every call.
            if (!_hooked) { _hooked = true; KyPrefabs.PrefabsRegistered += OnPrefabsRegistered; }
            // The count includes entries listed by earlier passes, not only the ones added now.
            int now = ContributeAll();
            ModLog.Verbose($"KyItemsContributions: started, {now} of {Wanted().Count} entries listed (the rest wait for the prefabs)");
            return _hooked;
        }

        /// <summary>How many catalog items KyItems lists right now.</summary>
        internal static int ListedCount()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"KyItemsContributions.ListedCount()"); }
            int listed = 0;
            // Ids are lower-cased, so "GP_Saltpeter" is looked up as "gunpowdered:gp_saltpeter".
            // Two prefab names that differ only in case share one id, and both would count once
            // that id is listed.
            foreach (var s in Wanted()) if (KyItem.FindById(IdOf(s.Id)) != null) listed++;
            int listedCount = listed;
            if (RuleLog.IsOn()) { ModLog.Verbose($"KyItemsContributions.ListedCount: returns {listedCount} (line 45)"); }
            return listedCount;
        }

        /// <summary>
        /// Whether KyItems lists one given entry of the mod.
        /// </summary>
        internal static bool IsListed(string prefab) { return KyItem.FindById(IdOf(prefab)) != null; }

        /// <summary>
        /// Equals the number of entries in ItemCatalog.All, whether or not they are listed.
        /// </summary>
        internal static int WantedCount() { return Wanted().Count; }

        /// <summary>
        /// Builds a new list on each call, so every caller iterates its own copy of the catalog.
        /// </summary>
        private static List<ItemSpec> Wanted()
        {
            if (RuleLog.Due("KyItemsContributions.Wanted", 2)) { ModLog.Every("KyItemsContributions.Wanted", 2, "KyItemsContributions.Wanted()"); }

            List<ItemSpec> wanted = new List<ItemSpec>();
            foreach (var s in ItemCatalog.All) wanted.Add(s);
            List<ItemSpec> wantedList = wanted;
            if (RuleLog.Due("KyItemsContributions.Wanted:59", 2)) { ModLog.Every("KyItemsContributions.Wanted:59", 2, $"KyItemsContributions.Wanted: returns {wantedList} (line 59)"); }
            return wantedList;
        }

        /// <summary>Whether one catalog entry is a material: a deposit or one of the base ingredients.</summary>
        internal static bool IsMaterial(ItemSpec s)
        {
            // Deposits qualify by kind, and the four base ingredients qualify by an exact,
            // case-sensitive match on the prefab name, whatever their kind.
            return s.Kind == ItemKind.Deposit || s.Id == "GP_BatGuano"
                || s.Id == "GP_Saltpeter" || s.Id == "GP_Gunpowder" || s.Id == "GP_Water";
        }

        /// <summary>
        /// "materials listed as MATERIAL / all materials" for the catalog entries that
        /// <see cref="IsMaterial"/> accepts.
        /// </summary>
        internal static string MaterialsListed()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"KyItemsContributions.MaterialsListed()"); }
            // total counts the catalog's materials, and material counts those the registry holds
            // with the Material kind. For example, five materials of which three are listed as
            // Material give "3/5".
            int material = 0, total = 0;
            foreach (var s in Wanted())
            {
                if (!IsMaterial(s)) { if (RuleLog.IsOn()) { ModLog.Verbose($"KyItemsContributions.MaterialsListed: skips to the next item (continue) because !IsMaterial(s) (line 73)"); } continue; }
                total++;
                var e = KyItem.FindById(IdOf(s.Id));
                // A material that is unlisted, or listed under another kind, raises total only.
                if (e != null && e.Kind == KyKind.Material) material++;
            }
            string materials = material + "/" + total;
            if (RuleLog.IsOn()) { ModLog.Verbose($"KyItemsContributions.MaterialsListed: returns " + materials + " (line 78)"); }
            return materials;
        }

        /// <summary>
        /// Runs on every registration event and retries all entries. Already-listed entries return
        /// early, so repeated events add nothing twice.
        /// </summary>
        private static void OnPrefabsRegistered()
        {
            ModLog.Verbose($"KyItemsContributions: prefabs registered, {ContributeAll()} entries listed");
        }

        private static int ContributeAll()
        {
            if (RuleLog.Due("KyItemsContributions.ContributeAll", 2)) { ModLog.Every("KyItemsContributions.ContributeAll", 2, "KyItemsContributions.ContributeAll()"); }

            int contributed = 0;
            // TryContribute is true both for new entries and for ones already listed, so this is
            // the listed total.
            foreach (var s in Wanted())
                if (TryContribute(s)) contributed++;
            int contributedCount = contributed;
            if (RuleLog.Due("KyItemsContributions.ContributeAll:88", 2)) { ModLog.Every("KyItemsContributions.ContributeAll:88", 2, $"KyItemsContributions.ContributeAll: returns " + contributedCount + " (line 88)"); }
            return contributedCount;
        }

        private static bool TryContribute(ItemSpec s)
        {
            // The listed check comes before the prefab lookup, so an entry that is already listed
            // needs no loaded prefab.
            if (KyItem.FindById(IdOf(s.Id)) != null) { if (RuleLog.Due("KyItemsContributions.TryContribute:94", 2)) { ModLog.Every("KyItemsContributions.TryContribute:94", 2, $"KyItemsContributions.TryContribute: returns true because KyItems.FindById(id) != null (line 94)"); } return true; }
            var prefab = KyPrefabs.Get(s.Id);
            if (prefab == null) { if (RuleLog.Due("KyItemsContributions.TryContribute:96", 2)) { ModLog.Every("KyItemsContributions.TryContribute:96", 2, $"KyItemsContributions.TryContribute: returns false because prefab == null (line 96)"); } return false; } // not loaded yet - retried on the next call
            // RegisterInGame is passed as false on this path, whereas direct callers of Contribute
            // choose it themselves.
            bool accepted = Contribute(s, prefab, false);
            if (RuleLog.Due("KyItemsContributions.TryContribute:101", 2)) { ModLog.Every("KyItemsContributions.TryContribute:101", 2, $"KyItemsContributions.TryContribute: returns " + Convert.ToString(accepted) + " (line 101)"); }
            return accepted;
        }

        /// <summary>
        /// Lists one prefab in KyItems under the mod's own id, with its kind, recipe and tags.
        /// An entry that is listed already counts as accepted.
        /// </summary>
        internal static bool Contribute(ItemSpec s, GameObject prefab, bool registerInGame)
        {
            string id = IdOf(s.Id);
            // Contribute is also reachable directly, so it repeats the duplicate guard rather than
            // rely on TryContribute.
            if (KyItem.FindById(id) != null) { if (RuleLog.Due("KyItemsContributions.Contribute:known", 2)) { ModLog.Every("KyItemsContributions.Contribute:known", 2, $"KyItemsContributions.Contribute: " + id + " is listed already - returns true"); } return true; }
            // Materials become Material, other pieces become Building and everything else becomes
            // Attraction. Materials get a third tag: a deposit gets "deposit", and an ingredient
            // such as GP_Water gets "ingredient".
            var result = KyItem.Contribute(new KyContribution
            {
                Id = id,
                ModGuid = "com.velvemex.GunPowdered",
                DisplayName = s.Name,
                Prefab = prefab,
                Kind = IsMaterial(s) ? KyKind.Material : s.Kind == ItemKind.Piece ? KyKind.Building : KyKind.Attraction,
                Recipe = RecipeOf(s),
                RegisterInGame = registerInGame,
                Tags = IsMaterial(s) ? new[] { "GunPowdered", s.Kind.ToString(),
                    s.Kind == ItemKind.Deposit ? "deposit" : "ingredient" }
                    : new[] { "GunPowdered", s.Kind.ToString() },
            });
            // A refused entry stays unlisted and returns false, so the next pass tries it again.
            if (!result.Accepted) ModLog.Warn($"KyItemsContributions: KY-Items refused " + id + ": " + result.Reason);
            bool accepted = result.Accepted;
            if (RuleLog.Due("KyItemsContributions.Contribute:109", 2)) { ModLog.Every("KyItemsContributions.Contribute:109", 2, $"KyItemsContributions.Contribute: returns " + Convert.ToString(accepted) + " (line 109)"); }
            return accepted;
        }

        // Entries without a recipe get none, except pieces, which fall back to the workbench.
        private static KyRecipe RecipeOf(ItemSpec s)
        {
            if (RuleLog.Due("KyItemsContributions.RecipeOf", 2)) { ModLog.Every("KyItemsContributions.RecipeOf", 2, "KyItemsContributions.RecipeOf(s=" + RuleLog.Shown(s) + ")"); }

            // A piece without its own recipe still gets one at "piece_workbench", while any other
            // entry without a recipe gets null.
            if (!s.HasRecipe && s.Kind != ItemKind.Piece) return null;
            string station = s.HasRecipe ? s.Station : "piece_workbench";
            var costs = ItemRegistry.CostsOf(s);
            // Each cost maps one-to-one onto a resource in the same order.
            var resources = new KyResource[costs.Count];
            for (int i = 0; i < resources.Length; i++)
                resources[i] = new KyResource(costs[i].Prefab, costs[i].Amount);
            KyRecipe recipe = new KyRecipe
            {
                CraftingStation = station,
                MinStationLevel = s.StationLevel,
                Amount = ItemRegistry.YieldOf(s),
                Resources = resources,
            };
            if (RuleLog.Due("KyItemsContributions.RecipeOf:119", 2)) { ModLog.Every("KyItemsContributions.RecipeOf:119", 2, $"KyItemsContributions.RecipeOf: returns {recipe} (line 119)"); }
            return recipe;
        }
    }
}
