/*
 * Adds Sulfur to a creature's loot after the game's CharacterDrop.GenerateDropList has built it,
 * as a Harmony postfix that edits the returned list in place. The creature's prefab name is mapped
 * by SourceOf to a SulfurSource, and any other name leaves the list alone. A roll against the
 * chance from SulfurRules.KillChance decides whether anything drops. On success, the SulfurStone
 * prefab is appended with an amount from SulfurRules.Amount. Any exception is caught and logged,
 * so the game keeps whatever list it had built.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Sulfur.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches
{
    /// <summary>
    /// Adds Sulfur to a Blob's, Oozer's or Writhan's drop list.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class SulfurDropPatch
    {
        // Prefab names of the creatures that can drop Sulfur.
        private const string BlobPrefab = "Blob";
        /// <summary>
        /// The Oozer is matched by the prefab name BlobElite, not by the name it is shown under.
        /// </summary>
        private const string OozerPrefab = "BlobElite";
        private const string WrithanPrefab = "Writhan";

        /// <summary>Rolls for Sulfur and adds it to the drop list of a creature that carries it.</summary>
        private static void Postfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                // Returns before touching anything when the feature is off or either argument is
                // null, so the game's list goes out unchanged.
                if (!ModSettings.FeatureOn(ModSettings.EnableSulfur) || __result == null || __instance == null) { if (RuleLog.Due("SulfurDropPatch.Postfix:28", 2d)) ModLog.Every("SulfurDropPatch.Postfix:28", 2d, "SulfurDropPatch.Postfix: returns because !ModSettings.FeatureOn(ModSettings.EnableSulfur) || __result == null || __instance == null (line 28)"); return; }

                SulfurSource? source = SourceOf(Utils.GetPrefabName(__instance.gameObject));
                if (!source.HasValue) { if (RuleLog.Due("SulfurDropPatch.Postfix:30", 2d)) ModLog.Every("SulfurDropPatch.Postfix:30", 2d, "SulfurDropPatch.Postfix: returns because source == null (line 30)"); return; }

                // Both chance settings are passed, and SulfurRules picks the one that fits the
                // source.
                double chance = SulfurRules.KillChance(source.Value,
                    ModSettings.KillSulfurChance.Value, ModSettings.WrithanSulfurChance.Value);
                // UnityEngine.Random.value is drawn from 0 to 1 each call; a failed roll only logs
                // and adds nothing.
                if (!Roll.Chance(chance, UnityEngine.Random.value))
                {
                    ModLog.Decision("sulfur drop", "none", Utils.GetPrefabName(__instance.gameObject) + ", chance " + chance);
                    return;
                }

                // Guards against a missing ZNetScene instance; without a prefab there is nothing
                // to put in a GameObject entry, so the kill drops no Sulfur.
                GameObject sulfurPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("SulfurStone") : null;
                if (sulfurPrefab == null)
                {
                    ModLog.Warn("SulfurDropPatch: the Sulfur prefab was not found");
                    return;
                }

                // A generator is passed rather than one number, so the amount rule can draw as
                // many random values as it needs.
                int amount = SulfurRules.Amount(source.Value, () => UnityEngine.Random.value);
                // Appends to the list the game returned, so the creature's own drops stay and
                // Sulfur is added alongside them.
                __result.Add(new KeyValuePair<GameObject, int>(sulfurPrefab, amount));
                ModLog.Decision("sulfur drop", amount + " Sulfur", source.Value + " killed");
            }
            catch (System.NullReferenceException e) { ModLog.Warn("SulfurDropPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
            catch (MissingReferenceException e) { ModLog.Warn("SulfurDropPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
            catch (System.Exception e) { ModLog.Warn("SulfurDropPatch: " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
        }

        /// <summary>
        /// Maps a prefab name to the creature whose chance table applies, or null when the drop list
        /// is some other creature's.
        /// </summary>
        internal static SulfurSource? SourceOf(string prefabName)
        {
            if (RuleLog.Due("SulfurDropPatch.SourceOf", 2d)) ModLog.Every("SulfurDropPatch.SourceOf", 2d, "SulfurDropPatch.SourceOf(prefabName=" + RuleLog.Shown(prefabName) + ")");
            // Names are compared exactly and case-sensitively; any other creature yields null.
            if (prefabName == BlobPrefab) return SulfurSource.Blob;
            if (prefabName == OozerPrefab) { if (RuleLog.Due("SulfurDropPatch.SourceOf:64", 2d)) ModLog.Every("SulfurDropPatch.SourceOf:64", 2d, "SulfurDropPatch.SourceOf: returns " + SulfurSource.Oozer + " because prefabName == OozerPrefab (line 64)"); return SulfurSource.Oozer; }
            if (prefabName == WrithanPrefab) { if (RuleLog.Due("SulfurDropPatch.SourceOf:65", 2d)) ModLog.Every("SulfurDropPatch.SourceOf:65", 2d, "SulfurDropPatch.SourceOf: returns " + SulfurSource.Writhan + " because prefabName == WrithanPrefab (line 65)"); return SulfurSource.Writhan; }
            if (RuleLog.Due("SulfurDropPatch.SourceOf:66", 2d)) ModLog.Every("SulfurDropPatch.SourceOf:66", 2d, "SulfurDropPatch.SourceOf: returns null (line 66)");
            return null;
        }
    }
}
