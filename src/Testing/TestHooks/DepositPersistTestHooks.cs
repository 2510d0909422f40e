using System.Collections;
using System.Collections.Generic;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using TestHookAttribute = KydlCore.Common.TestHookAttribute;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Hooks for the "do resources come back when you go and reload" check (test-saves change): take a
/// <b>snapshot</b> of every sulfurous-mud and guano-deposit ZDO in the world, <b>compare</b> the world
/// against it later, and <b>travel</b> away from and back to the test arena - the latter does it on its own,
/// because breaking the edge of the loaded area by hand is fiddly and depends on the terrain.
/// </summary>
internal static class DepositPersistTestHooks
{
    /// <summary>
    /// Count treats the first entry as mud and everything else as guano, so the mud prefab must
    /// stay first.
    /// </summary>
    private static readonly string[] Prefabs = { "GP_SulfurousMud", "GP_GuanoDeposit" };

    // The table and zone list are private engine details; reflection reaches them.
    private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
        AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

    /// <summary>
    /// These live between hook calls and are replaced only by Snapshot.
    /// </summary>
    private static List<(string Prefab, Vector3 Pos)> _snap = new List<(string Prefab, Vector3 Pos)>();
    private static HashSet<Vector2s> _generatedAtSnap = new HashSet<Vector2s>();

    /// <summary>(prefab, position) for every deposit ZDO currently in the world, in a stable order.</summary>
    private static List<(string Prefab, Vector3 Pos)> Records()
    {
        var result = new List<(string Prefab, Vector3 Pos)>();
        var fieldValue = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance);
        // A missing or unexpected field gives an empty list, which Compare then reports as "no
        // snapshot".
        if (!(fieldValue is System.Collections.IDictionary table)) { ModLog.Verbose("DepositPersistTestHooks.Records: no ZDO table - returns empty"); return result; }
        var wanted = new Dictionary<int, string>();
        // ZDOs hold the prefab as its stable hash, so this maps each hash back to its name.
        foreach (string prefab in Prefabs) wanted[StringExtensionMethods.GetStableHashCode(prefab)] = prefab;
        foreach (object o in table.Values)
        {
            if (!(o is ZDO zdo) || !wanted.TryGetValue(zdo.GetPrefab(), out string prefab)) continue;
            result.Add((prefab, zdo.GetPosition()));
        }
        // Sorted by x, then z, then y, so the same world always gives the same order.
        result.Sort((a, b) => { int c = a.Pos.x.CompareTo(b.Pos.x); if (c == 0) c = a.Pos.z.CompareTo(b.Pos.z); return c == 0 ? a.Pos.y.CompareTo(b.Pos.y) : c; });
        ModLog.Verbose($"DepositPersistTestHooks.Records: returns {result.Count} record(s)");
        return result;
    }

    private static string Count(List<(string Prefab, Vector3 Pos)> l)
    {
        if (RuleLog.Due("DepositPersistTestHooks.Count", 2.0)) ModLog.Every("DepositPersistTestHooks.Count", 2.0, $"DepositPersistTestHooks.Count(l={l})");
        int mud = l.FindAll(r => r.Prefab == Prefabs[0]).Count;
        int guano = l.Count - mud;
        string answer = $"{mud} mud, {guano} guano";
        if (RuleLog.Due("DepositPersistTestHooks.Count:44", 2.0)) ModLog.Every("DepositPersistTestHooks.Count:44", 2.0, $"DepositPersistTestHooks.Count: returns {answer} (line 44)");
        return answer;
    }

    /// <summary>Remember the current set of deposits (and which zones exist).</summary>
    [TestHook("GunPowdered.depositSnapshot")]
    private static string Snapshot()
    {
        _snap = Records();
        // A copy, so zones generated later do not change it. With no ZoneSystem the set is empty,
        // and every extra deposit then counts as new.
        _generatedAtSnap = new HashSet<Vector2s>(ZoneSystem.instance != null ? GeneratedZones(ZoneSystem.instance) : new HashSet<Vector2s>());
        string answer = "snapshot " + Count(_snap);
        ModLog.Info("DepositPersistTestHooks: " + answer);
        return answer;
    }

    /// <summary>Compare the world to the latest snapshot: everything in it must still exist (same prefab,
    /// within a centimetre of where it was); anything new is allowed only in a zone generated since the
    /// snapshot (a fresh reload adds new zones). Answer "same <n>" or "bad: ...".</summary>
    [TestHook("GunPowdered.depositCompare")]
    private static string Compare()
    {
        var now = Records();
        var pool = new List<(string Prefab, Vector3 Pos)>(now);
        // An empty snapshot always fails, even when the world also has no deposits.
        string bad = _snap.Count == 0 ? "no snapshot (or nothing was placed)" : "";
        for (int i = 0; bad.Length == 0 && i < _snap.Count; i++)
        {
            // Each match is removed from the pool, so two snapshot records cannot both claim one
            // deposit. A deposit 0.01 m away still matches; one 0.011 m away does not.
            int match = pool.FindIndex(r => r.Prefab == _snap[i].Prefab && Vector3.Distance(r.Pos, _snap[i].Pos) <= 0.01f);
            if (match >= 0) { pool.RemoveAt(match); continue; }
            bad = $"{_snap[i].Prefab} at {_snap[i].Pos.ToString("0.00")} is gone or moved (count {Count(now)}, was {Count(_snap)})";
        }
        // Whatever is left in the pool exists now but was not in the snapshot.
        int allowed = 0;
        for (int i = 0; bad.Length == 0 && i < pool.Count; i++)
        {
            // Checking stops at the first failure, so only one problem is reported.
            if (_generatedAtSnap.Contains(ZoneSystem.GetZone(pool[i].Pos))) bad = $"extra {pool[i].Prefab} at {pool[i].Pos.ToString("0.00")} in a zone that already existed at the snapshot (count {Count(now)}, was {Count(_snap)})";
            else allowed++;
        }
        string answer = bad.Length == 0 ? $"same {Count(_snap)}{(allowed > 0 ? $", {allowed} new in zones generated since the snapshot" : "")}" : "bad: " + bad;
        ModLog.Info("DepositPersistTestHooks: compare -> " + answer);
        return answer;
    }

    private static bool _travelling;

    /// <summary>Travel <paramref name="metres"/> away (along x from the test arena, 80 m up), wait,
    /// come back. Returns "started"; poll <c>travelDone</c>.</summary>
    [TestHook("GunPowdered.travelFarAndBack")]
    private static string TravelFarAndBack(double metres, double waitSeconds)
    {
        ModLog.Verbose($"DepositPersistTestHooks.TravelFarAndBack(metres={metres}, waitSeconds={waitSeconds})");
        // Only one trip at a time; a second call starts nothing.
        if (_travelling) return "FAIL: still travelling";
        _travelling = true;
        Plugin.Instance.StartCoroutine(Travel((float)metres, (float)waitSeconds));
        if (RuleLog.IsOn()) ModLog.Verbose("DepositPersistTestHooks.TravelFarAndBack: returns \"started\" (line 96)");
        return "started";
    }

    [TestHook("GunPowdered.travelDone")]
    private static bool TravelDone() => !_travelling;

    private static IEnumerator Travel(float metres, float wait)
    {
        // Offset along x only. With metres 2000, the target is the arena spot plus (2000, 80, 0).
        var goAway = TestArena.Spot + new Vector3(metres, 0f, 0f);
        yield return CaveEntryRun.TravelTo("far away", goAway + Vector3.up * 80f);
        yield return new WaitForSeconds(wait);
        TestArena.MovePlayer();
        // travelDone stays false for 3 s after the move back.
        yield return new WaitForSeconds(3f);
        ModLog.Info($"DepositPersistTestHooks: travelled {metres:0} m away for {wait:0} s and back");
        // Cleared only when the coroutine gets this far; if it stops earlier, every later call
        // answers "still travelling".
        _travelling = false;
    }
}
