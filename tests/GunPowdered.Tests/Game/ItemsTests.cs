/*
 * Checks the mod's item catalogue inside the running game. Every ItemCatalog.All spec is matched
 * against its registered prefab, recipe or hammer piece. Feature switches and the master switch
 * must take away and bring back exactly what the player is offered. A global key must gate the
 * Deep North pack recipe, and the KyItems listing must hold every entry. Offered collects the GP_
 * names from the player's available recipes and the hammer's available pieces, and serves as the
 * yardstick for the switch tests. Config, global keys, inventory and placement-cost changes are
 * undone in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Core;
using KydlCore.Features.Items.Contracts;
using UnityEngine;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>A3 to A6: the catalogue in the game, its feature switches, its keyed recipe and its listing.</summary>
    public class ItemsTests
    {
        [Fact]
        public void EveryCatalogueEntry_IsClonedFromItsVanillaPrefab_WithItsTextsStackWeightAndRecipe()
        {
            TestGame.Start();
            // The hammer's PieceTable, in which every catalogue piece must be registered.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (ItemSpec s in ItemCatalog.All)
            {
                GameObject go = ZNetScene.instance.GetPrefab(s.Id);
                GameObject vanilla = ZNetScene.instance.GetPrefab(s.CloneOf);
                // The clone must be found both by name and by the stable hash of its id, and both
                // lookups must give the same object.
                Assert.Same(go, ZNetScene.instance.GetPrefab(s.Id.GetStableHashCode()));
                Assert.NotNull(vanilla);
                // The catalogue entry must be a separate clone; the unchanged vanilla name checked
                // below shows the source prefab was left alone.
                Assert.NotSame(vanilla, go);
                if (s.Kind == ItemKind.Piece)
                {
                    Piece piece = go.GetComponent<Piece>();
                    // The crafting station is compared by its GameObject name.
                    Assert.Equal((s.Name, s.Description, s.Station), (piece.m_name, piece.m_description, piece.m_craftingStation.name));
                    // Costs and Names format both sides as "Prefab amount" joined by commas, so
                    // the cost list must match in content and in order.
                    Assert.Equal(Costs(s), Names(piece.m_resources));
                    Assert.Contains(go, hammer.m_pieces);
                    Assert.NotEqual(s.Name, vanilla.GetComponent<Piece>().m_name);
                }
                else if (s.Kind == ItemKind.Deposit)
                {
                    // An instance is spawned at a fixed world spot so that its runtime components
                    // can be inspected, and it is destroyed afterwards.
                    GameObject spawned = Object.Instantiate(go, new Vector3(-610f, 32f, 600f), Quaternion.identity);
                    Pickable pick = spawned.GetComponent<Pickable>();
                    // The guano deposit must yield GP_BatGuano and every other deposit
                    // SulfurStone, one at a time. It must be networked and must have no
                    // Destructible.
                    Assert.Equal(s.Id == "GP_GuanoDeposit" ? "GP_BatGuano" : "SulfurStone", pick.m_itemPrefab.name);
                    Assert.Equal((s.Name, 1), (pick.GetHoverName(), pick.m_amount));
                    Assert.True(spawned.GetComponent<ZNetView>().IsValid());
                    Assert.Null(spawned.GetComponent<Destructible>());
                    ZNetScene.instance.Destroy(spawned);
                }
                else
                {
                    // The ObjectDB item prefab must be the very object that ZNetScene holds under
                    // the same id.
                    ItemDrop drop = ObjectDB.instance.GetItemPrefab(s.Id).GetComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared, own = vanilla.GetComponent<ItemDrop>().m_itemData.m_shared;
                    Assert.Same(go, drop.gameObject);
                    Assert.Equal((s.Name, s.Description, s.Stack, s.Weight), (shared.m_name, shared.m_description, shared.m_maxStackSize, shared.m_weight));
                    // The clone keeps its vanilla item type and only its texts change.
                    Assert.Equal(own.m_itemType, shared.m_itemType);
                    Assert.NotEqual(s.Name, own.m_name);
                    // The recipe is found by the ItemDrop it makes, and null entries in the list
                    // are skipped. A spec without a recipe must have none registered, and the loop
                    // moves on.
                    Recipe r = ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item == drop);
                    if (!s.HasRecipe) { Assert.Null(r); continue; }
                    // The station, minimum station level and yield per craft must equal the
                    // spec's.
                    Assert.Equal((s.Station, s.StationLevel, s.Yield), (r.m_craftingStation.name, r.m_minStationLevel, r.m_amount));
                    Assert.Equal(Costs(s), Names(r.m_resources));
                }
            }
        }

        [Fact]
        public void FeatureSwitch_Off_TakesItsRecipesAndPiecesAway_On_BringsThemBack_AndTheMasterSwitchTakesAll()
        {
            TestGame.Start();
            Player p = Player.m_localPlayer;
            // The player's placement-cost flag is saved and set back in the finally block.
            bool noCost = p.m_noPlacementCost;
            // Everything the cannon feature registers, which must vanish together when the feature
            // is switched off.
            string[] cannon = { "GP_Cannon", "GP_CannonBall", "GP_FlametalCannonBall", "GP_AsksvinHarness", "GP_CannonStock", "GP_MobileCannon" };
            // CountItems matches by display name, and the test expects GP_CannonBall to be counted
            // as Iron Cannon Ball. balls is the count once the three are added.
            int balls = p.GetInventory().CountItems("Iron Cannon Ball") + 3;
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("GP_CannonBall"), 3);
            try
            {
                // Offered passes this flag to UpdateAvailable, so hammer pieces are listed whether
                // or not their materials are at hand.
                p.m_noPlacementCost = true;
                HashSet<string> all = Offered(p);
                // Assert.Subset checks that every cannon item, the musket and the leaching vat are
                // among everything offered.
                Assert.Subset(all, new HashSet<string>(cannon.Concat(new[] { "GP_Musket", "GP_LeachingVat" })));

                ModSettings.EnableCannon.Value = false;
                HashSet<string> off = Offered(p);
                Assert.Empty(off.Intersect(cannon));
                // Exactly the six cannon entries go and nothing else. If 20 names were offered
                // before, 14 must remain.
                Assert.Equal(all.Count - cannon.Length, off.Count);
                Assert.Equal("False", TestGame.Lab("GunPowdered.featureRunning cannon"));
                // Switching the feature off leaves items already in the inventory alone.
                Assert.Equal(balls, p.GetInventory().CountItems("Iron Cannon Ball"));

                ModSettings.EnableCannon.Value = true;
                // Switching it back on must restore the identical set.
                Assert.Equal(all, Offered(p));

                ModSettings.EnableMod.Value = false;
                // The master switch off takes away every GP_ entry, and on brings all of them
                // back.
                Assert.Empty(Offered(p));
                ModSettings.EnableMod.Value = true;
                Assert.Equal(all, Offered(p));
            }
            finally
            {
                ModSettings.EnableCannon.Value = true;
                ModSettings.EnableMod.Value = true;
                p.m_noPlacementCost = noCost;
                // Takes away the three cannon balls added above.
                p.GetInventory().RemoveItem("Iron Cannon Ball", 3);
            }
        }

        [Fact]
        public void DeepNorthPackRecipe_IsNotKnownUntilItsGlobalKeyIsSet()
        {
            TestGame.Start();
            Player p = Player.m_localPlayer;
            ZoneSystem zs = ZoneSystem.instance;
            string pack = ItemCatalog.DeepNorthPack.Name;
            // The key's prior state and the placement-cost flag are saved and restored in the
            // finally block.
            bool had = zs.GetGlobalKey(ItemCatalog.FaderKey), noCost = p.m_noPlacementCost;
            var materials = new[] { ("GP_Dynamite", 4), ("GP_SpikedGrenade", 2), ("SealHide", 4) };
            // With the pack's materials in the inventory, only the global key decides whether the
            // recipe becomes known.
            foreach (var (prefab, n) in materials) p.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), n);
            try
            {
                zs.RemoveGlobalKey(ItemCatalog.FaderKey);
                p.m_knownRecipes.Remove(pack);
                // 1.5 s of game time passes, so the mod gets a chance to react to the key being
                // absent.
                TestGame.Run(1.5f);
                Assert.False(p.IsRecipeKnown(pack));

                zs.SetGlobalKey(ItemCatalog.FaderKey);
                TestGame.Run(1.5f);
                Assert.True(p.IsRecipeKnown(pack));
                // The mod logs when it switches the recipe on for the world key.
                Assert.Contains(TestGame.Log, l => l.Contains("ItemRegistry: recipe GP_DeepNorthPack now on (world key defeated_fader True)"));

                // Known, but gone from the crafting list again once the key is taken away.
                p.m_noPlacementCost = true;
                Assert.Contains("GP_DeepNorthPack", Offered(p));
                zs.RemoveGlobalKey(ItemCatalog.FaderKey);
                // Once the key is gone, the recipe stays known but is no longer offered for
                // crafting.
                Assert.DoesNotContain("GP_DeepNorthPack", Offered(p));
            }
            finally
            {
                // The key is put back exactly as it was before the test.
                if (had) zs.SetGlobalKey(ItemCatalog.FaderKey); else zs.RemoveGlobalKey(ItemCatalog.FaderKey);
                p.m_noPlacementCost = noCost;
                p.m_knownRecipes.Remove(pack);
                foreach (var (prefab, n) in materials)
                    p.GetInventory().RemoveItem(ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, n);
            }
        }

        [Fact]
        public void ItemListing_HoldsEveryCatalogueEntryUnderTheModsId_WithKindTagsAndRecipe()
        {
            TestGame.Start();
            // The lab hooks report that all 33 catalogue entries and all 6 materials were listed.
            Assert.Equal("all 33 listed", TestGame.Lab("GunPowdered.kyItemsListed"));
            Assert.Equal("all 6 materials", TestGame.Lab("GunPowdered.kyMaterialsListed"));
            foreach (ItemSpec s in ItemCatalog.All)
            {
                // Listing ids are "gunpowdered:" plus the lowercased prefab id, so GP_Saltpeter is
                // found as gunpowdered:gp_saltpeter.
                KyItemEntry e = KyItems.FindById("gunpowdered:" + s.Id.ToLowerInvariant());
                Assert.Equal(("com.velvemex.GunPowdered", s.Name), (e.ModGuid, e.DisplayName));
                Assert.Same(ZNetScene.instance.GetPrefab(s.Id), e.Prefab);
                // The first two tags are always the mod's name and the catalogue kind.
                Assert.Equal(new[] { "GunPowdered", s.Kind.ToString() }, e.Tags.Take(2));
            }
            // The listing's KyKind can differ from the catalogue kind: the GP_CannonBall material
            // is listed as an attraction, and the spiked grenade weapon is too. Recipes read as
            // station, level, yield and then the costs, so the grenade needs workbench level 3 and
            // makes 5.
            Listed("GP_Saltpeter", KyKind.Material, new[] { "GunPowdered", "Material", "ingredient" }, null);
            Listed("GP_SulfurousMud", KyKind.Material, new[] { "GunPowdered", "Deposit", "deposit" }, null);
            Listed("GP_LeachingVat", KyKind.Building, new[] { "GunPowdered", "Piece" }, "piece_workbench 1 x1: Wood 30, Stone 15, Bronze 6, Resin 2");
            Listed("GP_SpikedGrenade", KyKind.Attraction, new[] { "GunPowdered", "Weapon" }, "piece_workbench 3 x5: GP_Gunpowder 3, Obsidian 2, Stone 2, Resin 1");
            Listed("GP_CannonBall", KyKind.Attraction, new[] { "GunPowdered", "Material" }, "forge 2 x1: Iron 2");
        }

        /// <summary>
        /// Checks one listing entry's kind, its full tag list and its recipe, with no recipe
        /// written as null.
        /// </summary>
        private static void Listed(string prefab, KyKind kind, string[] tags, string recipe)
        {
            KyItemEntry e = KyItems.FindById("gunpowdered:" + prefab.ToLowerInvariant());
            Assert.Equal(kind, e.Kind);
            Assert.Equal(tags, e.Tags);
            KyRecipe r = e.Recipe;
            // Formats the recipe as "station level xamount: Prefab amount, …", matching the
            // expected strings above.
            Assert.Equal(recipe, r == null ? null : r.CraftingStation + " " + r.MinStationLevel + " x" + r.Amount + ": "
                + string.Join(", ", r.Resources.Select(x => x.Prefab + " " + x.Amount)));
        }

        /// <summary>What the player is offered: the crafting list and the hammer's build menu.</summary>
        private static HashSet<string> Offered(Player p)
        {
            // Recipes the player can craft now.
            var recipes = new List<Recipe>();
            p.GetAvailableRecipes(ref recipes);
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Refreshes the hammer's menu for this player. Its available pieces are lists per
            // category and are flattened below.
            hammer.UpdateAvailable(p.m_knownRecipes, p, false, p.m_noPlacementCost);
            // Only GP_ names are kept, so vanilla entries never affect the comparisons.
            return new HashSet<string>(recipes.Select(r => r.m_item.gameObject.name)
                .Concat(hammer.m_availablePieces.SelectMany(l => l).Select(x => x.gameObject.name))
                .Where(n => n.StartsWith("GP_")));
        }

        /// <summary>
        /// Spec costs in the same format Names gives, so the two can be compared as strings.
        /// </summary>
        private static string Costs(ItemSpec s) => string.Join(", ", s.Cost.Select(c => c.Prefab + " " + c.Amount));

        /// <summary>
        /// Game requirements as "resource-prefab-name amount", in array order.
        /// </summary>
        private static string Names(Piece.Requirement[] rs) => string.Join(", ", rs.Select(r => r.m_resItem.name + " " + r.m_amount));
    }
}
