/*
 * Reads the donor skin data once from a bundled text asset into static arrays, and builds a
 * spatial lookup of skinned points for finding bone weights. DonorFile parses lines of bone names
 * and weighted vertices into parallel arrays. SkinDonor stores points in world space, each with
 * its bone weights after remapping, in a grid of 0.15-unit cells, and answers nearest-point
 * queries. Blend mixes a found body weight with a root bone and returns the four strongest
 * influences, normalised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Bootstrap;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

/// <summary>The Asksvin's donor skin, read once from the <c>AsksvinSkinDonor</c> text asset in the
///   plugin bundle. A <c>bones</c> line lists the bone names. Every other line holds a vertex
///   position followed by four bone index and weight pairs.</summary>
internal static class DonorFile
{
    internal const string AssetName = "AsksvinSkinDonor";

    /// <summary>
    /// Points and Weights are parallel: entry i of each belongs to the same vertex. Bones can be
    /// set even when the load fails because no vertices were read.
    /// </summary>
    internal static string[] Bones;
    internal static Vector3[] Points;
    internal static BoneWeight[] Weights;

    private static bool _tried;

    internal static bool Load()
    {
        // The load runs at most once. Later calls report the first result through Points != null,
        // so a failed load is never retried.
        if (_tried) return Points != null;
        _tried = true;
        TextAsset asset = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<TextAsset>(AssetName) : null;
        if (asset == null) { ModLog.Warn("AsksvinHarness: no AsksvinSkinDonor in the bundle"); return false; }
        var pts = new List<Vector3>();
        var ws = new List<BoneWeight>();
        var inv = CultureInfo.InvariantCulture;
        // Splitting only on '\n' leaves a trailing '\r' on Windows line endings, and Trim removes
        // it.
        foreach (string raw in asset.text.Split(new char[] { '\n' }))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] f = line.Split(new char[] { ' ' });
            if (f[0] == "bones") { Bones = new string[f.Length - 1]; Array.Copy(f, 1, Bones, 0, Bones.Length); continue; }
            // A vertex line needs 11 fields: three coordinates and four index/weight pairs.
            // Shorter lines are skipped, and extra fields are ignored.
            if (f.Length < 11) continue;
            pts.Add(new Vector3(float.Parse(f[0], inv), float.Parse(f[1], inv), float.Parse(f[2], inv)));
            ws.Add(new BoneWeight
            {
                boneIndex0 = int.Parse(f[3], inv), weight0 = float.Parse(f[4], inv),
                boneIndex1 = int.Parse(f[5], inv), weight1 = float.Parse(f[6], inv),
                boneIndex2 = int.Parse(f[7], inv), weight2 = float.Parse(f[8], inv),
                boneIndex3 = int.Parse(f[9], inv), weight3 = float.Parse(f[10], inv)
            });
        }
        // Success needs both a bones line and at least one vertex line.
        if (Bones == null || pts.Count == 0) return false;
        Points = pts.ToArray();
        Weights = ws.ToArray();
        ModLog.Info("AsksvinHarness: skin donor file " + Points.Length + " vertices, " + Bones.Length + " bones");
        return true;
    }
}

/// <summary>The body donor: skinned points on a spatial grid with their bone weights (bone
///   indices remapped on add), looked up by nearest point. Blend mixes a body weight with the
///   root bone by the given share.</summary>
internal sealed class SkinDonor
{
    private readonly List<Vector3> _points = new List<Vector3>();
    private readonly List<BoneWeight> _weights = new List<BoneWeight>();
    /// <summary>
    /// Maps a grid cell to the indices of the points inside it.
    /// </summary>
    private readonly Dictionary<Vector3Int, List<int>> _grid = new Dictionary<Vector3Int, List<int>>();
    private const float Cell = 0.15f;

    private static Vector3Int Key(Vector3 p)
    {
        // FloorToInt keeps negative coordinates in their own cells. For example, x = -0.01 falls
        // in cell -1 and x = 0.31 in cell 2.
        return new Vector3Int(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell), Mathf.FloorToInt(p.z / Cell));
    }

    /// <summary>
    /// map translates this mesh's bone indices to the target skeleton's indices. If the weight and
    /// vertex counts differ, nothing is added.
    /// </summary>
    internal void Add(Vector3[] vertices, BoneWeight[] weights, int[] map, Matrix4x4 toWorld)
    {
        if (vertices == null || weights == null || weights.Length != vertices.Length) return;
        for (int i = 0; i < vertices.Length; i++)
        {
            BoneWeight w = weights[i];
            w.boneIndex0 = map[w.boneIndex0];
            w.boneIndex1 = map[w.boneIndex1];
            w.boneIndex2 = map[w.boneIndex2];
            w.boneIndex3 = map[w.boneIndex3];
            Vector3 p = toWorld.MultiplyPoint3x4(vertices[i]);
            _points.Add(p);
            _weights.Add(w);
            List<int> list;
            Vector3Int k = Key(p);
            if (!_grid.TryGetValue(k, out list)) _grid[k] = list = new List<int>();
            // The grid stores the index the point just received in _points.
            list.Add(_points.Count - 1);
        }
    }

    internal bool Nearest(Vector3 p, out BoneWeight weight, out float distance)
    {
        weight = new BoneWeight();
        distance = float.MaxValue;
        int best = -1;
        Vector3Int k = Key(p);
        // Searches cubes of (2r+1)^3 cells around the query cell, growing r up to 4. It stops at
        // the first radius that holds any point, so points more than four cells away are never
        // found.
        for (int r = 1; r <= 4 && best < 0; r++)
        {
            for (int x = -r; x <= r; x++)
                for (int y = -r; y <= r; y++)
                    for (int z = -r; z <= r; z++)
                    {
                        List<int> list;
                        if (!_grid.TryGetValue(new Vector3Int(k.x + x, k.y + y, k.z + z), out list)) continue;
                        foreach (int i in list)
                        {
                            // Squared distances are compared, and the square root is taken once
                            // for the winner.
                            float d = (_points[i] - p).sqrMagnitude;
                            if (d < distance) { distance = d; best = i; }
                        }
                    }
        }
        if (best < 0) return false;
        distance = Mathf.Sqrt(distance);
        weight = _weights[best];
        return true;
    }

    internal static BoneWeight Blend(BoneWeight body, float share, int root)
    {
        int[] index = { body.boneIndex0, body.boneIndex1, body.boneIndex2, body.boneIndex3, root };
        // Body weights are scaled by share and the root gets the rest. With share 0.5, body
        // weights bone2 0.6 and bone5 0.4, and root 0, the slots become 0.3, 0.2, 0, 0, 0.5.
        float[] weight = { body.weight0 * share, body.weight1 * share, body.weight2 * share,
            body.weight3 * share, 1f - share };
        // Duplicate bone indices are merged into the earlier slot, so a bone counts once.
        for (int i = 0; i < 5; i++)
            for (int j = i + 1; j < 5; j++)
                if (index[j] == index[i] && weight[j] > 0f)
                {
                    weight[i] += weight[j];
                    weight[j] = 0f;
                }
        // Sorting ascending and then reversing puts the heaviest first. The fifth slot is dropped;
        // in the example above the result is root 0.5, bone2 0.3, bone5 0.2.
        Array.Sort(weight, index);
        Array.Reverse(weight);
        Array.Reverse(index);
        float sum = weight[0] + weight[1] + weight[2] + weight[3];
        // If no weight is left, the vertex is bound wholly to the root.
        if (sum <= 0f) return new BoneWeight { boneIndex0 = root, weight0 = 1f };
        return new BoneWeight
        {
            boneIndex0 = index[0], weight0 = weight[0] / sum,
            boneIndex1 = index[1], weight1 = weight[1] / sum,
            boneIndex2 = index[2], weight2 = weight[2] / sum,
            boneIndex3 = index[3], weight3 = weight[3] / sum
        };
    }
}
