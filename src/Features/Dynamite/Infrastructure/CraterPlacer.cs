using GunPowdered.Features.Dynamite.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Dynamite.Infrastructure
{
    // Places the crater prefab under the blast: CraterRules picks the top of
    // the hole from the blast height and the ground height, and the prefab is
    // sunk slightly below that top.
    internal static class CraterPlacer
    {
        /// <summary>
        /// The prefab goes this far below the top CraterRules gives. For example, a top of 10
        /// places it at 9.85.
        /// </summary>
        private const float Sink = 0.15f;

        // The blast spot itself is the query origin for the ground height.
        internal static bool Place(GameObject crater, Vector3 at, float depth, string what)
        {
            // No prefab means no hole, with a warning.
            if (crater == null)
            {
                ModLog.Warn("CraterPlacer: " + what + " has no crater prefab - no hole at " + at.ToString("F1"));
                return false;
            }
            float ground;
            // Without a ZoneSystem or a ground hit, the height is NaN, and CraterRules decides
            // what that means.
            float height = ZoneSystem.instance != null
                           && ZoneSystem.instance.GetGroundHeight(at, out ground)
                ? ground
                : float.NaN;
            float top = CraterRules.Top(at.y, height, depth);
            if (float.IsNaN(top))
            {
                ModLog.Decision("blast hole", "none", what + " at " + at.ToString("F1")
                                + ", ground " + (float.IsNaN(height) ? "<none>" : height.ToString("F1")) + " m, "
                                + (at.y - height).ToString("F1") + " m below the blast, depth "
                                + depth.ToString("F1") + " m - out of reach");
                return false;
            }
            // Only the height comes from the rules; x and z are the blast's own, with no rotation.
            Object.Instantiate(crater, new Vector3(at.x, top - Sink, at.z),
                               Quaternion.identity);
            ModLog.Decision("blast hole", "dug", what + " at " + at.ToString("F1") + ", ground "
                            + height.ToString("F1") + " m, hole from " + top.ToString("F1")
                            + " m, " + depth.ToString("F1") + " m deep");
            return true;
        }
    }
}
