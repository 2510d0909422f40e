using System.Collections;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    internal static partial class ModTestHooks
    {
        /// <summary>
        /// The run behind spawnNear: one object of the named prefab every waitSeconds, on the
        /// ground 5 to 10 m around the local player, counting _spawnLeft down to 0. An unknown
        /// prefab or a missing player ends the run at once.
        /// </summary>
        private static IEnumerator SpawnNearRun(string name, int count, float waitSeconds)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            for (int i = 0; i < count && prefab != null && Player.m_localPlayer != null; i++)
            {
                Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(5f, 10f);
                Vector3 at = Player.m_localPlayer.transform.position + new Vector3(ring.x, 0f, ring.y);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000)) at.y = ground + 0.2f;
                Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                _spawnLeft = count - i - 1;
                ModLog.Verbose("ModTestHooks: spawned " + name + " at " + at.ToString("0.0") + ", " + _spawnLeft + " left");
                yield return new WaitForSeconds(waitSeconds);
            }
            if (_spawnLeft > 0) ModLog.Warn("ModTestHooks: spawn run of " + name + " ended with " + _spawnLeft + " left (" + (prefab == null ? "no such prefab" : "no player") + ")");
            _spawnLeft = 0;
        }
    }
}
