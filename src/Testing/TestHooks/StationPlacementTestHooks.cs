/*
 * Drives the game's build placement on the local player through Harmony field refs and private
 * methods invoked by reflection. buildSelect turns on free placement, refreshes the piece list and
 * selects a prefab, so the game creates its placement ghost. ghostAt then puts that ghost against
 * a target station, snaps it, tests clipping, sets the placement status and runs
 * StationPlacement.CheckGhost. buildDone turns free placement off again. movePiece shifts a piece
 * that is already placed. ghostAt therefore needs a buildSelect first, and buildDone closes the
 * sequence so the no-cost flag does not stay set.
 */
using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Core;
using GunPowdered.Integrations.Valheim;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

internal static class StationPlacementTestHooks
{
    /// <summary>
    /// These refs are bound once to private Player fields by name; reading or assigning through one
    /// acts on the given player's own field.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
    private static readonly AccessTools.FieldRef<Player, bool> NoCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly AccessTools.FieldRef<Player, List<Piece>> TempPieces = AccessTools.FieldRefAccess<Player, List<Piece>>("m_tempPieces");

    [TestHook("GunPowdered.buildSelect")]
    private static string BuildSelect(string prefab)
    {
        Player p = Player.m_localPlayer;
        // A null piece table is what the reply below reports as no hammer in hand.
        PieceTable table = p != null ? BuildPieces(p) : null;
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (table == null || source == null)
        {
            string r = "no hammer in hand or no prefab " + prefab;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"StationPlacementTestHooks.{nameof(BuildSelect)}: returns {r} because table == null || source == null (line 32)");
            }
            return r;
        }
        // Free, so placing the piece consumes no materials.
        NoCost(p) = true;
        // The available piece list is rebuilt after the no-cost flag changes, before the index
        // lookup below reads the table.
        AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
        if (!table.GetPieceIndex(source.GetComponent<Piece>(), out var index, out var category))
        {
            string r = prefab + " is not in the build menu";
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"StationPlacementTestHooks.{nameof(BuildSelect)}: returns {r} because !table.GetPieceIndex(source.GetComponent<Piece>(), out Vector2Int index, out Piece.PieceCategory category) (line 35)");
            }
            return r;
        }
        // The category is set before the selection, because the index returned by GetPieceIndex is
        // read within that category.
        table.SetCategory(category);
        table.SetSelected(index);
        AccessTools.Method(typeof(Player), "SetupPlacementGhost").Invoke(p, null);
        GameObject ghost = Ghost(p);
        ModLog.Verbose($"StationPlacementTestHooks: selected {prefab}, ghost {(ghost != null ? ghost.name : "none")}");
        // Success needs a ghost named exactly as the prefab; a missing ghost, or one for another
        // piece, gives "no ghost for".
        return ghost != null && ghost.name == prefab ? "selected " + prefab : "no ghost for " + prefab;
    }

    [TestHook("GunPowdered.ghostAt")]
    private static string GhostAt(GameObject target, string where)
    {
        Player p = Player.m_localPlayer;
        GameObject ghost = p != null ? Ghost(p) : null;
        if (ghost == null || target == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"StationPlacementTestHooks.{nameof(GhostAt)}: returns \"no ghost or no station\" because ghost == null || target == null (line 54)");
            }
            return "no ghost or no station";
        }
        // The ghost is made active before its footprint is measured and before it is moved and
        // tested.
        ghost.SetActive(true);
        Bounds targetBounds = StationSnapPoints.Footprint(target);
        Bounds ghostBounds = StationSnapPoints.Footprint(ghost);
        // offset is in the target's local space; TransformPoint below turns it into a world
        // position with the target's rotation applied.
        Vector3 offset;
        switch (where)
        {
            // e.g. target max.x 1.0 and ghost min.x -0.5 give offset x 1.8, which puts the ghost's
            // left edge at 1.3, 0.3 past the target.
            case "side":
                // Just past the target's right end.
                offset = new Vector3(targetBounds.max.x - ghostBounds.min.x + 0.3f,
                    0f, targetBounds.center.z - ghostBounds.center.z);
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"StationPlacementTestHooks.{nameof(GhostAt)}: leaves the loop / case (break) (line 60)");
                }
                break;
            case "top":
                // "top" uses the target's bounds centre and top directly, without the ghost's own
                // bounds.
                offset = new Vector3(targetBounds.center.x, targetBounds.max.y, targetBounds.center.z);
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"StationPlacementTestHooks.{nameof(GhostAt)}: leaves the loop / case (break) (line 61)");
                }
                break;
            default:
                // Centred over the target.
                offset = new Vector3(targetBounds.center.x, 0f, targetBounds.center.z);
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"StationPlacementTestHooks.{nameof(GhostAt)}: leaves the loop / case (break) (line 62)");
                }
                break;
        }
        ghost.transform.rotation = target.transform.rotation;
        ghost.transform.position = target.transform.TransformPoint(offset);
        // Pushes the moved transform into physics, so the snap search and the clipping test below
        // see the ghost where it now is.
        Physics.SyncTransforms();
        // Snaps the way the game does, passing in the player's own m_tempPieces.
        string snap = "none";
        // Reflection argument array: slots 2 and 3 are out parameters that the call fills in, read
        // back from the array after a true result.
        var args = new object[] { ghost.transform, 0.5f, null, null, TempPieces(p) };
        if ((bool)AccessTools.Method(typeof(Player), "FindClosestSnapPoints").Invoke(p, args))
        {
            // Moves the ghost so its snap point meets the target's.
            Transform ghostPoint = (Transform)args[2];
            Transform targetPoint = (Transform)args[3];
            // e.g. ghost snap point 0.2 m right of the ghost origin and target point at x = 5 move
            // the ghost origin to x = 4.8.
            ghost.transform.position = targetPoint.position - (ghostPoint.position - ghost.transform.position);
            Physics.SyncTransforms();
            snap = Utils.GetPrefabName(targetPoint.parent.gameObject);
        }
        // Space along the target's x axis between the target's right face and the ghost's left
        // face; it is negative when they overlap. In the side example before any snap: 1.8 +
        // (-0.5) - 1.0 = 0.3.
        float gap = target.transform.InverseTransformPoint(ghost.transform.position).x + ghostBounds.min.x - targetBounds.max.x;
        bool clipping = (bool)AccessTools.Method(typeof(Player), "TestGhostClipping").Invoke(p, new object[] { ghost, 0.2f });
        // The status is set from clipping alone and CheckGhost runs after it, so the returned
        // status is whatever CheckGhost leaves.
        Status(p) = clipping ? Player.PlacementStatus.Invalid : Player.PlacementStatus.Valid;
        StationPlacement.CheckGhost(p);
        // InvariantCulture keeps the decimal point fixed whatever the machine's locale.
        string result = string.Format(CultureInfo.InvariantCulture, "snap {0}, gap {1:0.00}, clip {2}, status {3}",
            snap, gap, clipping, Status(p));
        ModLog.Verbose($"StationPlacementTestHooks: ghost {ghost.name} {where} of {target.name}: {result}");
        return result;
    }

    [TestHook("GunPowdered.movePiece")]
    private static string MovePiece(GameObject target, double dx, double dy, double dz)
    {
        ZNetView nview = target != null ? target.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid())
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"StationPlacementTestHooks.{nameof(MovePiece)}: returns \"no piece\" because nview == null || !nview.IsValid() (line 91)");
            }
            return "no piece";
        }
        // Ownership is claimed first, and the ZDO position is written as well as the transform, so
        // the move lands in the networked data and not only in the scene.
        nview.ClaimOwnership();
        Vector3 pos = target.transform.position + new Vector3((float)dx, (float)dy, (float)dz);
        target.transform.position = pos;
        nview.GetZDO().SetPosition(pos);
        ModLog.Verbose($"StationPlacementTestHooks: moved {target.name} to {pos}");
        return "moved";
    }

    [TestHook("GunPowdered.buildDone")]
    private static string BuildDone()
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"StationPlacementTestHooks.{nameof(BuildDone)}()");
        }
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            // Clears the flag buildSelect set and rebuilds the piece list once more.
            NoCost(p) = false;
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
        }
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"StationPlacementTestHooks.{nameof(BuildDone)}: returns \"done\" (line 107)");
        }
        return "done";
    }
}
