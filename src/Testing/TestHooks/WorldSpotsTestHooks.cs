/*
 * A test hook that, for each fixed (kind, x, z) spot, scans every location instance in the zone
 * system for the one nearest in the horizontal plane. It then logs that location's prefab name and
 * distance, the generator's height at the spot, the lowest sampled height within 40 m, and the
 * biome. A spot counts as matched when the nearest location is within 20 m and its prefab name
 * contains the kind's expected text. The returned summary names the world and seed and gives the
 * matched count out of all spots; without a zone system or world generator it returns early with
 * just the world part.
 */
using System;
using BepInEx.Logging;
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>Throwaway check for fixed world spots: the nearest location to
    ///          each point, its distance, and the world generator's height at
    ///          the point and the lowest ground around it, plus the biome.</summary>
    internal static class WorldSpotsTestHooks
    {
        // Item1 is the kind of spot, looked for inside the nearest location's
        // prefab name; Item2 and Item3 the position's x and z.
        static readonly (string, float, float)[] Spots =
        {
            ("Bone pile dry",  -1398,    640),
            ("Bone pile dry",  -1538,    764),
            ("Bone pile dry",  -1288,   1209),
            ("Bone pile wet",  -2423,    -11),
            ("Bone pile wet",  -4427,  -1073),
            ("Bone pile wet",  -4613,  -1141),
            ("Bone pile wet",  -4718,  -1272),
            ("Bone pile wet",  -3839,    497),
            ("Bone pile wet",  -3827,    833),
            ("Bone pile wet",  -3520,    884),
            ("Bone pile wet",  -3506,    820),
            ("FireHole",       -3575,    971),
            ("FireHole",       -3573,    872),
            ("FireHole",       -3271,   -745),
            ("FireHole",       -4415,   -964),
            ("FireHole",       -4532,  -1176),
            ("FireHole",       -4632,  -1196),
            ("FireHole",       -4607,  -1281),
            ("FireHole",       -1538,  -2663),
            ("TrollCave",      -2169,  -2883),
            ("TrollCave",      -1913,  -3142),
            ("TrollCave",      -2172,  -3261),
            ("TrollCave",      -1657,  -3330),
            ("TrollCave",      -1157,  -4860),
            ("TrollCave",        133,  -3646),
            ("TrollCave",       1032,  -1145),
            ("TrollCave",       -261,   -827),
            ("Crypt",           -575,    323),
            ("Crypt",           -770,    117),
            ("Crypt",          -1090,    327),
            ("Hildir_crypt",    2299,   5374),
            ("Crypt",          -1015,     67),
            ("Crypt",          -1082,    -71),
            ("Crypt",          -1223,    118),
            ("Crypt",          -1410,    201),
            ("MountainCave",   -1216,    960),
            ("MountainCave",   -1408,    960),
            ("Hildir_cave",     -1344,    832),
            ("MountainCave",   -1344,    768),
            ("MountainCave",   -1408,   1216),
            ("MountainCave",   -1600,    768),
            ("MountainCave",   -1728,    896),
            ("MountainCave",   -1472,    384),
            ("Bat swamp",       2362,   2322),
            ("Bat swamp",       1911,  -4386),
            ("Bat swamp",       2580,  -4208),
        };

        /// <summary>The text expected in the nearest location's name for a spot
        ///          kind. Bone and Bat spots get "\0", which never appears, so
        ///          they are never counted as matched.</summary>
        static string Want(string kind) => kind.StartsWith("Bone") || kind.StartsWith("Bat") ? "\0" : kind;

        [TestHook("GunPowdered.surveySpots")]
        static string Survey()
        {
            ModLog.Verbose("WorldSpotsTestHooks.Survey()");
            // m_world is read by reflection as a static field of ZNet; if the field is missing or
            // null, the world name and seed show as "?".
            var world = AccessTools.Field(typeof(ZNet), "m_world")?.GetValue(null) as World;
            var look  = "world " + (world != null ? world.m_name : "?") + " seed " + (world != null ? world.m_seedName : "?");
            var zs    = ZoneSystem.instance;
            var wg    = WorldGenerator.instance;
            if (zs == null || wg == null)
            {
                var none = look + ": no zone system";
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("WorldSpotsTestHooks.Survey: returns " + none + " because zs == null || wg == null (line 47)");
                }
                return none;
            }
            // The location list is copied into a List once, so every spot scans the same snapshot.
            var locations = new System.Collections.Generic.List<ZoneSystem.LocationInstance>(zs.GetLocationList());
            var near      = 0;
            foreach (var (kind, x, z) in Spots)
            {
                var pos  = new Vector3(x, 0f, z);
                // best starts as a default LocationInstance, so with no locations its m_location
                // stays null, the name becomes "none", and bestD stays float.MaxValue, never
                // passing the 20 m test.
                var best  = new ZoneSystem.LocationInstance();
                var bestD = float.MaxValue;
                foreach (var inst in locations)
                {
                    // Only x and z are compared, so a location's height above or below the spot
                    // does not add to the distance.
                    var d = Vector2.Distance(new Vector2(inst.m_position.x, inst.m_position.z), new Vector2(x, z));
                    // Strict less-than keeps the first of equally near locations in list order.
                    if (d < bestD)
                    {
                        bestD = d;
                        best  = inst;
                    }
                }
                var name = best.m_location != null ? best.m_location.m_prefabName : "none";
                // Both conditions must hold; the expected text is searched case-insensitively
                // anywhere in the prefab name, so kind Crypt matches any prefab name containing
                // "crypt".
                if (bestD <= 20f && name.IndexOf(Want(kind), StringComparison.OrdinalIgnoreCase) >= 0) near++;

                // Lowest ground within a 40 m radius; GetHeight alone is just
                // the centre, which tells nothing about the slope there.
                float lo = float.MaxValue;
                // The grid runs from -40 to 40 in 4 m steps on each axis, which gives 21 values
                // per axis. Only points with dx*dx + dz*dz <= 1600 (radius 40 m) are queried, so
                // the grid's corners are skipped.
                for (var dx = -40f; dx <= 40f; dx += 4f)
                for (var dz = -40f; dz <= 40f; dz += 4f)
                    if (dx*dx + dz*dz <= 1600f)
                        lo = Mathf.Min(lo, wg.GetHeight(x + dx, z + dz));
                // Heights are printed with one decimal place, while the distance and position are
                // rounded to whole metres.
                ModLog.Info($"WorldSpots: {kind} ({x}, {z}): nearest location {name} at {best.m_position.ToString("0")} {bestD:0} m away, generator height {wg.GetHeight(x, z):0.0}, lowest within 40 m {lo:0.0}, biome {wg.GetBiome(pos)}");
            }
            // near counts only matched spots, while Spots.Length is the total, including kinds
            // that can never match.
            var result = $"{look}: {Spots.Length} spots, {near} with the expected location within 20 m (of {locations.Count} locations)";
            ModLog.Info($"WorldSpotsTestHooks.Survey: returns {result}");
            return result;
        }
    }
}
