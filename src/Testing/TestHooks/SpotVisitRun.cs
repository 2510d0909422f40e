/*
 * Start picks the spot list for a kind, clamps the count, and resets the shared state. It then
 * launches Run on the plugin's coroutine host. Run visits the spots in order, adds one (location
 * prefab, mud, under-water) entry per spot to _seen, and lowers _left after each visit. Left
 * exposes _left for polling, and Verdict judges _seen against a named rule once _left is zero.
 * _kind, _left and _seen are static and shared by all three hooks, so Start refuses to begin while
 * _left is above zero.
 */
using System.Collections;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Game check of the sampling spots: for every spot of a kind, travel to it, wait up to 20 s for
/// the game to place the location, wait 6 s more, then count the mud within 25 m of the spot and
/// how much of it is under the water.
///
/// <para>
/// GunPowdered.visitSpots("geyser", 8) returns "started 8"; GunPowdered.visitLeft counts down to 0,
/// then GunPowdered.visitVerdict gives the result.
/// </para>
/// </summary>
internal static class SpotVisitRun
{
    /// <summary>How long to wait for the game to place the location, in seconds.</summary>
    private const float WaitLocation = 20f;
    /// <summary>How long to wait after that before counting the mud.</summary>
    private const float WaitPlace = 6f;
    /// <summary>Wait after moving the player away, before the next travel.</summary>
    private const float WaitBack = 3f;
    /// <summary>Mud within this many metres of a spot is counted.</summary>
    private const float CountMetres = 25f;

    /// <summary>
    /// Spots still to visit: set to n by Start and counted down by Run. Zero means idle, either
    /// before any start or after the last spot.
    /// </summary>
    private static int _left;

    /// <summary>Spots per kind.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Vector3[]> Spots = new()
    {
        ["geyser"] = new[]
        {
            new Vector3(-3575, 30, 971), new Vector3(-3573, 29, 872), new Vector3(-3271, 30, -745),
            new Vector3(-4415, 29, -964), new Vector3(-4532, 30, -1176), new Vector3(-4632, 31, -1196),
            new Vector3(-4607, 29, -1281), new Vector3(-1538, 29, -2663),
        },
        ["pileWet"] = new[]
        {
            new Vector3(-2423, 31, -11), new Vector3(-4427, 31, -1073), new Vector3(-4613, 31, -1141), new Vector3(-4718, 31, -1272),
            new Vector3(-3839, 31, 497), new Vector3(-3827, 31, 833), new Vector3(-3520, 31, 884), new Vector3(-3506, 31, 820),
        },
        ["pileDry"] = new[] { new Vector3(-1398, 192, 640), new Vector3(-1538, 259, 764), new Vector3(-1288, 183, 1209) },
    };

    /// <summary>
    /// Kind of the current or last run; used in the per-spot log tags and in the verdict log line.
    /// </summary>
    private static string _kind = "";
    /// <summary>
    /// One entry per visited spot, in visit order. loc is the location's prefab name, or "none"
    /// when no location was found.
    /// </summary>
    private static readonly System.Collections.Generic.List<(string loc, int mud, int wet)> _seen = new();

    [TestHook("GunPowdered.visitSpots")]
    private static string Start(string kind, int count)
    {
        ModLog.Verbose($"SpotVisitRun.Start(kind={kind}, count={count})");
        // Refusing a second start keeps two coroutines from writing the same shared _seen and
        // _left.
        if (_left > 0)
        {
            return $"FAIL: a spot visit is still going ({_left} left)";
        }
        if (!Spots.TryGetValue(kind, out Vector3[] spots))
        {
            string r = $"FAIL: no spots for {kind}";
            if (RuleLog.Due("SpotVisitRun.Start:39", 2.0))
            {
                ModLog.Every("SpotVisitRun.Start:39", 2.0, $"SpotVisitRun.Start: returns {r} because !Spots.TryGetValue(kind, out var spots) (line 39)");
            }
            return r;
        }
        // The count is clamped to 1..spot count, e.g. visitSpots("pileDry", 8) starts 3 and
        // visitSpots("geyser", 0) starts 1.
        int n = Mathf.Clamp(count, 1, spots.Length);
        _kind = kind;
        // _left is set here, before the coroutine runs, so a visitLeft call right after the start
        // already sees n.
        _left = n;
        _seen.Clear();
        Plugin.Instance.StartCoroutine(Run(spots, n));
        string result = "started " + n;
        if (RuleLog.Due("SpotVisitRun.Start:43", 2.0))
        {
            ModLog.Every("SpotVisitRun.Start:43", 2.0, $"SpotVisitRun.Start: returns {result} (line 43)");
        }
        return result;
    }

    [TestHook("GunPowdered.visitLeft")]
    private static int Left() => _left;

    /// <summary><c>ok</c>, or <c>bad: ...</c> naming the first spot that broke the rule.</summary>
    [TestHook("GunPowdered.visitVerdict")]
    private static string Verdict(string rule)
    {
        // A run still going, or an empty history, is reported first. The loop below only runs
        // while bad is empty, so only the first broken spot is named.
        string bad = _left > 0 ? $"still visiting, {_left} left" : _seen.Count == 0 ? "no spot visited" : "";
        for (int i = 0; bad.Length == 0 && i < _seen.Count; i++)
        {
            var s = _seen[i];
            // A spot without a location fails under every rule.
            if (s.loc == "none")
            {
                bad = $"spot {i}: no location found";
            }
            else if (rule == "noMud" && s.mud > 0)
            {
                bad = $"spot {i} ({s.loc}): {s.mud} mud";
            }
            else if (rule != "noMud" && s.mud == 0)
            {
                bad = $"spot {i} ({s.loc}): no mud";
            }
            else if (rule == "mudEachWet" && s.wet < s.mud)
            {
                bad = $"spot {i} ({s.loc}): {s.mud - s.wet} of {s.mud} mud not under water";
            }
        }
        string all = string.Join("; ", _seen.ConvertAll(s => $"{s.loc} mud {s.mud} wet {s.wet}"));
        string result = bad.Length == 0 ? "ok" : "bad: " + bad;
        ModLog.Info($"SpotVisitRun: {_kind} verdict {rule} -> {result} ({all})");
        return result;
    }

    private static IEnumerator Run(Vector3[] spots, int n)
    {
        for (int i = 0; i < n; i++)
        {
            Vector3 pos = spots[i];
            string tag = $"{_kind} #{i}";
            // m_generatedZones is read by reflection and its Contains is invoked by name, to check
            // whether the spot's zone existed before the trip; the flag only feeds the log line.
            object generated = ZoneSystem.instance != null
                ? AccessTools.Field(typeof(ZoneSystem), "m_generatedZones")?.GetValue(ZoneSystem.instance)
                : null;
            bool zoneAlreadyThere = generated != null &&
                                    (bool)generated.GetType().GetMethod("Contains").Invoke(generated, new object[] { ZoneSystem.GetZone(pos) });
            ModLog.Info($"SpotVisitRun: {tag} zone generated before the visit: {zoneAlreadyThere}" +
                        (zoneAlreadyThere ? " (generated while the player was elsewhere - its mud was placed then)" : ""));
            // Arrive 3 m above the spot, then poll for the location.
            yield return CaveEntryRun.TravelTo(tag, pos + Vector3.up * 3f);
            Location loc = null;
            float waited = 0f;
            // Polls every 0.5 s until WaitLocation, so at most 40 checks. If nothing turns up, loc
            // stays null and the spot is recorded as "none".
            while (loc == null && waited < WaitLocation)
            {
                loc = Location.GetLocation(pos, false);
                if (loc == null)
                {
                    waited += 0.5f;
                    yield return new WaitForSeconds(0.5f);
                }
            }
            yield return new WaitForSeconds(WaitPlace);
            int mud = 0;
            int wet = 0;
            // Mud below this height counts as under water; 30 is used when there is no ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (ZNetView nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Only objects whose name starts with the mud prefix count, and distance is
                // measured in 3D from the spot, height included.
                if (nv == null || !nv.name.StartsWith("GP_SulfurousMud") || Vector3.Distance(nv.transform.position, pos) > CountMetres)
                {
                    if (RuleLog.Due("SpotVisitRun.Run:90", 2.0))
                    {
                        ModLog.Every("SpotVisitRun.Run:90", 2.0, "SpotVisitRun.Run: skips to the next item (continue) because nv == null || !nv.name.StartsWith(\"GP_SulfurousMud\") || Vector3.Distance(nv.transform.position, pos) > CountMetres (line 90)");
                    }
                    continue;
                }
                mud++;
                if (nv.transform.position.y < water)
                {
                    wet++;
                }
            }
            _seen.Add((loc != null ? Utils.GetPrefabName(loc.gameObject) : "none", mud, wet));
            ModLog.Info($"SpotVisitRun: {tag} at {pos:0}: location {(loc != null ? loc.name : "none")} after {waited:0.0} s, " +
                        $"mud {mud} (under water {wet}) within {CountMetres} m");
            // The player is moved off and the wait finishes before _left is lowered, so the count
            // drops only once the visit is fully over.
            TestArena.MovePlayer();
            yield return new WaitForSeconds(WaitBack);
            // e.g. with n = 8, _left becomes 7 after spot 0 and 0 after spot 7.
            _left = n - i - 1;
            loc = null;
        }
        // Leaves _left at zero when the loop ends, which Start and Verdict read as idle.
        _left = 0;
    }
}
