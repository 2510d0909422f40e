/*
 * Static test hooks, each tagged with a TestHook name, that read or change game state for an
 * outside test driver: ZDO values, float tunables, nearby creatures and loose item stacks, terrain
 * heights, resource deposits, a mill arm and cave claims. Most start from the local player or from
 * the ZNetView found on or above a target object, and return a short status string or a number,
 * with -1 or a "no ..." text when that starting point is missing. Three static fields carry
 * results between calls: terrainMark must run before terrainBack, claimCave before
 * caveClaimAnswer, and successive millArm readings compare against the previous one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Guano.Infrastructure;
using GunPowdered.Features.Sulfur.Infrastructure;
using GunPowdered.Features.Water.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Test-only eyes and hands for the core layer - a zdo value, a water-facing stance, the
/// bucket-use chain, the held prefab name.
/// </summary>
internal static class CoreTestHooks
{
    /// <summary>
    /// Reads a key without knowing its stored type and returns it as text, or "no object" when the
    /// target has no valid ZNetView.
    /// </summary>
    [TestHook("GunPowdered.zdoValue")]
    private static string ZdoValue(GameObject target, string key)
    {
        // GetComponentInParent also checks the target itself, so a child collider of a networked
        // object still finds its view.
        var z = target != null ? target.GetComponentInParent<ZNetView>() : null;
        if (z == null || !z.IsValid()) return "no object";
        var zdo = z.GetZDO();
        string value;
        // Each type is probed with a sentinel default (int.MinValue, NaN, long.MinValue), and the
        // first read that differs from its sentinel wins, in the order int, float, long; "none"
        // means no probe hit.
        if (zdo.GetInt(key, int.MinValue) != int.MinValue) value = zdo.GetInt(key).ToString();
        else if (!float.IsNaN(zdo.GetFloat(key, float.NaN))) value = zdo.GetFloat(key).ToString("0.###");
        else if (zdo.GetLong(key, long.MinValue) != long.MinValue) value = zdo.GetLong(key).ToString();
        else value = "none";
        ModLog.Verbose($"CoreTestHooks: zdo {key} of {target.name} = {value}, owner me {z.IsOwner()}");
        return value;
    }

    /// <summary>
    /// Writes a number under a key as the named type; any type other than "int", "float" or "long"
    /// returns "unknown type" without writing.
    /// </summary>
    [TestHook("GunPowdered.setZdo")]
    private static string SetZdo(GameObject target, string key, string type, double value)
    {
        var z = target != null ? target.GetComponentInParent<ZNetView>() : null;
        if (z == null || !z.IsValid()) return "no object";
        // A ZDO can be set only by whoever owns it; claim it first so this works wherever it
        // lands - a second client on a server, or over RCON when the server isn't next to it.
        if (!z.IsOwner()) z.ClaimOwnership();
        var zdo = z.GetZDO();
        switch (type)
        {
            // The double is cast, so for "int" and "long" a value such as 2.7 is stored as 2.
            case "int": zdo.Set(key, (int)value); break;
            case "float": zdo.Set(key, (float)value); break;
            case "long": zdo.Set(key, (long)value); break;
            default: return "unknown type " + type;
        }
        ModLog.Verbose($"CoreTestHooks: set {key} ({type}) of {target.name} to {value}");
        // The value is written either way; this reports whether the ownership claim had taken
        // effect by the time of the write.
        return z.IsOwner() ? "set" : "not owner";
    }

    /// <summary>
    /// Runs the bucket-use path on the local player's current weapon and reports whether BucketUse
    /// took it.
    /// </summary>
    [TestHook("GunPowdered.bucketUse")]
    private static string BucketUseHook()
    {
        var p = Player.m_localPlayer;
        if (p == null) return "no player";
        var weapon = p.GetCurrentWeapon();
        // The prefab name is taken before Use runs, so the report names what was held when the
        // hook was called.
        var created = BucketUse.PrefabOf(weapon);
        var handled = BucketUse.Use(p, weapon);
        ModLog.Verbose($"CoreTestHooks: bucket use with {created} -> handled {handled}");
        return handled ? $"handled {created}" : $"not a bucket ({created})";
    }

    [TestHook("GunPowdered.heldPrefab")]
    private static string HeldPrefab()
    {
        var p = Player.m_localPlayer;
        return p != null ? BucketUse.PrefabOf(p.GetCurrentWeapon()) : "no player";
    }

    /// <summary>
    /// Like zdoValue but returns a number: float first, then int with 0 as its default, so a key
    /// with neither reads 0, while -1 means no object.
    /// </summary>
    [TestHook("GunPowdered.zdoNumber")]
    private static double ZdoNumber(GameObject target, string key)
    {
        var z = target != null ? target.GetComponentInParent<ZNetView>() : null;
        if (z == null || !z.IsValid()) return -1;
        var zdo = z.GetZDO();
        var f = zdo.GetFloat(key, float.NaN);
        var value = !float.IsNaN(f) ? (double)f : zdo.GetInt(key, 0);
        ModLog.Verbose($"CoreTestHooks: zdo number {key} of {target.name} = {value:0.###}");
        return value;
    }

    /// <summary>
    /// Sets or resets a Tunable&lt;float&gt; field of ModSettings found by name and returns its
    /// resulting value.
    /// </summary>
    [TestHook("GunPowdered.setTunable")]
    private static string SetTunable(string field, string value)
    {
        var info = AccessTools.Field(typeof(ModSettings), field);
        // A missing field gives a null info, and a field of another type fails the pattern; both
        // end here with the message.
        if (!(info?.GetValue(null) is Tunable<float> t)) return "no float Tunable " + field;
        if (value == "reset") t.Reset();
        else t.Value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        ModLog.Verbose($"CoreTestHooks: Tunable {field} = {t.Value}");
        return t.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Kills the closest character of the given prefab within 30 m of the local player, with the
    /// player as attacker.
    /// </summary>
    [TestHook("GunPowdered.killNearest")]
    private static string KillNearest(string prefab)
    {
        var p = Player.m_localPlayer;
        if (p == null) return "no player";
        // Found by prefab, not by name: a spawned creature is named "Boar(Clone)".
        Character best = null;
        // Starting at 30 doubles as the range limit, since only strictly closer characters replace
        // the best.
        var bestDist = 30f;
        foreach (var c in Character.GetAllCharacters())
        {
            var dist = Vector3.Distance(c.transform.position, p.transform.position);
            if (c != p && Utils.GetPrefabName(c.gameObject) == prefab && dist < bestDist)
            {
                best = c;
                bestDist = dist;
            }
        }
        if (best == null) return "no " + prefab + " within 30 m";
        var hit = new HitData { m_point = best.transform.position, m_dir = Vector3.down };
        // Damage is ten times current health plus 1000, e.g. health 200 gives 3000 blunt, far past
        // what the creature has left.
        hit.m_damage.m_blunt = best.GetHealth() * 10f + 1000f;
        hit.SetAttacker(p);
        best.Damage(hit);
        ModLog.Verbose($"CoreTestHooks: killed {prefab} at {bestDist:0.0} m (health was {best.GetHealth():0})");
        return "killed " + prefab;
    }

    /// <summary>
    /// Counts living characters of the prefab strictly within 30 m; -1 means no local player.
    /// </summary>
    [TestHook("GunPowdered.countCreatures")]
    private static int CountCreatures(string prefab)
    {
        var p = Player.m_localPlayer;
        if (p == null) return -1;
        var count = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab
                && Vector3.Distance(c.transform.position, p.transform.position) < 30f) count++;
        }
        ModLog.Verbose($"CoreTestHooks: {count} living {prefab} within 30 m");
        return count;
    }

    /// <summary>
    /// Destroys every character of the prefab within 30 m, other than the player, and returns how
    /// many.
    /// </summary>
    [TestHook("GunPowdered.removeCreatures")]
    private static int RemoveCreatures(string prefab)
    {
        var p = Player.m_localPlayer;
        if (p == null || ZNetScene.instance == null) return -1;
        var nearby = new List<Character>();
        foreach (var c in Character.GetAllCharacters())
        {
            if (c != null && c != p && Utils.GetPrefabName(c.gameObject) == prefab
                && Vector3.Distance(c.transform.position, p.transform.position) < 30f) nearby.Add(c);
        }
        // The first loop collects matches so the walk over GetAllCharacters finishes before
        // anything is destroyed.
        foreach (var c in nearby)
        {
            var z = c.GetComponent<ZNetView>();
            // Ownership is claimed before Destroy, as in setZdo, so this also works from a client
            // that does not own the creature.
            if (z != null && z.IsValid() && !z.IsOwner()) z.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
        ModLog.Verbose($"CoreTestHooks: removed {nearby.Count} {prefab} within 30 m");
        return nearby.Count;
    }

    /// <summary>
    /// Teleports the player to the nearest dry point that has water 2 m ahead, facing the water.
    /// </summary>
    [TestHook("GunPowdered.goToWater")]
    private static string GoToWater(double radius)
    {
        var p = Player.m_localPlayer;
        if (p == null || ZoneSystem.instance == null) return "no player";
        var here = p.transform.position;
        // Find a dry grid point with water just past it in some direction, stand there and
        // face that way. A sample over pure water isn't on an island - there's nothing to
        // stand on - so the dry point can't be the water sample itself.
        var bestStand = Vector3.zero;
        var bestFacing = Vector3.zero;
        var best = float.MaxValue;
        var found = false;
        // A square grid at 3 m spacing around the player; radius 30 gives 21 by 21, or 441 points.
        for (var dx = -(float)radius; dx <= radius; dx += 3f)
        {
            for (var dz = -(float)radius; dz <= radius; dz += 3f)
            {
                var stand = new Vector3(here.x + dx, 0f, here.z + dz);
                if (!ZoneSystem.instance.GetGroundHeight(stand, out var ground)) continue;
                // The stand point must be at least 0.2 m above water level, and the spot ahead
                // must be at least 0.3 m below it, so a point at the waterline itself never
                // qualifies.
                if (ground <= ZoneSystem.instance.m_waterLevel + 0.2f) continue;
                for (var step = 0; step < 8; step++)
                {
                    // Eight directions at 45 degree steps, starting from world forward.
                    var dir = Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward;
                    var ahead = stand + dir * 2f;
                    if (!ZoneSystem.instance.GetGroundHeight(ahead, out var aheadGround)) continue;
                    if (aheadGround > ZoneSystem.instance.m_waterLevel - 0.3f) continue;
                    var dist = new Vector2(dx, dz).magnitude;
                    // Distance is the grid offset from the player, so the closest dry point wins,
                    // and on a tie the first direction tried is kept.
                    if (dist >= best) continue;
                    found = true;
                    best = dist;
                    // Lifted 0.2 m above the sampled ground so the player lands on it rather than
                    // in it.
                    bestStand = new Vector3(stand.x, ground + 0.2f, stand.z);
                    bestFacing = dir;
                }
            }
        }
        if (!found) return "no water within " + radius.ToString("0") + " m";
        p.TeleportTo(bestStand, Quaternion.LookRotation(bestFacing), true);
        ModLog.Verbose($"CoreTestHooks: shore at {bestStand:0.0}, facing {bestFacing:0.0}, {best:0} m away, water level {ZoneSystem.instance.m_waterLevel}");
        return $"shore at ({bestStand.x:0}, {bestStand.z:0}), water ahead";
    }

    /// <summary>
    /// Destroys dropped item stacks of the prefab within 30 m, claiming ownership of each first;
    /// exactly 30 m still counts.
    /// </summary>
    [TestHook("GunPowdered.clearLoose")]
    private static int ClearLoose(string prefab)
    {
        var p = Player.m_localPlayer;
        if (p == null || ZNetScene.instance == null) return -1;
        var removed = 0;
        var all = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        foreach (var d in all)
        {
            var z = d != null ? d.GetComponent<ZNetView>() : null;
            if (z == null || !z.IsValid() || Utils.GetPrefabName(d.gameObject) != prefab) continue;
            if (Vector3.Distance(d.transform.position, p.transform.position) > 30f) continue;
            if (!z.IsOwner()) z.ClaimOwnership();
            ZNetScene.instance.Destroy(d.gameObject);
            removed++;
        }
        ModLog.Verbose($"CoreTestHooks: removed {removed} loose stack(s) of {prefab}");
        return removed;
    }

    /// <summary>
    /// Forces the deposit's private respawn check through reflection, then reports from its ZDO
    /// whether it is still picked.
    /// </summary>
    [TestHook("GunPowdered.depositRespawnCheck")]
    private static string DepositRespawnCheck(GameObject target)
    {
        var pick = target != null ? target.GetComponentInChildren<Pickable>() : null;
        var z = pick != null ? pick.GetComponent<ZNetView>() : null;
        if (pick == null || z == null || !z.IsValid() || ZNet.instance == null) return "no deposit";
        if (!z.IsOwner()) z.ClaimOwnership();
        // A throw inside the invoked method arrives wrapped in TargetInvocationException; the
        // inner exception is unwrapped for the message.
        try { AccessTools.Method(typeof(Pickable), "UpdateRespawn").Invoke(pick, null); }
        catch (TargetInvocationException tie)
        {
            ModLog.Warn("CoreTestHooks: deposit respawn check threw " + tie.InnerException);
            return "check threw " + (tie.InnerException != null
                ? tie.InnerException.GetType().Name + ": " + tie.InnerException.Message
                : tie.Message);
        }
        var picked = z.GetZDO().GetBool(ZDOVars.s_picked, false);
        var t = z.GetZDO().GetLong(ZDOVars.s_pickedTime, 0);
        // The picked time is stored as DateTime ticks; a stored value of 0 or 1 is treated as no
        // time, and the logged age is then -1.
        var minutes = t > 1 ? (ZNet.instance.GetTime() - new DateTime(t)).TotalMinutes : -1;
        ModLog.Verbose($"CoreTestHooks: deposit {target.name} picked {minutes:0.0} min ago, respawn after {pick.m_respawnTimeMinutes:0} min -> {(picked ? "empty" : "refilled")}");
        return picked ? "empty" : "refilled";
    }

    /// <summary>
    /// Visibility is judged by the "gp_model" child directly under the Pickable; activeInHierarchy
    /// is false if it or any parent is inactive.
    /// </summary>
    [TestHook("GunPowdered.depositVisible")]
    private static string DepositVisible(GameObject target)
    {
        var pick = target != null ? target.GetComponentInChildren<Pickable>() : null;
        var model = pick != null ? pick.transform.Find("gp_model") : null;
        if (model == null) return "no deposit";
        ModLog.Verbose($"CoreTestHooks: deposit {target.name} model active {model.gameObject.activeInHierarchy}");
        return model.gameObject.activeInHierarchy ? "visible" : "hidden";
    }

    // The ground height the last TerrainMark pulled the surface to. NaN until one has run.
    private static float _markedGround = float.NaN;

    /// <summary>
    /// Records the ground height at (x, z) for a later terrainBack and returns it rounded to
    /// centimetres, or -1 if the ground is not loaded.
    /// </summary>
    [TestHook("GunPowdered.terrainMark")]
    private static double TerrainMark(double x, double z)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3((float)x, 0f, (float)z), out var h)) return -1;
        // The unrounded height is kept, so terrainBack compares against the exact reading.
        _markedGround = h;
        ModLog.Verbose($"CoreTestHooks: terrain height marked {h:0.00} at ({x}, {z})");
        return Math.Round(h, 2);
    }

    [TestHook("GunPowdered.terrainReset")]
    private static string TerrainReset(double x, double z, double radius)
    {
        // The count from TestTerrainRestore.Run for zones near the point goes into the message as
        // it stands.
        var zones = TestTerrainRestore.Run(ModContexts.For(typeof(CoreTestHooks)), new Vector3((float)x, 0f, (float)z));
        var result = "reset " + zones + " zone(s) put back to the template";
        ModLog.Verbose($"CoreTestHooks: terrain reset near ({x}, {z}) asked radius {radius} m: {result}");
        return result;
    }

    /// <summary>
    /// Compares current ground at (x, z) with the height last marked, which may have been taken at
    /// another point.
    /// </summary>
    [TestHook("GunPowdered.terrainBack")]
    private static string TerrainBack(double x, double z)
    {
        if (float.IsNaN(_markedGround)) return "nothing marked";
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3((float)x, 0f, (float)z), out var h)) return "ground not loaded";
        // Flat is as good as original here: no trees or rocks put there, and the ground where
        // the test raised it should read as the ground it was. Five centimetres covers the
        // rounding and the re-snap to zero.
        var diff = h - _markedGround;
        ModLog.Verbose($"CoreTestHooks: terrain at ({x}, {z}) is {h:0.00}, marked {_markedGround:0.00}");
        // E.g. marked 31.20 and now 31.24 gives "back"; now 31.30 gives "differs by 0.10 m".
        return Mathf.Abs(diff) <= 0.05f ? "back" : "differs by " + diff.ToString("0.00") + " m";
    }

    /// <summary>
    /// Asks MudPlacer to place mud deposits next to a pile at the ground point and returns how many
    /// it placed, or -1 if the ground is not loaded.
    /// </summary>
    [TestHook("GunPowdered.mudNearPile")]
    private static int MudNearPile(double x, double z)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3((float)x, 0f, (float)z), out var ground)) return -1;
        var pos = new Vector3((float)x, ground, (float)z);
        // The seed comes from the truncated coordinates, so repeat calls at one spot use the same
        // seed: x 12.7, z -3.2 gives 12 * 7919 - 3 = 95025.
        var placed = MudPlacer.NearPile(pos, (int)x * 7919 + (int)z);
        ModLog.Verbose($"CoreTestHooks: mud next to a pile at {pos:0.0} -> {placed} deposit(s)");
        return placed;
    }

    [TestHook("GunPowdered.pilesSeen")]
    private static int PilesSeen() => MudPlacer.PilesSeen;

    // The angle the mill's arm last showed, so the next readout says whether it turned since.
    private static float _lastArmAngle = float.NaN;

    /// <summary>
    /// Returns "first", "turning" or "still" for the mill arm's local Y angle compared with the
    /// previous reading.
    /// </summary>
    [TestHook("GunPowdered.millArm")]
    private static string MillArm(GameObject target)
    {
        // A search that includes inactive children, not a plain Find: the mill prefab doesn't
        // activate until it's raised and placed, so the arm keeps a deactivated parent.
        Transform arm = null;
        if (target != null)
        {
            foreach (var t in target.GetComponentsInChildren<Transform>(true))
            {
                // The first transform named "mill_arm" in the hierarchy is used.
                if (t.name == "mill_arm") { arm = t; break; }
            }
        }
        if (arm == null) return "no arm";
        var angle = arm.localEulerAngles.y;
        // DeltaAngle takes the short way round the circle, so 359 and 1 degrees differ by 2 and
        // read as turning; changes of 1 degree or less read as still.
        var state = float.IsNaN(_lastArmAngle) ? "first"
            : Mathf.Abs(Mathf.DeltaAngle(angle, _lastArmAngle)) > 1f ? "turning" : "still";
        ModLog.Verbose($"CoreTestHooks: mill arm at {angle:0.0} deg (before {_lastArmAngle:0.0}) -> {state}");
        // One shared field serves every mill, so a reading after looking at a different mill
        // compares across the two.
        _lastArmAngle = angle;
        return state;
    }

    /// <summary>
    /// Places the named location at the ground height of (x, z) through
    /// ZoneSystem.TestSpawnLocation and reports whether it was accepted.
    /// </summary>
    [TestHook("GunPowdered.spawnLocationAt")]
    private static string SpawnLocationAt(string name, double x, double z)
    {
        if (ZoneSystem.instance == null) return "no ZoneSystem";
        var pos = new Vector3((float)x, 0f, (float)z);
        if (!ZoneSystem.instance.GetGroundHeight(pos, out var ground)) return "ground at (" + x + ", " + z + ") not loaded";
        pos.y = ground;
        var result = ZoneSystem.instance.TestSpawnLocation(name, pos, true);
        ModLog.Verbose($"CoreTestHooks: {name} at {pos:0.0} -> {result}");
        return result ? "spawned" : "refused";
    }

    // The answer the last ClaimCave got, "pending" until it does. Read back as a status because
    // the point of this hook is the server's reply, which comes over the wire.
    private static string _claimAnswer = "none";

    /// <summary>
    /// Sends a claim request for the CaveClaim on or above the target and returns at once; the
    /// reply lands later in _claimAnswer.
    /// </summary>
    [TestHook("GunPowdered.claimCave")]
    private static string ClaimCave(GameObject target)
    {
        var claim = target != null ? target.GetComponentInParent<CaveClaim>() : null;
        if (claim == null) return "no CaveClaim on " + (target != null ? target.name : "nothing");
        // Set before the request so caveClaimAnswer cannot report a previous claim's reply while
        // this one is outstanding.
        _claimAnswer = "pending";
        claim.Request(granted => _claimAnswer = granted ? "granted" : "refused");
        return "asked";
    }

    [TestHook("GunPowdered.caveClaimAnswer")]
    private static string CaveClaimAnswer() => _claimAnswer;

    /// <summary>
    /// Adds what the player carries to the loose stacks of the prefab lying strictly within 10 m,
    /// e.g. 3 carried and stacks of 5 and 2 give 10.
    /// </summary>
    [TestHook("GunPowdered.countWithInventory")]
    private static int CountWithInventory(string prefab)
    {
        var p = Player.m_localPlayer;
        if (p == null) return -1;
        // Counting inventory needs the shared item name, which a prefab knows as its own.
        var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var sharedDrop = source != null ? source.GetComponent<ItemDrop>() : null;
        // An unknown prefab, or one without an ItemDrop, gives 0 carried, while loose stacks are
        // still counted by prefab name.
        var inInventory = sharedDrop != null ? p.GetInventory().CountItems(sharedDrop.m_itemData.m_shared.m_name) : 0;

        var onGround = 0;
        foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (d == null || Utils.GetPrefabName(d.gameObject) != prefab) continue;
            if (Vector3.Distance(d.transform.position, p.transform.position) >= 10f) continue;
            onGround += d.m_itemData.m_stack;
        }
        ModLog.Verbose($"CoreTestHooks: {prefab} carried {inInventory}, loose nearby {onGround}");
        return inInventory + onGround;
    }
}
