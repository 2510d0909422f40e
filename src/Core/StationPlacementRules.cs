/*
 * Pure geometry and pairing checks for placing pieces at a crafting station: whether a point is
 * within range of it, whether a point rests on its top, which pieces may snap to which, and where
 * the middles of its sides lie. Each check takes plain floats or strings, so the caller must give
 * positions and bounds in one shared frame. Each traces its inputs and result through RuleLog.
 */
namespace GunPowdered.Core
{
    internal static class StationPlacementRules
    {
        /// <summary>
        /// All three tolerances are in the same units as the bounds. EdgeMargin shrinks the box on
        /// every side, GroundTolerance is the lowest y that still counts, and AboveTopTolerance is
        /// how far above the top a point may be.
        /// </summary>
        internal const float GroundTolerance = 0.1f;
        internal const float AboveTopTolerance = 0.5f;
        internal const float EdgeMargin = 0.05f;

        internal static bool InRange(float dx, float dy, float dz, float range)
        {
            // Compares squared lengths, so no square root is needed. The sign of range does not
            // matter because it is squared.
            bool result = dx * dx + dy * dy + dz * dz <= range * range;
            if (RuleLog.Due("StationPlacementRules.InRange", 2.0))
            {
                RuleLog.Every("StationPlacementRules.InRange", 2.0, System.String.Format("StationPlacementRules.InRange({0:0.00}, {1:0.00}, {2:0.00}, {3}): returns {4}", dx, dy, dz, range, result));
            }
            return result;
        }

        internal static bool IsOnStation(float x, float y, float z, float minX, float maxX, float minZ, float maxZ, float topY)
        {
            // Example with x bounds 0..2: x must lie strictly between 0.05 and 1.95. A point
            // exactly on the margin is outside.
            bool inside = x > minX + EdgeMargin && x < maxX - EdgeMargin && z > minZ + EdgeMargin && z < maxZ - EdgeMargin;
            bool result = inside && y > GroundTolerance && y <= topY + AboveTopTolerance;
            if (RuleLog.Due("StationPlacementRules.IsOnStation", 2.0))
            {
                RuleLog.Every("StationPlacementRules.IsOnStation", 2.0, System.String.Format("StationPlacementRules.IsOnStation(({0:0.00}, {1:0.00}, {2:0.00}) in x {3:0.00}..{4:0.00}, z {5:0.00}..{6:0.00}, top {7:0.00}): inside {8}, returns {9}", x, y, z, minX, maxX, minZ, maxZ, topY, inside, result));
            }
            return result;
        }

        internal static bool SnapAllowed(string ghostExtensionOf, string targetStation, string targetExtensionOf)
        {
            bool result;
            // A target that is itself an extension never accepts a snap. A station accepts only
            // ghosts that extend that same station. A plain piece accepts only ghosts that are not
            // extensions.
            if (targetExtensionOf != null) result = false;
            else if (targetStation != null) result = ghostExtensionOf == targetStation;
            else result = ghostExtensionOf == null;
            if (RuleLog.Due("StationPlacementRules.SnapAllowed", 2.0))
            {
                RuleLog.Every("StationPlacementRules.SnapAllowed", 2.0, System.String.Format("StationPlacementRules.SnapAllowed(ghost of {0}, station {1}, extension of {2}): returns {3}", ghostExtensionOf ?? "-", targetStation ?? "-", targetExtensionOf ?? "-", result));
            }
            return result;
        }

        internal static float[] SideSnapPoints(float minX, float maxX, float minZ, float maxZ)
        {
            float midX = (minX + maxX) / 2f;
            float midZ = (minZ + maxZ) / 2f;
            // Flat (x, z) pairs: min-x side, max-x side, min-z side, max-z side. For x 0..2 and z
            // 0..4 this gives {0,2, 2,2, 1,0, 1,4}.
            var points = new float[] { minX, midZ, maxX, midZ, midX, minZ, midX, maxZ };
            if (RuleLog.Due("StationPlacementRules.SideSnapPoints", 2.0))
            {
                RuleLog.Every("StationPlacementRules.SideSnapPoints", 2.0, System.String.Format("StationPlacementRules.SideSnapPoints(x {0:0.00}..{1:0.00}, z {2:0.00}..{3:0.00}): returns 4 side middles", minX, maxX, minZ, maxZ));
            }
            return points;
        }
    }
}
