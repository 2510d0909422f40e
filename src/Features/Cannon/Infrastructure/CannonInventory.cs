/*
 * Counts, removes, gives and drops inventory items, each identified by the name of its drop
 * prefab. The file also checks for an equipped torch. Count sums stack sizes over matching items,
 * and BallsCarried calls Count once per ball type. Take checks the total with Count first, then
 * removes across stacks, which makes it all or nothing. Give adds units one at a time and sends
 * each one that does not fit to Drop. Drop spawns loose world entities.
 */
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Cannon.Infrastructure
{
    // Cannon ammunition as loose prefab stacks in the player's inventory.
    internal static class CannonInventory
    {
        internal static int Count(Inventory inv, string prefab)
        {
            if (RuleLog.Due("CannonInventory.Count", 2d))
                ModLog.Every("CannonInventory.Count", 2d, $"CannonInventory.Count(inv={RuleLog.Shown(inv)}, prefab={RuleLog.Shown(prefab)})");

            // A null inventory counts as zero. That is also why Take can never reach its loop with
            // a null inventory when the amount is positive.
            if (inv == null) return 0;

            int total = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Is(it, prefab)) total += it.m_stack;
            if (RuleLog.Due("CannonInventory.Count:17", 2d))
                ModLog.Every("CannonInventory.Count:17", 2d, $"CannonInventory.Count: returns {total} (line 17)");
            return total;
        }

        // What the carrier has of each ball type, in the order of
        // CannonAmmoRules.Balls.
        internal static int[] BallsCarried(Inventory inv)
        {
            if (RuleLog.Due("CannonInventory.BallsCarried", 2d))
                ModLog.Every("CannonInventory.BallsCarried", 2d, $"CannonInventory.BallsCarried(inv={RuleLog.Shown(inv)})");

            string[] types = Domain.CannonAmmoRules.Balls;
            // Index i holds the count for Balls[i]. Ball types that are not carried stay at 0.
            int[] found = new int[types.Length];
            for (int i = 0; i < types.Length; i++) found[i] = Count(inv, types[i]);
            if (RuleLog.Due("CannonInventory.BallsCarried:27", 2d))
                ModLog.Every("CannonInventory.BallsCarried:27", 2d, string.Format("CannonInventory.BallsCarried: returns {0} (line 27)", found));
            return found;
        }

        // All or nothing: nothing is taken unless the whole amount is there.
        internal static bool Take(Inventory inv, string prefab, int amount)
        {
            if (RuleLog.Due("CannonInventory.Take", 2d))
                ModLog.Every("CannonInventory.Take", 2d, $"CannonInventory.Take(inv={RuleLog.Shown(inv)}, prefab={RuleLog.Shown(prefab)}, amount={RuleLog.Shown(amount)})");

            // A zero or negative amount counts as success, and nothing is removed.
            if (amount <= 0) return true;
            // Checking the full amount first keeps the removal from stopping halfway. This check
            // also returns false for a null inventory.
            if (Count(inv, prefab) < amount)
            {
                if (RuleLog.Due("CannonInventory.Take:35", 2d))
                    ModLog.Every("CannonInventory.Take:35", 2d, "CannonInventory.Take: returns false because Count(inv, prefab) < amount (line 35)");
                return false;
            }

            int left = amount;
            // ToArray takes a snapshot, so removing items during the loop does not change the
            // collection being enumerated.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray())
            {
                if (left <= 0)
                {
                    if (RuleLog.Due("CannonInventory.Take:39", 2d))
                        ModLog.Every("CannonInventory.Take:39", 2d, "CannonInventory.Take: leaves the loop / case (break) because left <= 0 (line 39)");
                    break;
                }

                if (!Is(it, prefab))
                {
                    if (RuleLog.Due("CannonInventory.Take:40", 2d))
                        ModLog.Every("CannonInventory.Take:40", 2d, "CannonInventory.Take: skips to the next item (continue) because !Is(i, prefab) (line 40)");
                    continue;
                }
                // Each step takes the smaller of what is still needed and this stack. Needing 7
                // from stacks of 5 and 4 takes 5, then 2, leaving 2 in the second stack.
                int r = Mathf.Min(left, it.m_stack);
                inv.RemoveItem(it, r);
                left -= r;
            }
            // After the pre-check passes this is normally true, and left only stays positive if
            // the removals fall short.
            bool done = left <= 0;
            if (RuleLog.Due("CannonInventory.Take:45", 2d))
                ModLog.Every("CannonInventory.Take:45", 2d, $"CannonInventory.Take: returns {done} (line 45)");
            return done;
        }

        // Into the player's inventory, dropping in front of them whatever does not fit.
        internal static int Give(Player p, string prefab, int amount)
        {
            // The prefab is looked up before the guard, so a missing scene or an unknown name
            // returns 0.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null || go == null || amount <= 0)
            {
                if (RuleLog.Due("CannonInventory.Give:55", 2d))
                    ModLog.Every("CannonInventory.Give:55", 2d, "CannonInventory.Give: returns 0 because p == null || go == null || amount <= 0 (line 55)");
                return 0;
            }

            int carried = 0;
            // Adding one unit at a time lets a partial fit work. Asking for 5 with room for 3
            // carries 3, drops 2 and returns 3.
            for (int i = 0; i < amount; i++)
            {
                if (p.GetInventory().AddItem(go, 1)) carried++;
                else Drop(prefab, 1, p.transform.position + p.transform.forward * 0.6f + Vector3.up);
            }
            if (carried < amount) ModLog.Verbose("CannonInventory: " + (amount - carried) + " " + prefab + " did not fit, dropped");
            if (RuleLog.Due("CannonInventory.Give:63", 2d))
                ModLog.Every("CannonInventory.Give:63", 2d, $"CannonInventory.Give: returns {carried} (line 63)");
            return carried;
        }

        // Dropped as loose item entities.
        internal static int Drop(string prefab, int amount, Vector3 at)
        {
            if (RuleLog.Due("CannonInventory.Drop", 2d))
                ModLog.Every("CannonInventory.Drop", 2d, $"CannonInventory.Drop(prefab={RuleLog.Shown(prefab)}, amount={RuleLog.Shown(amount)}, at={RuleLog.Shown(at)})");

            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null)
            {
                if (RuleLog.Due("CannonInventory.Drop:71", 2d))
                    ModLog.Every("CannonInventory.Drop:71", 2d, "CannonInventory.Drop: returns 0 because go == null (line 71)");
                return 0;
            }
            for (int i = 0; i < amount; i++)
            {
                // Units are spaced 0.15 apart upward so they do not spawn at the same point, and
                // the third one is 0.30 up. Each gets a random yaw.
                GameObject obj = Object.Instantiate(go, at + Vector3.up * (0.15f * i), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                ItemDrop drop = obj.GetComponent<ItemDrop>();
                // OnCreateNew runs only on instances that have an ItemDrop component. Objects
                // without one are still spawned and counted.
                if (drop != null) ItemDrop.OnCreateNew(drop);
            }
            if (RuleLog.Due("CannonInventory.Drop:78", 2d))
                ModLog.Every("CannonInventory.Drop:78", 2d, $"CannonInventory.Drop: returns {amount} (line 78)");
            // This returns the requested amount, not the number of ItemDrop components found.
            return amount;
        }

        // Lighting the wick needs something burning, and the test is by
        // item type - any equipped torch, not a named one.
        internal static bool HoldsTorch(Player p)
        {
            if (RuleLog.Due("CannonInventory.HoldsTorch", 2d))
                ModLog.Every("CannonInventory.HoldsTorch", 2d, $"CannonInventory.HoldsTorch(p={RuleLog.Shown(p)})");

            // A null player has no torch. Otherwise the first equipped item of torch type returns
            // true.
            if (p == null) return false;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_equipped && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                {
                    if (RuleLog.Due("CannonInventory.HoldsTorch:87", 2d))
                        ModLog.Every("CannonInventory.HoldsTorch:87", 2d, "CannonInventory.HoldsTorch: returns true because i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch (line 87)");
                    return true;
                }
            if (RuleLog.Due("CannonInventory.HoldsTorch:88", 2d))
                ModLog.Every("CannonInventory.HoldsTorch:88", 2d, "CannonInventory.HoldsTorch: returns false (line 88)");
            return false;
        }

        /// <summary>
        /// Matching uses an exact, case-sensitive name comparison, and an item with no drop prefab
        /// never matches.
        /// </summary>
        private static bool Is(ItemDrop.ItemData i, string prefab) => i != null && i.m_dropPrefab != null && i.m_dropPrefab.name == prefab;
    }
}
