using GunPowdered.Core;
using KydlCore.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Lists the game's own prefabs whose names match a pattern, so a pass can check that the names its recipes and its
    /// pack point at are still there instead of finding out when a recipe quietly refuses to be built.
    /// </summary>
    internal static class PrefabProbeTestHooks
    {
        /// <summary>
        /// The registered prefabs matching a pattern: their number, then each name.
        /// </summary>
        [TestHook("GunPowdered.prefabsLike")]
        private static string PrefabsLike(string pattern)
        {
            if (ZNetScene.instance == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("PrefabProbeTestHooks.PrefabsLike: returns \"no scene\" because ZNetScene.instance == null (line 16)");
                return "no scene";
            }
            // A null pattern becomes ".", which matches any non-empty name. The match is
            // unanchored and ignores case, so "wood" finds "Wood_Beam". A bad pattern throws, and
            // a match running past one second throws a timeout.
            Regex re = new Regex(pattern ?? ".", RegexOptions.IgnoreCase, System.TimeSpan.FromSeconds(1));
            List<string> found = new List<string>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go != null && re.IsMatch((go).name)) found.Add((go).name);
            }
            // Ordinal sorting keeps the list in the same order whatever the machine's culture.
            found.Sort(StringComparer.Ordinal);
            string result = found.Count + ": " + string.Join(", ", found.ToArray());
            ModLog.Info("PrefabProbeTestHooks: prefabs like '" + pattern + "' = " + result);
            return result;
        }
    }
}
