using System;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Water.Infrastructure
{
    /// <summary>
    /// Reads the bucket in the hand and decides what the right mouse button does with it.
    /// 
    ///   empty bucket, player faces water within reach  -> fill it, wait, then pour Water into the inventory
    ///   empty bucket, nothing to face                  -> say so, change nothing
    ///   full bucket                                    -> pour Water into the inventory
    ///
    /// Swapping the item sets its drop prefab and shared data to the target prefab's,
    /// unequipping and re-equipping the item around the change when it is held.
    /// </summary>
    internal static class BucketUse
    {
        /// <summary>The distance from the player a bucket checks ahead, in metres.</summary>
        private const float ReachMetres = 2.5f;

        /// <summary>Whether a fill or pour is already running.</summary>
        private static bool _busy;

        /// <summary>The drop prefab a held item instances, or an empty name.</summary>
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            if (RuleLog.Due("BucketUse.PrefabOf", 2d)) ModLog.Every("BucketUse.PrefabOf", 2d, "BucketUse.PrefabOf(item=" + RuleLog.Shown(item) + ")");
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }

        /// <summary>Reacts to a right click while something is held. Returns whether the
        /// held item was a bucket.</summary>
        internal static bool Use(Player player, ItemDrop.ItemData held)
        {
            if (RuleLog.Due("BucketUse.Use", 2d)) ModLog.Every("BucketUse.Use", 2d, "BucketUse.Use(player=" + RuleLog.Shown(player) + ", held=" + RuleLog.Shown(held) + ")");
            string name = PrefabOf(held);
            // Only these two exact drop prefab names count as buckets. Anything else returns false
            // so the caller leaves the click to the game.
            bool isEmpty = name == "GP_Bucket";
            bool isFull = name == "GP_BucketFull";
            if (!isEmpty && !isFull) { if (RuleLog.Due("BucketUse.Use:37", 2d)) ModLog.Every("BucketUse.Use:37", 2d, "BucketUse.Use: returns false because !isEmpty && !isFull (line 37)"); return false; }
            // When the feature is off the click is still consumed, so a bucket never falls through
            // to the game's own handling.
            if (!ModSettings.FeatureOn(ModSettings.EnableWater)) { player.Message(MessageHud.MessageType.Center, "Water is switched off"); if (RuleLog.Due("BucketUse.Use:38", 2d)) ModLog.Every("BucketUse.Use:38", 2d, "BucketUse.Use: returns true because !ModSettings.FeatureOn(ModSettings.EnableWater) (line 38)"); return true; }
            // A click while a fill or pour runs is swallowed so it cannot
            // start a second coroutine on the same bucket.
            if (_busy) { if (RuleLog.Due("BucketUse.Use:39", 2d)) ModLog.Every("BucketUse.Use:39", 2d, "BucketUse.Use: returns true because _busy (line 39)"); return true; }

            // The coroutines run on the plugin's MonoBehaviour. _busy is static, so one fill or
            // pour at a time blocks every bucket.
            if (isFull) Plugin.Instance.StartCoroutine(PourRoutine(player, held));
            else if (WaterAhead(player)) Plugin.Instance.StartCoroutine(FillThenPour(player, held));
            else player.Message(MessageHud.MessageType.Center, "Face open water to fill the bucket");
            if (RuleLog.Due("BucketUse.Use:44", 2d)) ModLog.Every("BucketUse.Use:44", 2d, "BucketUse.Use: returns true (line 44)");
            return true;
        }

        /// <summary>Whether a point up to <see cref="ReachMetres"/> ahead of the player has a
        /// liquid surface, raised to at least the sea level, above the ground there.</summary>
        private static bool WaterAhead(Player p)
        {
            // float.MinValue as the fallback lets the Mathf.Max below ignore sea level when there
            // is no ZoneSystem.
            float seaFloor = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            var examined = new System.Text.StringBuilder();
            // Probes sit at 1.0, 1.75 and 2.5 m ahead. All three are exact in float, so the last
            // step still passes the <= test.
            for (float distance = 1.0f; distance <= ReachMetres; distance += 0.75f)
            {
                Vector3 probe = p.transform.position + p.transform.forward * distance;
                // Raising the liquid level to sea level makes any probe whose ground lies under
                // the sea count as water.
                float surface = Mathf.Max(Floating.GetLiquidLevel(probe, 1.0f), seaFloor);
                // Without a ZoneSystem the ground is taken as the probe's own height, which sits
                // at the player's feet level.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(probe) : probe.y;
                examined.Append(distance.ToString("0.0")).Append(" m: surface ")
                        .Append(surface.ToString("0.0")).Append(" ground ").Append(ground.ToString("0.0")).Append("; ");
                // The surface must clear the ground by more than 0.1 m. The nearest probe that
                // does ends the search.
                if (surface > ground + 0.1f) { ModLog.Decision("bucket water check", "water ahead", "player at " + p.transform.position.ToString("0.0") + ", " + examined); return surface > ground; }
            }
            ModLog.Decision("bucket water check", "no water ahead", "player at " + p.transform.position.ToString("0.0") + ", facing " + p.transform.forward.ToString("0.0") + ", sea level " + seaFloor + ", " + examined);
            return seaFloor < float.MinValue;
        }

        /// <summary>Runs the dip: a full bucket, <see cref="ModSettings.BucketFillSeconds"/>
        /// of waiting, then the pour.</summary>
        private static System.Collections.IEnumerator FillThenPour(Player p, ItemDrop.ItemData item)
        {
            // _busy is set before the wait so clicks during the fill delay are swallowed.
            _busy = true;
            bool turned = Turn(p, item, "GP_BucketFull");
            ModLog.State("bucket", "empty", turned ? "full" : "fill failed", "used facing water");
            // If the swap to the full bucket fails, there is no wait and no pour, and _busy is
            // cleared at once.
            if (turned)
            {
                yield return new WaitForSeconds(ModSettings.BucketFillSeconds.Value);
                // If the Water cannot be added, Pour returns early and the bucket stays full; a
                // later click pours it.
                Pour(p, item);
            }
            _busy = false;
        }

        /// <summary>The pour coroutine: empties a full bucket at once through
        /// <see cref="Pour"/>.</summary>
        private static System.Collections.IEnumerator PourRoutine(Player p, ItemDrop.ItemData item)
        {
            if (RuleLog.Due("BucketUse.PourRoutine", 2d)) ModLog.Every("BucketUse.PourRoutine", 2d, "BucketUse.PourRoutine(p=" + RuleLog.Shown(p) + ", item=" + RuleLog.Shown(item) + ")");
            // StartCoroutine runs this body up to the yield at once, so _busy is set and cleared
            // before Use returns.
            _busy = true;
            Pour(p, item);
            _busy = false;
            if (RuleLog.Due("BucketUse.PourRoutine:88", 2d)) ModLog.Every("BucketUse.PourRoutine:88", 2d, "BucketUse.PourRoutine: stops (yield break) (line 88)");
            yield break;
        }

        /// <summary>Empties the full bucket into the Water inventory item and swaps the held
        /// item back to the empty bucket prefab.</summary>
        private static void Pour(Player p, ItemDrop.ItemData item)
        {
            try
            {
                GameObject waterPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_Water") : null;
                // With e.g. WaterPerBucket = 5, one pour adds 5 Water, provided the inventory has
                // room for all 5.
                int amount = ModSettings.WaterPerBucket.Value;
                // Room is checked before anything changes. On failure no Water is added and the
                // bucket stays full.
                if (waterPrefab == null || !p.GetInventory().CanAddItem(waterPrefab, amount)) { p.Message(MessageHud.MessageType.Center, "Your inventory is full"); if (RuleLog.Due("BucketUse.Pour:101", 2d)) ModLog.Every("BucketUse.Pour:101", 2d, "BucketUse.Pour: returns (line 101)"); return; }
                // The Water is added before the swap back to the empty bucket, and a failed swap
                // is only logged.
                p.GetInventory().AddItem(waterPrefab, amount);
                bool turned = Turn(p, item, "GP_Bucket");
                p.Message(MessageHud.MessageType.TopLeft, "Took " + amount + " Water");
                ModLog.State("bucket", "full", turned ? "empty" : "empty failed", amount + " Water added to the inventory");
            }
            catch (System.NullReferenceException e) { ModLog.Warn("BucketUse.Pour: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
            catch (MissingReferenceException e) { ModLog.Warn("BucketUse.Pour: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
            catch (Exception e) { ModLog.Warn("BucketUse.Pour: " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
        }

        /// <summary>Turns the held item into the named prefab, taking over that prefab's
        /// shared data.</summary>
        private static bool Turn(Player p, ItemDrop.ItemData item, string toPrefab)
        {
            if (RuleLog.Due("BucketUse.Turn", 2d)) ModLog.Every("BucketUse.Turn", 2d, "BucketUse.Turn(p=" + RuleLog.Shown(p) + ", item=" + RuleLog.Shown(item) + ", toPrefab=" + RuleLog.Shown(toPrefab) + ")");
            GameObject fromScene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(toPrefab) : null;
            ItemDrop drop = fromScene != null ? fromScene.GetComponent<ItemDrop>() : null;
            if (drop == null) { if (RuleLog.Due("BucketUse.Turn:128", 2d)) ModLog.Every("BucketUse.Turn:128", 2d, "BucketUse.Turn: returns false because drop == null (line 128)"); return false; }

            // The item is unequipped before its prefab and shared data change and re-equipped
            // afterwards. This makes the equip run against the new shared data.
            bool equipped = item.m_equipped;
            if (equipped) p.UnequipItem(item, false);
            item.m_dropPrefab = fromScene;
            item.m_shared = drop.m_itemData.m_shared;
            if (equipped) p.EquipItem(item, false);
            // Success is judged by reading the drop prefab name back after the change.
            bool changed = PrefabOf(item) == toPrefab;
            if (RuleLog.Due("BucketUse.Turn:134", 2d)) ModLog.Every("BucketUse.Turn:134", 2d, "BucketUse.Turn: returns " + changed + " (line 134)");
            return changed;
        }
    }
}
