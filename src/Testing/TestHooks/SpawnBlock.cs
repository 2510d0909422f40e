using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Test guard that refuses spawns within a radius of the player for a limited time, so a test
/// runs in a clean world. Arming it also removes the falling lava rocks already near the player.
/// </summary>
internal static class SpawnBlock
{
    /// <summary>The hook disarms itself after this long, whatever the test does.</summary>
    internal const float MaxSeconds = 300f;

    private const string LavaRockPrefab = "LavaRock";

    private static float _radius;
    /// <summary>
    /// Game time from Time.time; the window ends on its own at this moment even if Disarm is never
    /// called.
    /// </summary>
    private static float _until;

    /// <summary>Spawns stopped since <see cref="Arm"/>, for the log.</summary>
    internal static int Blocked { get; private set; }

    /// <summary>True while spawns are being refused.</summary>
    internal static bool Active => _radius > 0f && Time.time < _until;

    /// <summary>
    /// Turns the guard on, shielding everything within <paramref name="radius"/> metres of the
    /// current player position, and removes the lava rocks already surrounding it.
    /// </summary>
    internal static string Arm(float radius)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"SpawnBlock.{nameof(Arm)}(radius={radius})");
        }
        // Re-arming while still active keeps the skip count; only a fresh window starts it from
        // zero.
        if (!Active)
        {
            Blocked = 0;
        }
        _radius = radius;
        // Every Arm restarts the full window and replaces the radius.
        _until = Time.time + MaxSeconds;
        int removed = RemoveLavaRocks(radius);
        string result = $"spawns blocked within {radius:0} m for {MaxSeconds:0} s, " +
                        $"removed {removed} falling lava rock(s), active {Active}";
        ModLog.Info("SpawnBlock: " + result);
        return result;
    }

    /// <summary>Turns the guard off; everything spawns as normal again.</summary>
    internal static bool Disarm()
    {
        bool wasActive = Active;
        // A zero radius makes Active false at once, whatever _until holds. Blocked is kept, so it
        // can still be read.
        _radius = 0f;
        if (wasActive)
        {
            ModLog.Info($"SpawnBlock: disarmed after {Blocked} skipped spawn(s)");
        }
        bool result = !Active;
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"SpawnBlock.{nameof(Disarm)}: returns {result} (line 48)");
        }
        return result;
    }

    /// <summary>
    /// True when <paramref name="prefab"/> may be spawned at <paramref name="spawnPoint"/>.
    /// During an armed window a spawn inside the shield is skipped; everywhere else spawns
    /// pass through untouched.
    /// </summary>
    internal static bool Allows(string prefab, Vector3 spawnPoint)
    {
        Player p = Player.m_localPlayer;
        // Distance is taken from where the player is now, so the shield moves with them. It is
        // measured on the ground plane only. Without a local player it is infinite and every spawn
        // passes.
        float distance = p != null ? Flat(spawnPoint - p.transform.position) : float.PositiveInfinity;
        // A spawn exactly at the radius is still skipped; a radius of zero or less never blocks.
        bool result = !Active || distance > _radius;
        if (result)
        {
            if (RuleLog.Due("SpawnBlock.Allows:60", 5.0))
            {
                ModLog.Every("SpawnBlock.Allows:60", 5.0, $"SpawnBlock.{nameof(Allows)}: returns {result} because !Active || distance > _radius (line 60)");
            }
            return result;
        }
        Blocked++;
        ModLog.Info($"SpawnBlock: spawn of {prefab} at {spawnPoint:F0} skipped, " +
                    $"{distance:F0} m from the player ({Blocked} since armed)");
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"SpawnBlock.{nameof(Allows)}: returns {result} (line 63)");
        }
        return result;
    }

    /// <summary>
    /// Claims and destroys every falling lava rock within <paramref name="radius"/> metres of
    /// the player.
    /// </summary>
    private static int RemoveLavaRocks(float radius)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"SpawnBlock.{nameof(RemoveLavaRocks)}(radius={radius})");
        }
        Player p = Player.m_localPlayer;
        if (p == null || ZNetScene.instance == null)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"SpawnBlock.{nameof(RemoveLavaRocks)}: returns 0 because player == null || ZNetScene.instance == null (line 71)");
            }
            return 0;
        }
        int removed = 0;
        // Only objects instantiated at this moment are seen.
        foreach (ZNetView nv in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (nv == null || !nv.IsValid() || Utils.GetPrefabName(nv.gameObject) != LavaRockPrefab)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"SpawnBlock.{nameof(RemoveLavaRocks)}: skips to the next object (continue) because nv == null || !nv.IsValid() || Utils.GetPrefabName(nv.gameObject) != LavaRockPrefab (line 75)");
                }
                continue;
            }
            if (Flat(nv.transform.position - p.transform.position) > radius)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"SpawnBlock.{nameof(RemoveLavaRocks)}: skips to the next object (continue) because Flat(nv.transform.position - player.transform.position) > radius (line 76)");
                }
                continue;
            }
            ModLog.Verbose("SpawnBlock: removes a falling lava rock at " + nv.transform.position.ToString("0"));
            // Ownership is claimed first so this client is the owner when the networked object is
            // destroyed.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
            removed++;
        }
        int result = removed;
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"SpawnBlock.{nameof(RemoveLavaRocks)}: returns {result} (line 82)");
        }
        return result;
    }

    /// <summary>
    /// Horizontal distance on x and z only; an offset of (3, 40, 4) gives 5.
    /// </summary>
    private static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;
}
