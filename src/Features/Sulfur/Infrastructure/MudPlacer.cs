/*
 * Places sulfurous mud deposits in two modes, each drawing from one seeded generator per call.
 * AroundGeyser gives each requested deposit up to eight random ring points between 3 and 8 m and
 * spawns it at the first point that has a floor. NearPile counts the call, then hands off to
 * PlaceInWater. PlaceInWater scans fixed rings between 3 and 15 m, keeps only floor points under
 * the water surface, and draws from that list while keeping deposits at least 2 m apart. Both
 * modes return how many spawns succeeded, which can be fewer than the configured count.
 */
using System.Collections.Generic;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Sulfur.Domain;
using GunPowdered.Integrations.Valheim;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Sulfur.Infrastructure
{
    /// <summary>
    /// Where the mud goes. Around a geyser, points on a ring each look for a floor and get
    /// a deposit. Near a draugr pile, mud only goes where the floor is under water - the water
    /// level is read from Floating and the sea level, whichever is higher.
    /// </summary>
    internal static class MudPlacer
    {
        /// <summary>
        /// Ring radii in metres: geysers use 3 to 8 and piles 3 to 15. For piles the range is
        /// stepped through in PlaceInWater rather than sampled at random.
        /// </summary>
        private const float GeyserMin = 3f, GeyserMax = 8f, PileMin = 3f, PileMax = 15f;
        /// <summary>
        /// Random ring points tried for one geyser deposit before that deposit is given up.
        /// </summary>
        private const int Tries = 8;

        /// <summary>
        /// Counts every NearPile call and is incremented before placement, so piles that end up
        /// with no mud are still counted.
        /// </summary>
        internal static int PilesSeen { get; private set; }

        internal static int AroundGeyser(Vector3 centre, int seed)
        {
            if (RuleLog.Due("MudPlacer.AroundGeyser", 2d)) ModLog.Every("MudPlacer.AroundGeyser", 2d, "MudPlacer.AroundGeyser(centre=" + RuleLog.Shown(centre) + ", seed=" + RuleLog.Shown(seed) + ")");
            return Place(centre, seed, ModSettings.MudPerGeyser.Value, GeyserMin, GeyserMax, false);
        }

        internal static int NearPile(Vector3 centre, int seed)
        {
            if (RuleLog.Due("MudPlacer.NearPile", 2d)) ModLog.Every("MudPlacer.NearPile", 2d, "MudPlacer.NearPile(centre=" + RuleLog.Shown(centre) + ", seed=" + RuleLog.Shown(seed) + ")");
            PilesSeen++;
            int __result = Place(centre, seed, ModSettings.MudPerDraugrPile.Value, PileMin, PileMax, true);
            if (RuleLog.Due("MudPlacer.NearPile:34", 2d)) ModLog.Every("MudPlacer.NearPile:34", 2d, $"MudPlacer.NearPile: returns {__result} (line 34)");
            return __result;
        }

        // needWater = draugr pile: mud only goes on floor under water.
        private static int Place(Vector3 centre, int seed, int count, float minR, float maxR, bool needWater)
        {
            // The generator is built from the seed alone and passed down, so every draw below
            // comes from one stream in call order: ring points, picks and amounts. Changing the
            // number or order of draws changes every later result.
            SeededRandom rng = new SeededRandom(seed ^ 0x3C6EF372);

            // Piles take a separate path and return here, so the loop below only runs for geysers.
            if (needWater)
            {
                int underwater = PlaceInWater(centre, seed, count, minR, maxR, rng);
                if (RuleLog.Due("MudPlacer.Place:water", 2d)) ModLog.Every("MudPlacer.Place:water", 2d, "MudPlacer.Place: returns " + underwater + " (in water)");
                return underwater;
            }

            int placed = 0;
            for (int i = 0; i < count; i++)
            {
                // Each try draws a fresh ring point. A point with no floor moves on to the next
                // try, and after eight misses this deposit is skipped for good.
                for (int t = 0; t < Tries; t++)
                {
                    Vector3 p = DepositSpawner.OnRing(centre, minR, maxR, rng);
                    if (!DepositSpawner.Floor(p, out Vector3 floor))
                    { ModLog.Verbose("MudPlacer: no floor within 3 m above / 6 m below " + p.ToString("0.0") + " (centre " + centre.ToString("0.0") + ")"); if (RuleLog.Due("MudPlacer.Place:51", 2d)) ModLog.Every("MudPlacer.Place:51", 2d, "MudPlacer.Place: skips to the next item (continue) (line 51)"); continue; }
                    if (needWater && !UnderWater(floor))
                    { if (RuleLog.Due("MudPlacer.Place:53", 2d)) ModLog.Every("MudPlacer.Place:53", 2d, "MudPlacer.Place: skips to the next item (continue) because needWater && !UnderWater(floor) (line 53)"); continue; }

                    int amount = SulfurRules.Amount(SulfurSource.SulfurousMud, () => rng.NextDouble());
                    // The spawn seed is offset by the deposit index i, so deposits from one call
                    // get distinct seeds. A null from Spawn adds nothing to the count.
                    if (DepositSpawner.Spawn("GP_SulfurousMud", floor, amount, seed + i) != null) placed++;
                    if (RuleLog.Due("MudPlacer.Place:56", 2d)) ModLog.Every("MudPlacer.Place:56", 2d, "MudPlacer.Place: leaves the loop / case (break) (line 56)");
                    // The loop ends at the first point with a floor whether or not Spawn
                    // succeeded, so a failed spawn is not tried again at another point.
                    break;
                }
            }
            int __result = placed;
            if (RuleLog.Due("MudPlacer.Place:59", 2d)) ModLog.Every("MudPlacer.Place:59", 2d, $"MudPlacer.Place: returns {__result} (line 59)");
            return __result;
        }

        // Scan the rings once for floor points under water, pick among them at random, and
        // put no two deposits within 2 m of each other.
        private static int PlaceInWater(Vector3 centre, int seed, int count, float minR, float maxR, SeededRandom rng)
        {
            List<Vector3> wet = new List<Vector3>();
            int scanned = 0;
            // Rings are 1.5 m apart with 24 points each, one every 15 degrees. For a pile, 3 to 15
            // m gives nine rings (3, 4.5 ... 15) and 216 points. The 0.01 slack keeps the ring at
            // exactly maxR from being dropped by float rounding.
            for (float r = minR; r <= maxR + 0.01f; r += 1.5f)
                for (int d = 0; d < 24; d++)
                {
                    float a = d * (360f / 24f) * Mathf.Deg2Rad;
                    scanned++;
                    if (DepositSpawner.Floor(centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), out Vector3 floor)
                        && UnderWaterQuiet(floor)) wet.Add(floor);
                }
            int placed = 0;
            List<Vector3> used = new List<Vector3>();
            // Stops once count deposits are placed or no candidates remain. Each candidate is
            // removed from the list when drawn, so none is tried twice.
            for (int i = 0; i < count && wet.Count > 0; i++)
            {
                // The modulo keeps the index inside the list even if the product reaches
                // wet.Count.
                int pick = (int)(rng.NextDouble() * wet.Count) % wet.Count;
                Vector3 floor = wet[pick]; wet.RemoveAt(pick);
                bool tooClose = false;
                foreach (Vector3 u in used) if (Vector3.Distance(u, floor) < 2f) { tooClose = true; if (RuleLog.Due("MudPlacer.PlaceInWater:87", 2d)) ModLog.Every("MudPlacer.PlaceInWater:87", 2d, "MudPlacer.PlaceInWater: leaves the loop / case (break) because Vector3.Distance(u, floor) < 2f (line 87)"); break; }
                // A point within 2 m of a placed deposit is discarded and i is stepped back, so it
                // does not use up one of the count. The loop still ends, because every pass
                // shrinks wet.
                if (tooClose) { i--; if (RuleLog.Due("MudPlacer.PlaceInWater:88", 2d)) ModLog.Every("MudPlacer.PlaceInWater:88", 2d, "MudPlacer.PlaceInWater: skips to the next item (continue) because tooClose (line 88)"); continue; }
                int amount = SulfurRules.Amount(SulfurSource.SulfurousMud, () => rng.NextDouble());
                // Only successful spawns join used, so the 2 m spacing is measured against
                // deposits that exist.
                if (DepositSpawner.Spawn("GP_SulfurousMud", floor, amount, seed + i) != null) { placed++; used.Add(floor); }
            }
            ModLog.Verbose("MudPlacer: pile at " + centre.ToString("0.0") + ": " + scanned + " ring points scanned, " + (wet.Count + used.Count) + " under water left/used - PlaceInWater returns " + placed + " (of " + count + ")");
            { int __result = placed; if (RuleLog.Due("MudPlacer.PlaceInWater:93", 2d)) ModLog.Every("MudPlacer.PlaceInWater:93", 2d, $"MudPlacer.PlaceInWater: returns {__result} (line 93)"); return __result; }
        }

        /// <summary>
        /// Applies the same water test as UnderWater but writes no Verbose line, since the pile
        /// scan calls it for each of its 216 ring points.
        /// </summary>
        private static bool UnderWaterQuiet(Vector3 floor)
        {
            // Without a ZoneSystem the sea level is float.MinValue, so only the level from
            // Floating counts.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            bool __result = Mathf.Max(Floating.GetLiquidLevel(floor, 1f, LiquidType.Water), sea) > floor.y + 0.1f;
            if (RuleLog.Due("MudPlacer.UnderWaterQuiet", 2d)) ModLog.Every("MudPlacer.UnderWaterQuiet", 2d, "MudPlacer.UnderWaterQuiet(floor=" + floor.ToString("0.0") + "): returns " + __result + " (one ring point; the scan total is logged per pile)");
            return __result;
        }

        /// <summary>
        /// Applies the same test as UnderWaterQuiet and also logs the floor height and the water
        /// surface it compared.
        /// </summary>
        private static bool UnderWater(Vector3 floor)
        {
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            float surface = Mathf.Max(Floating.GetLiquidLevel(floor, 1f, LiquidType.Water), sea);
            // The higher of local water and sea level must stand more than 0.1 m above the floor.
            // With the sea at 30, a floor at 29.95 is not under water (30 > 30.05 fails), while a
            // floor at 29.8 is.
            bool under = surface > floor.y + 0.1f;
            ModLog.Verbose("MudPlacer: floor " + floor.ToString("0.0") + ", water surface " + surface.ToString("0.0") + " -> under water " + under);
            bool __result = under;
            if (RuleLog.Due("MudPlacer.UnderWater:112", 2d)) ModLog.Every("MudPlacer.UnderWater:112", 2d, $"MudPlacer.UnderWater: returns {__result} (line 112)");
            return __result;
        }
    }
}
