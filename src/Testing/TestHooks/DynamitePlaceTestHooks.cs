/*
 * Spawns a named prefab a set distance in front of the local player, keeps it in one static field,
 * and can later delete it; a separate hook finds the nearest DynamiteCharge within 10 m and
 * reports its position relative to the player's facing. WallAhead sets the field that Remove
 * clears and that StickFromPlayer reads for its wall distance. A second WallAhead call replaces
 * the reference, so Remove deletes only the latest block.
 */
using GunPowdered.Features.Dynamite.Infrastructure;
using KydlCore.Common;
using UnityEngine;
using TestHookAttribute = KydlCore.Common.TestHookAttribute;

namespace GunPowdered.Testing.TestHooks;

/// <summary>Hooks for placing a block in front of the player, reporting stuck charges near them, and
/// removing the block again — for testing charges with something to stick to (test-saves
/// change).</summary>
internal static class DynamitePlaceTestHooks
{
    /// <summary>
    /// Null until WallAhead succeeds and again after Remove.
    /// </summary>
    private static GameObject _wall;

    [TestHook("GunPowdered.wallAhead")]
    private static string WallAhead(string prefab, double metres)
    {
        ModLog.Verbose($"DynamitePlaceTestHooks.WallAhead(prefab={prefab}, metres={metres})");
        var player = Player.m_localPlayer;
        var stone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (player == null || stone == null) { ModLog.Verbose("DynamitePlaceTestHooks.WallAhead: no player or no " + prefab + " - returns why"); return "no player or no " + prefab; }
        // Dropping the vertical part keeps the block level in front of the player even while they
        // look up or down.
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        Vector3 where = player.transform.position + forward * (float)metres;
        _wall = Object.Instantiate(stone, where, Quaternion.LookRotation(forward));
        // lift it so the base sits on the player's feet, whatever hill it was cut into
        var colliders = _wall.GetComponentsInChildren<Collider>();
        // The lowest point across all colliders is the block's base; with no colliders it stays at
        // MaxValue and the lift below is skipped.
        float low = float.MaxValue;
        foreach (var c in colliders) low = Mathf.Min(low, c.bounds.min.y);
        // Example: player's feet at y 30 and lowest collider at 28.5 lifts the block by 1.5, so
        // its base sits at 30.
        if (colliders.Length > 0) _wall.transform.position += Vector3.up * (player.transform.position.y - low);
        string answer = "wall at " + _wall.transform.position.ToString("0.00") + " (" + prefab + ")";
        ModLog.Verbose("DynamitePlaceTestHooks.WallAhead: returns " + answer);
        return answer;
    }

    [TestHook("GunPowdered.wallAheadRemove")]
    private static string Remove()
    {
        ModLog.Verbose("DynamitePlaceTestHooks.Remove()");
        if (_wall == null) { ModLog.Verbose("DynamitePlaceTestHooks.Remove: no wall - returns"); return "no wall"; }
        var z = _wall.GetComponent<ZNetView>();
        // A valid networked object is destroyed through its ZNetView; otherwise the local Unity
        // object is simply destroyed.
        if (z != null && z.IsValid()) z.Destroy(); else Object.Destroy(_wall);
        _wall = null;
        ModLog.Verbose("DynamitePlaceTestHooks.Remove: returns removed");
        return "removed";
    }

    [TestHook("GunPowdered.stickFromPlayer")]
    private static string StickFromPlayer()
    {
        ModLog.Verbose("DynamitePlaceTestHooks.StickFromPlayer()");
        var player = Player.m_localPlayer;
        if (player == null) { ModLog.Verbose("DynamitePlaceTestHooks.StickFromPlayer: no player - returns why"); return "no player"; }
        // Starting at 10 counts only charges closer than 10 m.
        Transform best = null; float bestDist = 10f;
        foreach (var c in Object.FindObjectsByType<DynamiteCharge>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(c.transform.position, player.transform.position);
            if (d < bestDist) { best = c.transform; bestDist = d; }
        }
        if (best == null) { ModLog.Verbose("DynamitePlaceTestHooks.StickFromPlayer: none within 10 m - returns why"); return "no stick within 10 m"; }
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        Vector3 rel = best.position - player.transform.position;
        string wallAhead = _wall != null ? Vector3.Dot(_wall.transform.position - player.transform.position, forward).ToString("0.00") + " m ahead" : "none";
        // The dot product with the flattened facing gives distance straight ahead; rel.y is the
        // height difference.
        string answer = $"ahead {Vector3.Dot(rel, forward):0.00} m, up {rel.y:0.00} m, wall {wallAhead}";
        ModLog.Info("DynamitePlaceTestHooks.StickFromPlayer: returns " + answer);
        return answer;
    }
}
