/*
 * Enforces where stations may be placed by reading and writing Player's private placement fields
 * through Harmony references. CheckGhost turns a valid ghost that carries a BatchStationExtension
 * invalid when BatchStation.StandsOn reports a station under it. FilterSnap checks the snap pair
 * already chosen against StationPlacementRules.SnapAllowed through Allowed. If the pair is
 * refused, it searches the player's temporary snap-point lists for the closest allowed pair within
 * maxDistance. When none is found, it clears the snap.
 */
using System.Collections.Generic;
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    /// <summary>
    /// Keeps a station being built from standing on another station. A ghost that
    /// would stand on a station turns red. In snap mode, a forbidden snap pair is replaced
    /// by the nearest allowed pair. If no pair is allowed, there is no snap.
    /// Pieces without a <see cref="BatchStationExtension"/> are left alone.
    /// </summary>
    internal static class StationPlacement
    {
        /// <summary>
        /// These references bind to Player fields by name and are resolved once, when the class is
        /// first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// FilterSnap reads whatever points the ghost and target lists hold at the time it runs.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, List<Transform>> GhostPoints =
            AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints1");
        private static readonly AccessTools.FieldRef<Player, List<Transform>> TargetPoints =
            AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints2");
        /// <summary>
        /// FilterSnap treats a negative value as no pinned point.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> ManualPoint =
            AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
        /// <summary>
        /// Calls the private Player method directly, so the ghost's look changes together with its
        /// status.
        /// </summary>
        private static readonly System.Action<Player, bool> SetGhostValid =
            AccessTools.MethodDelegate<System.Action<Player, bool>>(
                AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

        // Marks a valid extension ghost that stands on a station as invalid.
        internal static void CheckGhost(Player player)
        {
            GameObject target = Ghost(player);
            // Only an active ghost that is still Valid is examined, so a ghost that is already
            // invalid stays as it is.
            if (target == null || !target.activeSelf || Status(player) != Player.PlacementStatus.Valid)
            {
                if (RuleLog.Due("StationPlacement.CheckGhost:none", 2f)) { ModLog.Every("StationPlacement.CheckGhost:none", 2f, "StationPlacement.CheckGhost: no ghost or not valid - returns"); }
                return;
            }
            var extension = target.GetComponent<BatchStationExtension>();
            if (extension == null)
            {
                if (RuleLog.Due("StationPlacement.CheckGhost:other", 2f)) { ModLog.Every("StationPlacement.CheckGhost:other", 2f, "StationPlacement.CheckGhost: not an extension - returns"); }
                return;
            }
            var standingOn = BatchStation.StandsOn(target.transform.position);
            if (standingOn == null)
            {
                if (RuleLog.Due("StationPlacement.CheckGhost:free", 2f)) { ModLog.Every("StationPlacement.CheckGhost:free", 2f, "StationPlacement.CheckGhost: on no station - returns"); }
                return;
            }
            // The status change blocks placement, and SetGhostValid(false) makes the ghost show as
            // invalid. Setting only one of them would leave the two out of step.
            Status(player) = Player.PlacementStatus.Invalid;
            SetGhostValid(player, false);
            if (RuleLog.Due("station-placement-on-top", 5f))
                ModLog.Every("station-placement-on-top", 5f,
                    $"StationPlacement: {target.name} would stand on {standingOn.StationKey} " +
                    $"at {standingOn.transform.position:0.0} - red (D-140)");
        }

        // Replaces a forbidden snap pair with the nearest allowed pair within maxDistance.
        // If the ghost is pinned to a manual snap point, only that point is tried.
        internal static void FilterSnap(Player player, Transform ghost, float maxDistance,
            ref Transform ghostSnap, ref Transform targetSnap, ref bool result)
        {
            // With no snap found, or no target point, there is nothing to filter.
            if (!result || targetSnap == null || ghost == null)
            {
                if (RuleLog.Due("StationPlacement.FilterSnap:none", 2f)) { ModLog.Every("StationPlacement.FilterSnap:none", 2f, "StationPlacement.FilterSnap: no snap - returns"); }
                return;
            }
            var extension = ghost.GetComponent<BatchStationExtension>();
            // A ghost without an extension passes null, and Allowed still asks the rules about it.
            string ghostOf = extension != null ? extension.Station : null;
            if (Allowed(ghostOf, targetSnap))
            {
                if (RuleLog.Due("StationPlacement.FilterSnap:ok", 2f)) { ModLog.Every("StationPlacement.FilterSnap:ok", 2f, "StationPlacement.FilterSnap: pair allowed - returns"); }
                return;
            }
            var ghostPoints = GhostPoints(player);
            var targetPoints = TargetPoints(player);
            int manual = ManualPoint(player);
            Transform bestGhost = null;
            Transform bestTarget = null;
            // Because the comparison is strict, the first pair found wins among pairs at equal
            // distance.
            float bestDistance = float.MaxValue;
            for (int i = 0; i < ghostPoints.Count; i++)
            {
                // A pinned manual point limits the search to that one ghost point, though every
                // target point is still tried.
                if (manual >= 0 && i != manual)
                {
                    if (RuleLog.Due("StationPlacement.FilterSnap:49", 2f)) { ModLog.Every("StationPlacement.FilterSnap:49", 2f, "StationPlacement.FilterSnap: skips to the next item (continue) because manual >= 0 && i != manual (line 49)"); }
                    continue;
                }
                foreach (var targetPoint in targetPoints)
                {
                    float distance = Vector3.Distance(ghostPoints[i].position, targetPoint.position);
                    // The distance limit is inclusive, so a pair exactly maxDistance apart still
                    // qualifies.
                    if (distance <= maxDistance && distance < bestDistance && Allowed(ghostOf, targetPoint))
                    {
                        bestDistance = distance;
                        bestGhost = ghostPoints[i];
                        bestTarget = targetPoint;
                    }
                }
            }
            // Both outputs are overwritten even when nothing qualifies. In that case both become
            // null and result becomes false, which removes the snap.
            ghostSnap = bestGhost;
            targetSnap = bestTarget;
            result = bestGhost != null;
            if (RuleLog.Due("StationPlacement.FilterSnap:redo", 2f))
                ModLog.Every("StationPlacement.FilterSnap:redo", 2f,
                    $"StationPlacement.FilterSnap({ghost.name}): forbidden pair replaced, {(result ? "snaps to " + bestTarget.parent.name : "no snap")}");
        }

        /// <summary>
        /// Whether a station of ghost type <paramref name="ghostOf"/> may snap to the snap point
        /// <paramref name="point"/>.
        /// </summary>
        private static bool Allowed(string ghostOf, Transform point)
        {
            // GetComponentInParent also searches the point's own object, so a point under a
            // station yields its StationKey and a point under an extension yields its Station.
            // Either may be null.
            var station = point.GetComponentInParent<BatchStation>();
            var extension = point.GetComponentInParent<BatchStationExtension>();
            bool allowed = StationPlacementRules.SnapAllowed(ghostOf, station != null ? station.StationKey : null,
                extension != null ? extension.Station : null);
            if (RuleLog.Due("StationPlacement.Allowed", 2f)) { ModLog.Every("StationPlacement.Allowed", 2f, $"StationPlacement.Allowed({ghostOf ?? "-"}, {point.name}): returns {allowed}"); }
            return allowed;
        }
    }
}
