/*
 * Spawns named effect prefabs at a world point for three cannon moments: fuse, muzzle and impact.
 * Each public method bumps its own counter, picks a rotation, and hands a fixed name list to Play.
 * Play looks up every name in ZNetScene, instantiates each prefab it finds, and returns how many
 * it spawned. Names that cannot be found are skipped and warned about only once, through a set
 * that all three lists share. With no ZNetScene nothing spawns and 0 comes back, but the counter
 * has already gone up.
 */
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Cannon.Infrastructure
{
    internal static class CannonEffects
    {
        /// <summary>
        /// These count calls, not successful plays, because they are incremented before Play runs.
        /// They still rise when the scene is missing or every name is unknown.
        /// </summary>
        internal static int FuseCount { get; private set; }
        internal static int MuzzleCount { get; private set; }
        internal static int ImpactCount { get; private set; }

        internal static int PlayFuse(Vector3 at)
        {
            if (RuleLog.Due("CannonEffects.PlayFuse", 2d))
                ModLog.Every("CannonEffects.PlayFuse", 2d, $"CannonEffects.PlayFuse(at={RuleLog.Shown(at)})");

            FuseCount++;
            // LookRotation(Vector3.up) turns the prefab's forward axis to face world up.
            int played = Play(Fuse, at, Quaternion.LookRotation(Vector3.up));
            if (RuleLog.Due("CannonEffects.PlayFuse:32", 2d))
                ModLog.Every("CannonEffects.PlayFuse:32", 2d, $"CannonEffects.PlayFuse: returns {played} (line 32)");
            return played;
        }

        internal static int PlayMuzzle(Vector3 at, Vector3 forward)
        {
            if (RuleLog.Due("CannonEffects.PlayMuzzle", 2d))
                ModLog.Every("CannonEffects.PlayMuzzle", 2d, $"CannonEffects.PlayMuzzle(at={RuleLog.Shown(at)}, forward={RuleLog.Shown(forward)})");

            MuzzleCount++;
            // The muzzle effects face along the barrel's axis.
            int played = Play(Muzzle, at, Quaternion.LookRotation(forward.sqrMagnitude > 0f ? forward : Vector3.forward));
            if (RuleLog.Due("CannonEffects.PlayMuzzle:40", 2d))
                ModLog.Every("CannonEffects.PlayMuzzle:40", 2d, $"CannonEffects.PlayMuzzle: returns {played} (line 40)");
            return played;
        }

        internal static int PlayImpact(Vector3 at, Vector3 normal)
        {
            if (RuleLog.Due("CannonEffects.PlayImpact", 2d))
                ModLog.Every("CannonEffects.PlayImpact", 2d, $"CannonEffects.PlayImpact(at={RuleLog.Shown(at)}, normal={RuleLog.Shown(normal)})");

            ImpactCount++;
            // The impact faces along the surface normal, and a zero normal falls back to world up.
            int played = Play(Impact, at, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
            if (RuleLog.Due("CannonEffects.PlayImpact:48", 2d))
                ModLog.Every("CannonEffects.PlayImpact:48", 2d, $"CannonEffects.PlayImpact: returns {played} (line 48)");
            return played;
        }

        // Each name is looked up, and refusals are logged once apiece for the
        // session.
        private static int Play(string[] names, Vector3 at, Quaternion rotation)
        {
            // This returns before any name is tried, so no names are added to Refused while the
            // scene is absent.
            if (ZNetScene.instance == null)
            {
                if (RuleLog.Due("CannonEffects.Play:53", 2d))
                    ModLog.Every("CannonEffects.Play:53", 2d, "CannonEffects.Play: returns 0 because ZNetScene.instance == null (line 53)");
                return 0;
            }

            // This counts only prefabs that were found and spawned. With one of three names
            // missing, the result is 2.
            int played = 0;
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    // HashSet.Add returns false for a name already present, so each missing name
                    // is warned about once. The set is static and nothing here clears it.
                    if (Refused.Add(name))
                        ModLog.Warn($"CannonEffects: effect {name} not found, left out");
                    if (RuleLog.Due("CannonEffects.Play:61", 2d))
                        ModLog.Every("CannonEffects.Play:61", 2d, "CannonEffects.Play: skips to the next item (continue) (line 61)");
                    continue;
                }

                // The instances get no parent, and nothing here keeps or destroys them.
                Object.Instantiate(prefab, at, rotation);
                played++;
            }
            if (RuleLog.Due("CannonEffects.Play:66", 2d))
                ModLog.Every("CannonEffects.Play:66", 2d, $"CannonEffects.Play: returns {played} (line 66)");
            return played;
        }

        /// <summary>
        /// Names are spawned in array order, and each name that is found yields exactly one
        /// instance.
        /// </summary>
        private static readonly string[] Fuse = { "vfx_torch_hit", "vfx_RockHit", "sfx_FireAddFuel" };

        private static readonly string[] Muzzle = { "fx_turret_fire", "vfx_arbalest_fire", "sfx_arbalest_fire" };

        private static readonly string[] Impact = { "vfx_HitSparks", "vfx_sledge_iron_hit", "sfx_sledge_iron_hit" };

        /// <summary>
        /// One set serves all three lists, so a name is warned about only once even if it appeared
        /// in two lists.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Refused = new System.Collections.Generic.HashSet<string>();
    }
}
