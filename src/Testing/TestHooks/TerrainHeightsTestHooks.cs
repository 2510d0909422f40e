/*
 * Mark fills the static Marked map from grid samples around the player, and Same reads the same
 * keys back. Same therefore needs a prior Mark, and each Mark replaces the earlier set. Keys are
 * world x and z rounded to whole metres, so the re-read hits the same positions even if the player
 * has moved since.
 */
using System.Collections.Generic;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Checks that the terrain keeps its shape. "terrainHeightsMark" records the ground height on a
/// 4-metre grid within 100 metres of the player and counts the points that are not loaded;
/// "terrainHeightsSame" reads the same points again and reports how many moved and by how much.
/// </summary>
internal static class TerrainHeightsTestHooks
{
    private const float Radius = 100f;
    private const float Step = 4f;
    /// <summary>
    /// Height change, in metres, above which a point counts as moved.
    /// </summary>
    private const float Tolerance = 0.05f;

    private static readonly Dictionary<Vector2Int, float> Marked = new();

    [TestHook("GunPowdered.terrainHeightsMark")]
    private static string Mark()
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"TerrainHeightsTestHooks.{nameof(Mark)}()");
        }
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"TerrainHeightsTestHooks.{nameof(Mark)}: returns \"no player\" because p == null (line 26)");
            }
            return "no player";
        }
        Marked.Clear();
        Vector3 centre = p.transform.position;
        int notLoaded = 0;
        // -100 to 100 in steps of 4 gives 51 values per axis. The disc test below drops the
        // corners, leaving the points within 100 m of the centre.
        for (float dx = -Radius; dx <= Radius; dx += Step)
        {
            for (float dz = -Radius; dz <= Radius; dz += Step)
            {
                if (dx * dx + dz * dz > Radius * Radius)
                {
                    continue;
                }
                // Rounded to whole metres, so nearby sample points can share a key; the later
                // height then overwrites the earlier one in Marked.
                Vector2Int sample = new(Mathf.RoundToInt(centre.x + dx), Mathf.RoundToInt(centre.z + dz));
                if (Heightmap.GetHeight(new Vector3(sample.x, 0f, sample.y), out float height))
                {
                    Marked[sample] = height;
                }
                else
                {
                    // Points not loaded are not stored, so Same never checks them; this count is
                    // only reported.
                    notLoaded++;
                }
            }
        }
        string result = $"marked {Marked.Count} ground heights within {Radius:0} m of ({centre.x:0}, {centre.z:0}), {notLoaded} not loaded";
        ModLog.Info("TerrainHeights: " + result);
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"TerrainHeightsTestHooks.{nameof(Mark)}: returns " + result + " (line 40)");
        }
        return result;
    }

    [TestHook("GunPowdered.terrainHeightsSame")]
    private static string Same()
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"TerrainHeightsTestHooks.{nameof(Same)}()");
        }
        if (Marked.Count == 0)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"TerrainHeightsTestHooks.{nameof(Same)}: returns \"nothing marked\" because Marked.Count == 0 (line 52)");
            }
            return "nothing marked";
        }
        int moved = 0;
        int notLoaded = 0;
        float worstChange = 0f;
        Vector2Int worstAt = default;
        float worstWas = 0f;
        float worstNow = 0f;
        foreach (KeyValuePair<Vector2Int, float> sample in Marked)
        {
            bool loaded = Heightmap.GetHeight(new Vector3(sample.Key.x, 0f, sample.Key.y), out float now);
            // A point that is no longer loaded gets change 0, so it is counted in notLoaded rather
            // than in moved.
            float change = loaded ? Mathf.Abs(now - sample.Value) : 0f;
            if (!loaded)
            {
                notLoaded++;
            }
            if (change > Tolerance)
            {
                moved++;
            }
            // The worst point tracks the largest change even below Tolerance, so the "same" reply
            // still shows it.
            if (change > worstChange)
            {
                worstChange = change;
                worstAt = sample.Key;
                worstWas = sample.Value;
                worstNow = now;
            }
        }
        // "same" needs no moved point and no unloaded one, e.g. a largest change of 0.03 m with
        // all points loaded passes.
        string result = moved == 0 && notLoaded == 0
            ? $"same as marked ({Marked.Count} points, largest change {worstChange:0.000} m)"
            : $"DIFFERS: {moved} of {Marked.Count} points moved more than {Tolerance} m (largest {worstChange:0.00} m at ({worstAt.x}, {worstAt.y}): was {worstWas:0.00}, now {worstNow:0.00}), {notLoaded} not loaded";
        ModLog.Info("TerrainHeights: " + result);
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"TerrainHeightsTestHooks.{nameof(Same)}: returns " + result + " (line 68)");
        }
        return result;
    }
}
