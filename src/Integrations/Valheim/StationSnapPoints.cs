using System;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    /// <summary>
    /// Side snap points and the no-clipping setting for the bundle-built station prefabs.
    /// </summary>
    internal static class StationSnapPoints
    {
        internal const string SnapTag = "snappoint";
        internal const string NamePrefix = "gp_snap_";
        private const string BundleModelChild = "gp_model";

        /// <summary>
        /// The order must match SideSnapPoints: pair i of its result, snap[i*2] and snap[i*2+1], is
        /// the x,z of Sides[i]. Reordering either one mislabels the points.
        /// </summary>
        private static readonly string[] Sides = { "left", "right", "back", "front" };

        /// <summary>
        /// Removes the existing snap points and adds four side snap points around the
        /// footprint. All of them are direct children of the prefab.
        /// </summary>
        internal static void Configure(GameObject prefab)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                ModLog.Warn("StationSnapPoints.Configure: no Piece on " +
                    (prefab != null ? prefab.name : "null") + " - no snap points");
                return;
            }
            // Walking backwards keeps the remaining indices valid while destroying.
            int removed = 0;
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                var child = prefab.transform.GetChild(i);
                // DestroyImmediate removes the old points within this call, before the new ones
                // are added.
                if (child.CompareTag(SnapTag)) { UnityEngine.Object.DestroyImmediate(child.gameObject); removed++; }
            }

            var footprint = Footprint(prefab);
            var snap = StationPlacementRules.SideSnapPoints(footprint.min.x, footprint.max.x,
                footprint.min.z, footprint.max.z);
            for (int i = 0; i < Sides.Length; i++)
            {
                var point = new GameObject(NamePrefix + Sides[i]);
                point.tag = SnapTag;
                point.layer = prefab.layer;
                // worldPositionStays false keeps localPosition relative to the root, the same
                // space Footprint returns.
                point.transform.SetParent(prefab.transform, false);
                // The points sit at the root's base height, y 0.
                point.transform.localPosition = new Vector3(snap[i * 2], 0.0f, snap[i * 2 + 1]);
                point.SetActive(false);
            }

            piece.m_noClipping = true;
            ModLog.Verbose($"StationSnapPoints.Configure({prefab.name}): {removed} placeholder snap point(s) removed, 4 side points on footprint x {footprint.min.x:0.00}..{footprint.max.x:0.00}, z {footprint.min.z:0.00}..{footprint.max.z:0.00}, no clipping");
        }

        /// <summary>
        /// Bounds, in the root's local space, of the enabled meshes under the model child
        /// (or under the root when there is no model child). Meshes named "fire" are skipped.
        /// </summary>
        internal static Bounds Footprint(GameObject root)
        {
            var result = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;
            // Corners are mapped into the root's local space, so the root's own rotation and scale
            // are factored out.
            var worldToRoot = root.transform.worldToLocalMatrix;
            var model = root.transform.Find(BundleModelChild);
            // includeInactive is true: meshes on inactive children count. Only disabled renderers
            // are skipped.
            foreach (var filter in (model != null ? model : root.transform).GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<Renderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled ||
                    filter.name == "fire")
                {
                    if (RuleLog.Due("StationSnapPoints.Footprint:56", 2f)) { ModLog.Every("StationSnapPoints.Footprint:56", 2f, "StationSnapPoints.Footprint: skips to the next item (continue) because mf.sharedMesh == null || r == null || !r.enabled || mf.name == \"fire\" (line 56)"); }
                    continue;
                }
                var meshBounds = filter.sharedMesh.bounds;
                var toRoot = worldToRoot * filter.transform.localToWorldMatrix;
                // All 8 corners are transformed because a rotated box is not axis-aligned. A 1 by
                // 1 mesh turned 45° about y spans about 1.41 in x.
                for (int corner = 0; corner < 8; corner++)
                {
                    var p = new Vector3(
                        (corner & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                        (corner & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                        (corner & 4) == 0 ? meshBounds.min.z : meshBounds.max.z);
                    var local = toRoot.MultiplyPoint3x4(p);
                    // Starting from the first corner, not the zero bounds, keeps the origin out. A
                    // mesh spanning x 2..3 gives 2..3, not 0..3.
                    if (first) { result = new Bounds(local, Vector3.zero); first = false; }
                    else result.Encapsulate(local);
                }
            }
            if (RuleLog.IsOn()) ModLog.Verbose($"StationSnapPoints.Footprint({root.name}): returns {result.min:0.00} .. {result.max:0.00}{(first ? " (no mesh)" : "")}");
            return result; // a meshless prefab yields the zero bounds
        }
    }
}
