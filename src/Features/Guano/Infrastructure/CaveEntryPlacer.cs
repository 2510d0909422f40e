using System.Collections;
using System.Collections.Generic;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Guano.Domain;
using GunPowdered.Integrations.Valheim;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Guano.Infrastructure
{
    /// <summary>
    /// Guano in caves and crypts: the first time a player comes in from outside, the cave is
    /// claimed once through its CaveClaim (the owner decides), then guano heaps are placed on the
    /// floors around the spot the entrance leads to, spread over every floor by
    /// GuanoSpreadRules.FloorOrder.
    /// </summary>
    internal static class CaveEntryPlacer
    {
        /// <summary>Heaps placed in one cave.</summary>
        private const int PerCave = 3;
        /// <summary>How far around the arrival spot the floors are searched, and the grid step.</summary>
        private const float Reach = 16f, Step = 4f;
        /// <summary>The floors are searched this far below the arrival spot, one probe per level.</summary>
        private static readonly float[] Levels = { 0f, -6f, -12f };
        /// <summary>The time the interior gets to settle before the floors are searched.</summary>
        private const float SettleSeconds = 2f;

        /// <summary>Totals since the game started; they only grow.</summary>
        internal static class Stats
        {
            /// <summary>Heaps chosen for placement.</summary>
            internal static int Planned;
            /// <summary>Heaps that were placed.</summary>
            internal static int Placed;
            /// <summary>Caves whose placement ran.</summary>
            internal static int Filled;

            internal static string Text()
            {
                return "guano caves filled " + Filled + ", deposits planned " + Planned + ", placed " + Placed;
            }
        }

        /// <summary>
        /// Called after a successful teleport. Returns whether a claim was asked for: only the
        /// local player coming in from outside, with guano on, asks, once per cave.
        /// </summary>
        internal static bool OnEntered(Player player, Location loc, Vector3 targetPoint, bool cameFromOutside)
        {
            if (player == null || player != Player.m_localPlayer || !cameFromOutside || loc == null
                || !ModSettings.FeatureOn(ModSettings.EnableGuano))
            {
                if (RuleLog.Due("CaveEntryPlacer.OnEntered:skip")) ModLog.Every("CaveEntryPlacer.OnEntered:skip", 2d, "CaveEntryPlacer.OnEntered: returns false - not the local player from outside, no location, or guano off");
                return false;
            }
            // The claim lives on the location's network object; CaveClaimPatch puts it there as
            // the location comes alive.
            ZNetView nv = loc.GetComponentInParent<ZNetView>();
            CaveClaim claim = nv != null && nv.IsValid() ? nv.GetComponent<CaveClaim>() : null;
            if (claim == null)
            {
                ModLog.Verbose("CaveEntryPlacer: " + loc.name + " has no valid network object with a CaveClaim - nothing placed");
                return false;
            }
            if (claim.Placed)
            {
                ModLog.Decision("cave guano", "nothing placed", loc.name + " was filled before");
                return false;
            }
            string name = loc.name;
            return claim.Request(granted =>
            {
                ModLog.Decision("cave guano", granted ? "fill" : "nothing placed", name + (granted ? " claimed" : " claimed by another peer"));
                if (granted) Plugin.Instance.StartCoroutine(Fill(name, targetPoint));
            });
        }

        private static IEnumerator Fill(string name, Vector3 arrival)
        {
            yield return new WaitForSeconds(SettleSeconds);
            try
            {
                // The floors within reach of the arrival spot, each probed at every level.
                var spots = new List<Vector3>();
                var heights = new List<double>();
                for (float x = -Reach; x <= Reach; x += Step)
                    for (float z = -Reach; z <= Reach; z += Step)
                        foreach (float dy in Levels)
                        {
                            if (!DepositSpawner.Floor(arrival + new Vector3(x, dy, z), out Vector3 floor)) continue;
                            // The same floor found from two levels counts once.
                            if (spots.Exists(s => (s - floor).sqrMagnitude < 1f)) continue;
                            spots.Add(floor);
                            heights.Add(floor.y);
                        }
                int seed = Mathf.RoundToInt(arrival.x) * 73856093 ^ Mathf.RoundToInt(arrival.z) * 19349663;
                var rng = new SeededRandom(seed);
                int[] order = GuanoSpreadRules.FloorOrder(heights, rng.NextDouble);
                int planned = Mathf.Min(PerCave, order.Length), placed = 0;
                for (int i = 0; i < planned; i++)
                {
                    int amount = GuanoDepositRules.GatherablesPerDeposit(CaveKind.Cave, rng.NextDouble);
                    if (DepositSpawner.Spawn("GP_GuanoDeposit", spots[order[i]], amount, seed + i) != null) placed++;
                }
                Stats.Planned += planned;
                Stats.Placed += placed;
                Stats.Filled++;
                ModLog.Decision("cave guano", placed + " of " + planned + " deposits placed", name + ", " + spots.Count + " floor spots found around " + arrival.ToString("0"));
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("CaveEntryPlacer: " + ex.GetType().Name + ": " + ex.Message + " - no guano placed in " + name + "\n" + ex.StackTrace);
            }
        }
    }
}
