/*
 * Counts down a thrown grenade's fuse on the client that owns its network object, then detonates
 * it where it lies. Setup writes the fuse length and the moment it was lit into the object's
 * shared network data, and Update compares them with network time each frame. Update also shows a
 * spark every 0.35 s and calls Burst once the fuse is spent. Burst spawns the explosion prefab for
 * the thrower, places a crater and destroys the network object.
 */
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Grenades.Infrastructure
{
    // A Spiked Grenade burns its fuse from the moment it is set up and then
    // bursts where it lies, with the blast and the crater of the Dynamite.
    internal sealed class GrenadeFuse : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// Keys into the network data: the lit moment is network time in whole milliseconds, stored
        /// as a long, and the fuse is in seconds, stored as a float.
        /// </summary>
        internal const string LitKey = "gp_gren_lit";
        internal const string FuseKey = "gp_gren_fuse";
        private const float SparkEvery = 0.35f;

        private ZNetView _nview;
        private Character _owner;
        private float _nextSpark;
        /// <summary>
        /// Set first in Burst so that Update stops at its first check and the grenade bursts only
        /// once.
        /// </summary>
        private bool _burst;

        /// <summary>
        /// Static, so these counters are shared by every grenade.
        /// </summary>
        internal static int Bursts { get; private set; }
        internal static float LastFuse { get; private set; }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            ModLog.Verbose("GrenadeFuse.Awake: at " + transform.position.ToString("0.0")
                + ", network view " + (_nview != null && _nview.IsValid()));
        }

        // Lights the fuse, whose length depends on the thrower's Explosives
        // skill, and trains that skill for the local player.
        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData,
                          ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            _owner = owner;
            float fuse = SkillRules.GrenadeFuseSeconds(GunSkills.Level(owner, GunSkills.Explosives));
            LastFuse = fuse;
            // Only the owner writes the shared data; for a grenade set up elsewhere, the owner's
            // Update stores the lit time later.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                _nview.GetZDO().Set(FuseKey, fuse);
                _nview.GetZDO().Set(LitKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            }
            // The skill is raised only when the thrower is the local player.
            if (owner == Player.m_localPlayer)
                GunSkills.Raise(owner, GunSkills.Explosives, 1f);
            ModLog.Info("GrenadeFuse: a Spiked Grenade landed at " + transform.position.ToString("0.0")
                + ", fuse " + fuse.ToString("0.00") + " s (thrower "
                + (owner != null ? owner.name : "nobody") + ")");
        }

        public string GetTooltipString(int itemQuality) { return ""; }

        private void Update()
        {
            // Only the owner counts down, so at most one client bursts a given grenade.
            if (_burst || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                if (RuleLog.Due("GrenadeFuse.Update:skip", 2.0)) ModLog.Every("GrenadeFuse.Update:skip", 2.0, "GrenadeFuse.Update: burst, no view or not the owner - returns");
                return;
            }

            ZDO zdo = _nview.GetZDO();
            long lit = zdo.GetLong(LitKey, -1L);
            // Minus one is the default read back when no lit time was ever stored.
            if (lit < 0)
            {
                zdo.Set(LitKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
                ModLog.Verbose("GrenadeFuse: no lit time (set up on another client) - starts now");
                return;
            }
            // Fuse left = fuse minus seconds since lit, e.g. fuse 2.5 s, lit at 1000000 ms, now
            // 1001.0 s gives 2.5 - 1.0 = 1.5 s. A missing fuse counts as 3 s.
            double burning = zdo.GetFloat(FuseKey, 3f) - (ZNet.instance.GetTimeSeconds() - lit / 1000.0);

            // _nextSpark starts at zero, so the first counted frame sparks at once.
            if (Time.time >= _nextSpark)
            {
                _nextSpark = Time.time + SparkEvery;
                Spark();
            }
            if (burning > 0d)
            {
                if (RuleLog.Due("GrenadeFuse.Update:burning", 2.0)) ModLog.Every("GrenadeFuse.Update:burning", 2.0, "GrenadeFuse: " + burning.ToString("0.0") + " s of fuse left");
                return;
            }
            Burst();
        }

        // The flame of a lit torch, shown just above the grenade.
        private void Spark()
        {
            var fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_torch_hit") : null;
            if (fx == null)
            {
                if (RuleLog.Due("GrenadeFuse.Spark:none", 2.0)) ModLog.Every("GrenadeFuse.Spark:none", 2.0, "GrenadeFuse.Spark: no vfx_torch_hit - returns");
                return;
            }
            Instantiate(fx, transform.position + Vector3.up * 0.15f, Quaternion.identity);
        }

        // The blast and the crater of the Dynamite, then the grenade is gone.
        private void Burst()
        {
            _burst = true;
            var shell = GrenadeSetup.Explosion;
            // Without the prefab there is no blast, but the crater is still placed and the grenade
            // still removed.
            if (shell != null)
            {
                var burst = Instantiate(shell, transform.position, Quaternion.identity);
                var blast = burst.GetComponentInChildren<IProjectile>();
                // The blast gets the thrower but no velocity, hit data or item.
                if (blast != null)
                    blast.Setup(_owner, Vector3.zero, 0f, null, null, null);
            }
            bool hole = CraterPlacer.Place(GrenadeSetup.Crater, transform.position,
                ModSettings.GrenadeCraterDepth.Value, "Spiked Grenade");
            Bursts++;
            ModLog.Info("GrenadeFuse: burst at " + transform.position.ToString("0.0")
                + ", hole " + hole + (shell == null ? " (no blast prefab!)" : ""));
            _nview.Destroy();
        }
    }
}
