using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Hooks for checking what is kept of a thing in the saved records: how many records of a prefab lie where it was
    /// last standing, and whether the record there carries the health it had.
    /// </summary>
    internal static class PersistTestHooks
    {
        /// <summary>
        /// Remembers where the nearest thing of the given prefab is - to come back to later, so the saved records around
        /// it can be counted against what was found.
        /// </summary>
        [TestHook("GunPowdered.rememberSpotOf")]
        private static string RememberSpotOf(string prefab)
        {
            ModLog.Verbose("PersistTestHooks.RememberSpotOf(prefab=" + prefab + ")");
            Player player = Player.m_localPlayer;
            ZNetView best = null;
            float bestD = float.MaxValue;
            // With no local player nothing is searched, and the result is "no" plus the prefab
            // name.
            if (player != null) foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    // Views without a valid saved record are passed over, so only things that have
                    // a record can be remembered.
                    if (nv == null || !nv.IsValid() || Utils.GetPrefabName((nv).gameObject) != prefab)
                    {
                        if (RuleLog.IsOn()) ModLog.Verbose("PersistTestHooks.RememberSpotOf: skips to the next item (continue) because nv == null || !nv.IsValid() || Utils.GetPrefabName(nv.gameObject) != prefab (line 30)");
                        continue;
                    }
                    float d = Vector3.Distance((nv).transform.position, (player).transform.position);
                    if (d < bestD) { bestD = d; best = nv; }
                }
            if (best == null)
            {
                ModLog.Verbose("PersistTestHooks.RememberSpotOf: returns no " + prefab);
                return "no " + prefab;
            }
            // Only the position is kept, not the record. Later lookups match by prefab hash and
            // distance, so they still work after the object has been unloaded and reloaded.
            _spot = best.transform.position;
            string s = "remembered " + prefab + " at " + _spot.Value.ToString("0.0");
            ModLog.Info("PersistTestHooks: " + s);
            return s;
        }

        /// <summary>
        /// The saved records of a prefab within the given metres of where its instance was last standing, or -1 if
        /// nothing was remembered.
        /// </summary>
        [TestHook("GunPowdered.savedCountAtSpot")]
        private static int SavedCountAtSpot(string prefab, double metres)
        {
            if (_spot == null)
            {
                ModLog.Verbose("PersistTestHooks.SavedCountAtSpot: returns -1 (nothing remembered)");
                return -1;
            }
            // Reading the manager's private table covers the records held in memory. If the field
            // cannot be read the count is 0, because -1 is kept for "nothing remembered".
            System.Collections.IDictionary byId = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            // Records hold the prefab as the stable hash of its name, so the name is hashed the
            // same way here.
            int hashOfName = prefab.GetStableHashCode();
            int n = 0;
            if (byId != null) foreach (object o in byId.Values)
                {
                    ZDO z = o as ZDO;
                    if (z == null || z.GetPrefab() != hashOfName) continue;
                    // The distance is measured in full 3D and is inclusive, so a record exactly at
                    // the given metres counts.
                    if (Vector3.Distance(z.GetPosition(), _spot.Value) <= metres) n++;
                }
            ModLog.Info("PersistTestHooks: " + n + " saved " + prefab + " within " + metres + " m of " + _spot.Value.ToString("0.0"));
            return n;
        }

        /// <summary>
        /// The saved record of a prefab within a metre of where it was last standing.
        /// </summary>
        private static ZDO RecordAtSpot(string prefab)
        {
            System.Collections.IDictionary byId = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            int hashOfName = prefab.GetStableHashCode();
            if (byId != null && _spot != null) foreach (object o in byId.Values)
                {
                    ZDO z = o as ZDO;
                    if (z == null || z.GetPrefab() != hashOfName) continue;
                    // The first record within one metre is returned. Dictionary order is not
                    // fixed, so with two such records either one may come back.
                    if (Vector3.Distance(z.GetPosition(), _spot.Value) <= 1f)
                    {
                        ModLog.Verbose("PersistTestHooks.RecordAtSpot: returns the record of " + prefab);
                        return z;
                    }
                }
            ModLog.Verbose("PersistTestHooks.RecordAtSpot: returns null (no " + prefab + " record at the spot)");
            return null;
        }

        /// <summary>
        /// Takes the health the saved record carries, and says whether it is below the prefab's full health.
        /// </summary>
        [TestHook("GunPowdered.rememberSavedHealth")]
        private static string RememberSavedHealth(string prefab)
        {
            ZDO z = RecordAtSpot(prefab);
            if (z == null)
            {
                ModLog.Verbose("PersistTestHooks.RememberSavedHealth: returns no record");
                return "no record";
            }
            // NaN stands for a record with no health value. It prints as not damaged and makes
            // SavedHealthSame report "nothing remembered".
            _health = z.GetFloat(ZDOVars.s_health, float.NaN);
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            WearNTear wnt = pf != null ? pf.GetComponent<WearNTear>() : null;
            // The result is "damaged" only when the prefab has a WearNTear and the saved health is
            // below its full health.
            string s = "health " + _health.ToString("0.0")
                + (wnt != null && !float.IsNaN(_health) && _health < wnt.m_health ? " (damaged, full " + wnt.m_health.ToString("0") + ")" : " (not damaged)");
            ModLog.Info("PersistTestHooks: " + prefab + " " + s);
            return s;
        }

        /// <summary>
        /// Whether the record of a prefab close to where it was last standing carries the health that was remembered.
        /// </summary>
        [TestHook("GunPowdered.savedHealthSame")]
        private static string SavedHealthSame(string prefab)
        {
            ZDO z = RecordAtSpot(prefab);
            float now = z != null ? z.GetFloat(ZDOVars.s_health, float.NaN) : float.NaN;
            // The check for a missing remembered value comes first, then the record. A tolerance
            // of 0.1 treats 120.0 against 120.05 as the same, but not 119.8. A NaN now-value fails
            // the comparison and is reported as bad.
            string result = float.IsNaN(_health) ? "bad: nothing remembered" : z == null ? "bad: no record any more"
                : Mathf.Abs(now - _health) <= 0.1f ? "same health " + now.ToString("0.0") : "bad: health " + now.ToString("0.0") + ", was " + _health.ToString("0.0");
            ModLog.Info("PersistTestHooks: " + prefab + " " + result);
            return result;
        }

        /// <summary>
        /// Lets go of what was remembered.
        /// </summary>
        internal static void Forget() { _spot = null; _health = float.NaN; }

        private static Vector3? _spot;

        private static float _health = float.NaN;
    }
}
