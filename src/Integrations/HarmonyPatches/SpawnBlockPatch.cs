using GunPowdered.Core;
using TestHooks = GunPowdered.Testing.TestHooks;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

// Test harness only: while TestHooks.SpawnBlock is active, a creature spawns only if the
// block allows its prefab at that point.
[HarmonyPatch(typeof(SpawnSystem), "Spawn")]
internal static class SpawnBlockPatch
{
    /// <summary>
    /// Returning false stops this spawn; while the block is not active every spawn proceeds.
    /// </summary>
    static bool Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
    {
        if (!TestHooks.SpawnBlock.Active) { if (RuleLog.Due("SpawnBlockPatch.Prefix:19", 5d)) ModLog.Every("SpawnBlockPatch.Prefix:19", 5d, $"SpawnBlockPatch.Prefix: returns {!TestHooks.SpawnBlock.Active} because !SpawnBlock.Active (line 19)"); return true; }
        string prefab = critter != null && critter.m_prefab != null ? critter.m_prefab.name : "<none>";
        bool allow = TestHooks.SpawnBlock.Allows(prefab, spawnPoint);
        if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(SpawnBlockPatch)}.{nameof(Prefix)}: returns {allow} (line 21)");
        return allow;
    }
}
