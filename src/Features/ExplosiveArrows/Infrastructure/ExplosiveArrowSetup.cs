using GunPowdered.Configuration;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.ExplosiveArrows.Infrastructure
{
    // The arrow keeps the vanilla arrow's own flight, and its Aoe is a copy of
    // a vanilla bomb blast with the terrain work stripped: it hurts props but
    // not the ground, the shooter or friends, all in the one ball of radius
    // m_radius.
    internal static class ExplosiveArrowSetup
    {
        /// <summary>
        /// Prefab ids of the clones this arrow uses.
        /// </summary>
        internal const string ProjectileId = "GP_ExplosiveArrow_projectile";
        internal const string ExplosionId = "GP_ExplosiveArrow_explosion";

        /// <summary>
        /// These clones are held for the process, so a repeated Configure reuses them instead of
        /// cloning again.
        /// </summary>
        private static GameObject _item;
        private static GameObject _projectile;
        private static GameObject _explosion;

        internal static GameObject Item { get { return _item; } }
        internal static GameObject Projectile { get { return _projectile; } }
        internal static GameObject Explosion { get { return _explosion; } }

        /// <summary>
        /// True only when both clones exist and Apply succeeded. The item is stored before any
        /// check, so a later Apply works on it.
        /// </summary>
        internal static bool Configure(GameObject itemPrefab)
        {
            _item = itemPrefab;

            ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
            GameObject vanilla = drop != null
                ? drop.m_itemData.m_shared.m_attack.m_attackProjectile
                : null;
            // Covers both a missing ItemDrop and an attack with no projectile.
            if (vanilla == null)
            {
                ModLog.Error("ExplosiveArrowSetup: the arrow has no vanilla flight"
                             + " to copy - it cannot be shot");
                return false;
            }

            if (_projectile == null)
            {
                _projectile = KyPrefabs.Clone(ProjectileId, vanilla);
            }
            if (_explosion == null)
            {
                // CloneFirst may return null; the burst is then left out and Apply reports false.
                _explosion = CloneFirst(ExplosionId, ExplosionBases);
            }
            if (_projectile != null)
            {
                KyPrefabs.Add(_projectile);
            }
            if (_explosion != null)
            {
                // Runs on every Configure; on a prefab that is already stripped it finds nothing
                // to remove.
                StripTerrainWork(_explosion);
                KyPrefabs.Add(_explosion);
            }

            // The arrow look: the flight keeps the arrow's own trail and sound
            // and gets the same visible body (a copy of the item's own
            // gp_model), with every renderer that is not a trail switched off.
            bool look = ArrowLook(itemPrefab, _projectile);

            // Apply reads the settings on each call, so calling it again picks up changed values.
            bool applied = Apply();
            ModLog.Verbose("ExplosiveArrowSetup: configured - flight "
                           + (_projectile != null) + " (from " + vanilla.name
                           + "), burst " + (_explosion != null)
                           + ", arrow look " + look + ", applied " + applied);
            return _projectile != null && _explosion != null && applied;
        }

        /// <summary>
        /// Writes item damage, projectile wiring and blast values. It is false when a prefab is
        /// missing, the burst has no Aoe, or the flight has no Projectile.
        /// </summary>
        internal static bool Apply()
        {
            if (RuleLog.Due("ExplosiveArrowSetup.Apply", 2f)) ModLog.Every("ExplosiveArrowSetup.Apply", 2f, "ExplosiveArrowSetup.Apply()");
            if (_item == null || _projectile == null || _explosion == null)
            {
                return false;
            }
            ItemDrop.ItemData.SharedData shared = _item.GetComponent<ItemDrop>().m_itemData.m_shared;
            // A fresh struct, so every damage type other than pierce is zero.
            shared.m_damages = new HitData.DamageTypes
            {
                // the shot itself hits for pierce only
                m_pierce = ModSettings.ExplosiveArrowPierce.Value
            };
            shared.m_attack.m_attackProjectile = _projectile;

            Projectile flight = _projectile.GetComponent<Projectile>();
            if (flight != null)
            {
                // A chance of 1 means every hit spawns the burst. The arrow neither drops back as
                // an item nor stays stuck.
                flight.m_spawnOnHit = _explosion;
                flight.m_spawnOnHitChance = 1f;
                flight.m_spawnCount = 1;
                flight.m_respawnItemOnHit = false;
                flight.m_stayAfterHitStatic = false;
                flight.m_stayAfterHitDynamic = false;
                // no blast on a timeout - the arrow bursts on impact only
                flight.m_spawnOnTtl = false;
            }

            Aoe aoe = _explosion.GetComponent<Aoe>();
            if (aoe == null)
            {
                if (RuleLog.Due("ExplosiveArrowSetup.Apply:74", 2f)) ModLog.Every("ExplosiveArrowSetup.Apply:74", 2f, "ExplosiveArrowSetup.Apply: returns false because blast == null (line 74)");
                return false;
            }
            // The blast values below are set here directly instead of being taken from the attack.
            aoe.m_useAttackSettings = false;
            aoe.m_radius = ModSettings.ExplosiveArrowRadius.Value;
            aoe.m_damage = new HitData.DamageTypes
            {
                m_blunt = ModSettings.ExplosiveArrowBlunt.Value,
                m_fire = BurnRules.Total(ModSettings.ExplosiveArrowFire.Value)
            };
            aoe.m_toolTier = 0;
            aoe.m_hitProps = true;
            aoe.m_hitTerrain = false;
            aoe.m_spawnOnHitTerrain = null;
            aoe.m_statusEffect = "";
            aoe.m_hitOwner = false;
            aoe.m_hitFriendly = false;
            aoe.m_ignorePVP = false;
            aoe.m_hitAfterTtl = false;

            // The Aoe is configured even when the flight has no Projectile, but the result is then
            // false.
            bool done = flight != null && aoe.m_hitProps
                        && Mathf.Approximately(aoe.m_radius, ModSettings.ExplosiveArrowRadius.Value);
            if (RuleLog.Due("ExplosiveArrowSetup.Apply:87", 2f)) ModLog.Every("ExplosiveArrowSetup.Apply:87", 2f, string.Format("ExplosiveArrowSetup.Apply: returns {0} (line 87)", done));
return done;
        }

        // A copy of the item's own visible arrow as the projectile's body: the
        // flight prefab keeps its trail and sound children and gets the model
        // inside its visual holder, and every other renderer is turned off.
        // The copy loses its colliders and rigidbodies. Particle and trail
        // renderers keep running. False means the item has no match for it.
        private static bool ArrowLook(GameObject item, GameObject flightPrefab)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowSetup.ArrowLook(item=" + RuleLog.Shown(item) + ", flightPrefab=" + RuleLog.Shown(flightPrefab) + ")");
            // Transform.Find without a path looks only at direct children.
            Transform model = item.transform.Find("gp_model");
            Projectile vanilla = flightPrefab != null ? flightPrefab.GetComponent<Projectile>() : null;
            if (model == null || vanilla == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowSetup.ArrowLook: returns false because model == null || flight == null (line 96)");
return false;
            }
            Transform parent = vanilla.m_visual != null
                ? vanilla.m_visual.transform
                : flightPrefab.transform;
            // An existing copy means the look was already applied, so repeated Configure calls add
            // no second body.
            if (parent.Find("gp_model") != null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowSetup.ArrowLook: returns true because parent.Find(\"gp_model\") != null (line 98)");
return true;
            }

            // Renderers are switched off before the copy is added, so the copy's own renderers are
            // not caught by this loop.
            foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer)
                    && !(renderer is TrailRenderer))
                {
                    renderer.enabled = false;
                }
            }
            GameObject copy = Object.Instantiate(model.gameObject, parent);
            copy.name = "gp_model";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                // DestroyImmediate removes these at once, so the prefab carries none by the time
                // it is spawned or cloned.
                Object.DestroyImmediate(collider);
            }
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }
            if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowSetup.ArrowLook: returns true (line 107)");
return true;
        }

        /// <summary>
        /// Clones the first base that exists and clones. If none does, it logs an error and returns
        /// null.
        /// </summary>
        private static GameObject CloneFirst(string id, string[] bases)
        {
            foreach (string b in bases)
            {
                if (KyPrefabs.Get(b) == null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowSetup.CloneFirst: skips to the next item (continue) because KyPrefabs.Get(b) == null (line 114)");
continue;
                }
                GameObject clone = KyPrefabs.Clone(id, b);
                if (clone != null)
                {
                    GameObject result = clone;
                    if (RuleLog.IsOn()) ModLog.Verbose(string.Format("ExplosiveArrowSetup.CloneFirst: returns {0} because clone != null (line 116)", result));
return result;
                }
            }
            ModLog.Error("ExplosiveArrowSetup: no vanilla base for " + id);
            return null;
        }

        // Vanilla dynamite also destroys terrain - the burst of this arrow must not.
        private static void StripTerrainWork(GameObject explosion)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ExplosiveArrowSetup.StripTerrainWork(explosion=" + RuleLog.Shown(explosion) + ")");
            // Includes inactive children.
            foreach (TerrainOp op in explosion.GetComponentsInChildren<TerrainOp>(true))
            {
                Object.DestroyImmediate(op);
            }
        }

        // The burst cloned in preference order: dynamite, the bilebomb's
        // explosion, the oozebomb's.
        private static readonly string[] ExplosionBases = new string[]
        {
            "bombdynamite_explosion",
            "bilebomb_explosion",
            "oozebomb_explosion"
        };
    }
}
