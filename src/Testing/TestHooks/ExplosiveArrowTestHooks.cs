/*
 * Test hooks for the explosive arrow built by ExplosiveArrowSetup. One hook reports how the
 * arrow's item, flight and burst prefabs are configured. One fires a real projectile from the
 * local player at the nearest object of a named prefab, and another tells whether a burst appeared
 * soon after that shot. Two more place target pieces ahead of the player and remove them again.
 * The shot time and the list of placed objects are the state these hooks share, so a test places,
 * shoots, polls and then removes.
 */
using System.Collections.Generic;
using GunPowdered.Core;
using GunPowdered.Features.ExplosiveArrows.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

internal static class ExplosiveArrowTestHooks
{
    /// <summary>
    /// Launch speed in metres per second; ShootAt multiplies the unit aim direction by it.
    /// </summary>
    private const float ShotSpeed = 60f;

    /// <summary>
    /// Time.time of the latest shot. The start value keeps BurstSeen false before any shot: even at
    /// Time.time 0 the gap is already 99 s, far past its 6 s window.
    /// </summary>
    private static float _shotAt = -99f;
    /// <summary>
    /// Objects made by PlacePieceAhead, kept so that RemovePiecesAhead destroys exactly those and
    /// then empties the list.
    /// </summary>
    private static readonly List<GameObject> Placed = new();

    /// <summary>
    /// Returns one comma-separated line built from the arrow item's shared data, its flight prefab
    /// and the burst's area settings. Parts whose prefab or component is missing read "none", "-"
    /// or false instead of throwing.
    /// </summary>
    [TestHook("GunPowdered.explosiveArrowInfo")]
    private static string Info()
    {
        if (RuleLog.Due("ExplosiveArrowTestHooks.Info", 2)) { ModLog.Every("ExplosiveArrowTestHooks.Info", 2, "ExplosiveArrowTestHooks.Info()"); }
        var arrow = ExplosiveArrowSetup.Item;
        if (arrow == null)
        {
            if (RuleLog.Due("ExplosiveArrowTestHooks.Info:24", 2)) { ModLog.Every("ExplosiveArrowTestHooks.Info:24", 2, "ExplosiveArrowTestHooks.Info: returns \"no arrow\" because item == null (line 24)"); }
            return "no arrow";
        }

        var shared = arrow.GetComponent<ItemDrop>().m_itemData.m_shared;
        var aoe = ExplosiveArrowSetup.Explosion == null ? null : ExplosiveArrowSetup.Explosion!.GetComponent<Aoe>();
        var flight = ExplosiveArrowSetup.Projectile == null ? null : ExplosiveArrowSetup.Projectile!.GetComponent<Projectile>();
        return "ammo " + shared.m_ammoType + ", item " + shared.m_itemType + ", pierce " +
               shared.m_damages.m_pierce + ", flight " +
               (shared.m_attack.m_attackProjectile != null ? shared.m_attack.m_attackProjectile.name : "none") + ", burst " +
               (flight != null && flight!.m_spawnOnHit != null ? flight!.m_spawnOnHit.name : "none") + ", radius " +
               (aoe != null ? aoe!.m_radius.ToString("0.#") : "-") + ", props " +
               (aoe != null && aoe!.m_hitProps) + ", after life " +
               (aoe != null && aoe!.m_hitAfterTtl) + ", respawn item " +
               (flight != null && flight!.m_respawnItemOnHit);
    }

    [TestHook("GunPowdered.shootExplosiveArrowAt")]
    private static string ShootAt(string prefab)
    {
        var p = Player.m_localPlayer;
        var flightPrefab = ExplosiveArrowSetup.Projectile;
        if (p == null || flightPrefab == null || ExplosiveArrowSetup.Item == null) { if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.ShootAt: returns \"no player or no arrow\" because p == null || flightPrefab == null || ExplosiveArrowSetup.Item == null (line 44)"); } return "no player or no arrow"; }
        // The round spawns 0.6 m ahead of the eye point, along the player's facing, rather than at
        // the eye itself.
        var from = p.GetEyePoint() + p.transform.forward * 0.6f;
        // A null result means no object of that prefab lies within 40 m, and the reply says so.
        var target = Nearest(prefab, from);
        if (target == null) { var answer = "no " + prefab + " within 40 m"; if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.ShootAt: returns " + answer + " because !target.HasValue (line 47)"); } return answer; }
        var direction = (target.Value - from).normalized;

        // The round is the real flight prefab, launched with the player as owner and the arrow item as ammo
        var projectile = Object.Instantiate(flightPrefab, from, Quaternion.LookRotation(direction)).GetComponent<Projectile>();
        // The arrow's item data is cloned so the launched round carries its own copy. Its damages
        // become the hit's damage, credited to the bow skill.
        var item = ExplosiveArrowSetup.Item.GetComponent<ItemDrop>().m_itemData.Clone();
        var hit = new HitData { m_damage = item.m_shared.m_damages, m_skill = Skills.SkillType.Bows };
        projectile.Setup(p, direction * ShotSpeed, -1f, hit, null, item);
        // Set after launch, so BurstSeen's 6 s window starts at this shot.
        _shotAt = Time.time;
        var distance = Vector3.Distance(from, target.Value);
        ModLog.Info("ExplosiveArrowTestHooks: shot at " + prefab + " " + distance.ToString("0.0") + " m away");
        return "shot at " + distance.ToString("0") + " m";
    }

    /// <summary>
    /// True when any live area effect whose name begins with the explosion id exists and the latest
    /// shot was under 6 s ago. StartsWith is used because Unity appends a suffix to spawned copies.
    /// A burst left over from an older shot also counts if a new shot falls within the window.
    /// </summary>
    [TestHook("GunPowdered.explosiveArrowBurstSeen")]
    private static bool BurstSeen()
    {
        if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.BurstSeen()"); }
        foreach (var aoe in Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None))
        {
            if (aoe.name.StartsWith(ExplosiveArrowSetup.ExplosionId) && ((Time.time - _shotAt) < 6f)) { if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.BurstSeen: returns true because a.name.StartsWith(ExplosiveArrowSetup.ExplosionId) && Time.time - _shotAt < 6f (line 66)"); } return true; }
        }

        if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.BurstSeen: returns false (line 67)"); }
        return false;
    }

    /// <summary>
    /// Spawns the named network prefab the given distance straight ahead of the local player,
    /// turned to face back toward the player, and records it for removal.
    /// </summary>
    [TestHook("GunPowdered.placePieceAhead")]
    private static string PlacePieceAhead(string prefab, double metres)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose($"ExplosiveArrowTestHooks.PlacePieceAhead(prefab={prefab}, metres={metres})"); }
        var p = Player.m_localPlayer;
        var source = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefab);
        if (p == null || source == null) { var refusal = "no player or no prefab " + prefab; if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.PlacePieceAhead: returns " + refusal + " because p == null || source == null (line 79)"); } return refusal; }
        var at = p.transform.position + p.transform.forward * (float)metres;
        // When the zone system reports a ground height at that spot, the piece is set onto the
        // ground; otherwise it keeps the player's height.
        if ((ZoneSystem.instance != null) && ZoneSystem.instance.GetGroundHeight(at, out var ground))
        {
            at.y = ground;
        }

        var piece = Object.Instantiate(source, at, Quaternion.LookRotation(-p.transform.forward));
        if (piece != null) { Placed.Add(piece); }
        var answer = piece != null ? "placed " + prefab : "could not place " + prefab; if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.PlacePieceAhead: returns " + answer + " (line 85)"); } return answer;
    }

    [TestHook("GunPowdered.removePiecesAhead")]
    private static string RemovePiecesAhead(string prefab)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.RemovePiecesAhead(prefab=" + prefab + ")"); }
        var gone = 0;
        // Destroyed objects compare equal to null in Unity, so they are skipped and not counted.
        foreach (var go in Placed)
        {
            if (go == null) { if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.RemovePiecesAhead: skips to the next item (continue) because go == null (line 96)"); } continue; }

            var znv = go.GetComponent<ZNetView>();
            // A networked object is claimed and then destroyed through ZNetScene. Objects without
            // a valid net view are destroyed locally.
            if ((znv != null) && znv.IsValid()) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(go); } else { Object.Destroy(go); }
            gone++;
        }

        // Emptied after the loop, so a second call reports removed 0.
        Placed.Clear();
        var answer = "removed " + gone; if (RuleLog.IsOn()) { ModLog.Verbose("ExplosiveArrowTestHooks.RemovePiecesAhead: returns " + answer + " (line 103)"); } return answer;
    }

    /// <summary>
    /// Returns an aim point on the closest networked object of that prefab name that lies strictly
    /// nearer than 40 m. The point is a character's centre, or one metre above any other object's
    /// origin. For example, an object at 25 m beats one at 32 m, and one at exactly 40 m is never
    /// chosen. Returns null when nothing qualifies.
    /// </summary>
    private static Vector3? Nearest(string prefab, Vector3 from)
    {
        if (RuleLog.Due("ExplosiveArrowTestHooks.Nearest", 2)) { ModLog.Every("ExplosiveArrowTestHooks.Nearest", 2, $"ExplosiveArrowTestHooks.Nearest(prefab={prefab}, from={from})"); }
        Vector3? best = null;
        var bestDistance = 40f;
        foreach (var znv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (Utils.GetPrefabName(znv.gameObject) != prefab) { if (RuleLog.Due("ExplosiveArrowTestHooks.Nearest:113", 2)) { ModLog.Every("ExplosiveArrowTestHooks.Nearest:113", 2, "ExplosiveArrowTestHooks.Nearest: skips to the next item (continue) because Utils.GetPrefabName(v.gameObject) != prefab (line 113)"); } continue; }

            var character = znv.GetComponent<Character>();
            var at = character != null ? character.GetCenterPoint() : znv.transform.position + Vector3.up;
            var distance = Vector3.Distance(from, at);
            if (distance < bestDistance) { best = at; bestDistance = distance; }
        }

        if (RuleLog.Due("ExplosiveArrowTestHooks.Nearest:119", 2)) { ModLog.Every("ExplosiveArrowTestHooks.Nearest:119", 2, $"ExplosiveArrowTestHooks.Nearest: returns {best} (line 119)"); }
        return best;
    }
}
