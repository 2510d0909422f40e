using System.Collections.Generic;
using KydlCore.Common;
using GunPowdered.Core;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    // Placing a deposit. Finds the floor under a position, picks a spot on a ring, and
    // instantiates a deposit at it with its amount already on the ZDO.
    internal static class DepositSpawner
    {
        /// <summary>
        /// ZDO key under which a placed deposit carries its amount.
        /// </summary>
        internal const string KeyAmount = "gp_amount";

        // Instantiate prefabName at position carrying amount, and return the deposit that was
        // placed. Null when the prefab is not registered - logged.
        internal static GameObject Spawn(string prefabName, Vector3 position, int amount, int yawSeed)
        {
            try
            {
                // Without a ZNetScene, this is treated like an unregistered prefab: a warning is
                // logged and null is returned.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab == null)
                {
                    ModLog.Warn("DepositSpawner: prefab " + prefabName + " is not registered");
                    return null;
                }
                // Yaw from the seed: seed 3 gives 141 degrees and seed 8 gives 376 % 360 = 16
                // degrees.
                Quaternion rotation = Quaternion.Euler(0f, (yawSeed * 47) % 360, 0f);
                GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                ZNetView view = go.GetComponent<ZNetView>();
                // The amount is written only when the view has a valid ZDO; otherwise the deposit
                // is returned without it.
                if (view != null && view.IsValid()) { view.GetZDO().Set(KeyAmount, amount); }
                ModLog.Decision("deposit placed", prefabName + " x" + amount, "at " + position.ToString("0"));
                return go;
            }
            catch (System.NullReferenceException ex) { ModLog.Warn("DepositSpawner.Spawn: NullReferenceException - an object it used is not set or was taken away - " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); return null; }
            catch (UnityEngine.MissingReferenceException ex) { ModLog.Warn("DepositSpawner.Spawn: MissingReferenceException - a destroyed Unity object was used - " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); return null; }
            catch (System.Exception ex) { ModLog.Warn("DepositSpawner.Spawn: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); return null; }
        }

        // Drop a position onto the ground and report whether the ground was found: the first solid
        // hit of a ray from 3 m above down to 6 m below. If the ray finds no solid the answer is the
        // game's own ground height, but only when it lies within that same span.
        internal static bool Floor(Vector3 around, out Vector3 floor)
        {
            RaycastHit hit;
            // The ray starts 3 m above and runs 9 m, so it ends 6 m below. Trigger colliders never
            // count as floor.
            bool found = Physics.Raycast(
                around + Vector3.up * 3f, Vector3.down, out hit, 9f, FloorMask, QueryTriggerInteraction.Ignore);
            // Until something better is found, the floor is the position itself. A false return
            // leaves it there.
            floor = found ? hit.point : around;
            if (found) { if (RuleLog.Due("DepositSpawner.Floor:56", 2.0)) { ModLog.Every("DepositSpawner.Floor:56", 2.0, "DepositSpawner.Floor: returns true because found (line 56)"); } return true; }
            float groundHeight = float.NaN;
            bool ok = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(around, out groundHeight);
            // Terrain height is accepted only inside the ray's span: for around.y 10, that is from
            // 4 to 13.
            bool used = ok && groundHeight <= around.y + 3f && groundHeight >= around.y - 6f;
            if (used) { floor = new Vector3(around.x, groundHeight, around.z); }
            ModLog.Verbose("DepositSpawner: no collider under " + around.ToString("0.0")
                + ", terrain height " + (ok ? groundHeight.ToString("0.0") : "not loaded")
                + (used ? " used" : " not used"));
            bool _r = used;
            if (RuleLog.Due("DepositSpawner.Floor:65", 2.0)) { ModLog.Every("DepositSpawner.Floor:65", 2.0, "DepositSpawner.Floor: returns " + _r + " (line 65)"); }
            return _r;
        }

        // A random point in the ring between two radii around a position.
        internal static Vector3 OnRing(Vector3 centre, float minR, float maxR, SeededRandom rng)
        {
            if (RuleLog.Due("DepositSpawner.OnRing", 2.0)) { ModLog.Every("DepositSpawner.OnRing", 2.0, "DepositSpawner.OnRing(centre=" + RuleLog.Shown(centre) + ", minR=" + RuleLog.Shown(minR) + ", maxR=" + RuleLog.Shown(maxR) + ", rng=" + RuleLog.Shown(rng) + ")"); }
            // The result keeps the centre's height, so it is not on the ground until dropped with
            // Floor.
            float angle = (float)(rng.NextDouble() * System.Math.PI * 2.0);
            // The radius is uniform between the radii: with minR 2, maxR 6 and a draw of 0.5, the
            // radius is 4.
            float radius = minR + (float)rng.NextDouble() * (maxR - minR);
            Vector3 result = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            if (RuleLog.Due("DepositSpawner.OnRing:74", 2.0)) { ModLog.Every("DepositSpawner.OnRing:74", 2.0, "DepositSpawner.OnRing: returns " + result + " (line 74)"); }
            return result;
        }

        // Pick count distinct candidates: a partial draw without replacement, deterministic for a
        // seeded random.
        internal static List<T> Pick<T>(IList<T> source, int count, SeededRandom rng)
        {
            if (RuleLog.Due("DepositSpawner.Pick", 2.0)) { ModLog.Every("DepositSpawner.Pick", 2.0, "DepositSpawner.Pick(source=" + RuleLog.Shown(source) + ", count=" + RuleLog.Shown(count) + ", rng=" + RuleLog.Shown(rng) + ")"); }
            // Works on a copy, so the source is never changed. Each pick leaves the pool, so no
            // index is chosen twice.
            List<T> pool = new List<T>(source);
            List<T> chosen = new List<T>();
            // A count above the source size returns every item; a count of zero or less returns an
            // empty list.
            while (chosen.Count < count && pool.Count > 0)
            {
                int index = rng.Next(pool.Count);
                chosen.Add(pool[index]);
                pool.RemoveAt(index);
            }
            List<T> _r = chosen;
            if (RuleLog.IsOn()) { ModLog.Verbose("DepositSpawner.Pick: returns " + _r + " (line 89)"); }
            return _r;
        }

        /// <summary>
        /// The layers the floor ray may land on. Anything else is passed through.
        /// </summary>
        private static readonly int FloorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain");
    }
}
