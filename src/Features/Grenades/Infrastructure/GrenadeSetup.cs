using System;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Integrations.Items;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Grenades.Infrastructure
{
    /// <summary>
    /// Holds the grenade prefabs. Configure builds them and Apply pushes the settings onto them;
    /// the landed pot and the crater are built once and kept across calls.
    /// </summary>
    internal static class GrenadeSetup
    {
        // All ids are GP_-prefixed.
        internal const string ProjectileId = "GP_SpikedGrenade_projectile";
        internal const string ExplosionId = "GP_SpikedGrenade_explosion";
        internal const string CraterId = "GP_SpikedGrenade_crater";
        private static GameObject _projectile;
        private static GameObject _explosion;
        private static GameObject _item;       // the spiked pot, held on the belt and thrown

        // A landed grenade: the spiked pot's model on its own physics, waiting on its fuse.
        private static GameObject _landed;

        internal static GameObject Crater => _crater;
        internal static GameObject Landed => _landed;

        // Empty persistent prefab, stripped of colliders and renderers, given the item's model,
        // a sphere collider, a rigidbody, ZSyncTransform, the item layer and a GrenadeFuse.
        private static GameObject MakeLanded(GameObject item)
        {
            // A null result is allowed: Apply then makes a projectile hit spawn the explosion
            // directly.
            var landed = KyPrefabs.CreateEmpty(LandedId, true);
            if (landed == null)
            {
                ModLog.Warn("GrenadeSetup: the landed grenade could not be made - it bursts on impact as before");
                return null;
            }

            var view = landed.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = false;

            // Everything visual or solid is stripped before the model copy is added, so only that
            // copy and the sphere below give the pot its look and shape.
            foreach (var col in landed.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            foreach (var rend in landed.GetComponentsInChildren<Renderer>(true))
                UnityEngine.Object.DestroyImmediate(rend);
            foreach (var mf in landed.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(mf);

            // The visual model, as the item carries it: the bundle's plain model child, copied
            // to the landed node at the pot's centre height.
            var model = item != null ? item.transform.Find("gp_model") : null;
            if (model != null)
            {
                var copy = UnityEngine.Object.Instantiate(model.gameObject, landed.transform);
                copy.name = "gp_model";
                // The model's origin sits 0.065 above the node; the hand model is placed with the
                // same offset, subtracted instead.
                copy.transform.localPosition = UnityEngine.Vector3.up * PotCentreHeight;
                copy.transform.localRotation = UnityEngine.Quaternion.identity;
                // The copy's colliders go so the sphere alone collides; renderers are forced on
                // whatever state the bundle left them in.
                foreach (var col in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                foreach (var rend in copy.GetComponentsInChildren<Renderer>(true))
                    rend.enabled = true;
            }

            // Own physics: a sphere the pot rests on.
            var physCol = landed.AddComponent<SphereCollider>();
            // A radius equal to the centre height puts the sphere's bottom at the node origin
            // (0.12 - 0.12 = 0), so the node rests on the ground.
            physCol.radius = 0.12f;
            physCol.center = UnityEngine.Vector3.up * 0.12f;
            var rb = landed.AddComponent<Rigidbody>();
            rb.mass = 2.0f;
            rb.linearDamping = 1.0f;
            rb.angularDamping = 5.0f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Frozen rotation keeps the pot upright; the damping slows sliding after it lands.
            rb.constraints = RigidbodyConstraints.FreezeRotation;
            var sync = landed.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            int itemLayer = UnityEngine.LayerMask.NameToLayer("item");
            // NameToLayer gives -1 for an unknown layer; the layers are then left as they are.
            if (itemLayer >= 0)
                foreach (var tr in landed.GetComponentsInChildren<Transform>(true))
                    tr.gameObject.layer = itemLayer;

            landed.AddComponent<GrenadeFuse>();
            KyPrefabs.Add(landed);
            ModLog.Info("GrenadeSetup: landed grenade " + LandedId +
                " made (model " + (model != null) + ")");
            return landed;
        }

        private static GameObject _crater;
        internal const string LandedId = "GP_SpikedGrenade_landed";

        // Clone bases - first one found wins.
        private static readonly string[] ProjectileBases = { "oozebomb_projectile", "bilebomb_projectile" };
        private static readonly string[] ExplosionBases = { "bombdynamite_explosion", "bilebomb_explosion", "oozebomb_explosion" };

        // The explosion clone must carry no terrain work: its TerrainOps are removed.
        // The pot's centre height above the model's origin.
        private const float PotCentreHeight = 0.065f;
        /// <summary>
        /// Stays false until the first Apply, so ApplyIfChanged never mistakes the zeroed Applied
        /// array for a match.
        /// </summary>
        private static bool _everApplied;

        /// <summary>
        /// Starts at 0, which gives the projectile no drag. It is read into the compared values, so
        /// moving the slider triggers a re-apply.
        /// </summary>
        internal static float TestFlightDrag { get; set; }   // probe slider - the projectile's flight drag
        internal static GameObject Item => _item;
        internal static GameObject Projectile => _projectile;
        internal static GameObject Explosion => _explosion;

        // The registry's hook when the item lands, and the config hook after.
        internal static bool Configure(GameObject itemPrefab)
        {
            _item = itemPrefab;
            _explosion = CloneFirst(ExplosionId, ExplosionBases);
            _projectile = CloneFirst(ProjectileId, ProjectileBases);
            // Terrain ops are removed from each fresh clone; the crater does the digging instead.
            if (_explosion != null) StripTerrainWork(_explosion);
            bool model = AttachHandModel(itemPrefab);
            // Built only once. If building fails, the next Configure tries again.
            if (_landed == null) _landed = MakeLanded(itemPrefab);
            // The hole the burst digs - made by the dynamite setup.
            if (_crater == null) _crater = DynamiteSetup.OtherCrater(CraterId);
            bool ok = Apply();
            ModLog.Verbose("GrenadeSetup: configured - item " + (_item != null) +
                ", projectile " + (_projectile != null) + ", explosion " + (_explosion != null) +
                ", values applied " + ok + ", hand model " + model);
            // A missing hand model or landed pot does not fail this; only the three prefabs and
            // Apply count.
            return _item != null && _projectile != null && _explosion != null && ok;
        }

        // The hand model: a copy of the bundle's model child under the item's attach, positioned
        // where the vanilla ball sits. Once only: a second call finds the model already there.
        private static bool AttachHandModel(GameObject item)
        {
            var attach = item.transform.Find("attach");
            var model = item.transform.Find("gp_model");
            if (attach == null || model == null)
            {
                ModLog.Warn("GrenadeSetup: no hand model - attach " + (attach != null) +
                    ", bundle model " + (model != null));
                return false;
            }
            // Already attached on an earlier call, so nothing is copied twice.
            if (attach.Find("gp_model") != null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("GrenadeSetup.AttachHandModel: returns true because attach.Find(\"gp_model\") != null (line 222)");
                return true;
            }

            // The first renderer under attach counts as the vanilla ball. Without one, the model
            // goes at attach's origin.
            var vanilla = attach.GetComponentInChildren<Renderer>(true);
            var ballAt = vanilla != null
                ? attach.InverseTransformPoint(vanilla.transform.position)
                : UnityEngine.Vector3.zero;

            var copy = UnityEngine.Object.Instantiate(model.gameObject, attach);
            copy.name = "gp_model";
            copy.transform.localRotation = UnityEngine.Quaternion.identity;
            copy.transform.localScale = UnityEngine.Vector3.one;
            // For example, a ball at (0, 0.1, 0) puts the model origin at (0, 0.035, 0), so the
            // pot's centre lands on the ball.
            copy.transform.localPosition = ballAt - UnityEngine.Vector3.up * PotCentreHeight;
            // Takes attach's layer so the copy renders with the rest of the held item.
            foreach (var tr in copy.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = attach.gameObject.layer;
            foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            ModLog.Verbose("GrenadeSetup: hand model under attach at " +
                copy.transform.localPosition.ToString("0.000") + " (the vanilla ball was " +
                (vanilla != null ? vanilla.name : "not found") + ")");
            return attach.Find("gp_model") != null;
        }

        private static void StripTerrainWork(GameObject explosion)
        {
            int n = 0;
            foreach (var op in explosion.GetComponentsInChildren<TerrainOp>(true))
            {
                UnityEngine.Object.DestroyImmediate(op);
                n++;
            }
            ModLog.Verbose("GrenadeSetup: " + n + " terrain op(s) removed from " + explosion.name);
        }

        // True when the item is the spiked pot.
        internal static bool IsGrenade(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null &&
            string.Equals(item.m_dropPrefab.name, "GP_SpikedGrenade", StringComparison.Ordinal);

        // The values: the item's attack block points at the clones, the projectile reads
        // gravity and TTL, the Aoe carries radius and damage. Every knob re-calls this.
        // Last applied and currently wanted values, compared in ApplyIfChanged.
        private static readonly float[] Applied = new float[13];
        /// <summary>
        /// Both arrays must stay as long as the number of slots Read fills. Adding a setting means
        /// growing both arrays and Read together.
        /// </summary>
        private static readonly float[] Wanted = new float[13];

        internal static bool ApplyIfChanged()
        {
            if (RuleLog.Due("GrenadeSetup.ApplyIfChanged", 2.0)) ModLog.Every("GrenadeSetup.ApplyIfChanged", 2.0, "GrenadeSetup.ApplyIfChanged()");
            Read(Wanted);
            bool same = _everApplied;
            // CompareTo, unlike ==, counts NaN as equal to NaN, so a NaN setting does not force a
            // re-apply on every call. The comparison is exact, with no tolerance.
            for (int i = 0; same && i < Wanted.Length; i++) same = Wanted[i].CompareTo(Applied[i]) == 0;
            // When nothing changed, the result only reports whether the item exists.
            bool result = same ? _item != null : Apply();
            if (RuleLog.Due($"GrenadeSetup.ApplyIfChanged:{112}", 2.0)) ModLog.Every($"GrenadeSetup.ApplyIfChanged:{112}", 2.0, $"GrenadeSetup.ApplyIfChanged: returns {result} (line 112)");
            return result;
        }

        /// <summary>
        /// The slot order here is the only thing tying Wanted and Applied together.
        /// </summary>
        private static void Read(float[] into)
        {
            if (RuleLog.Due("GrenadeSetup.Read", 2.0)) ModLog.Every("GrenadeSetup.Read", 2.0, $"GrenadeSetup.Read(into={RuleLog.Shown(into)})");
            into[0] = ModSettings.GrenadeSpeed.Value;
            into[1] = ModSettings.GrenadeGravity.Value;
            into[2] = ModSettings.GrenadeFuseSeconds.Value;
            into[3] = ModSettings.GrenadeRadius.Value;
            into[4] = ModSettings.GrenadeBlunt.Value;
            into[5] = ModSettings.GrenadePierce.Value;
            into[6] = ModSettings.GrenadeFire.Value;
            into[7] = ModSettings.GrenadeRecoil.Value;
            into[8] = TestFlightDrag;
            into[9] = ModSettings.GrenadePickaxe.Value;
            into[10] = ModSettings.GrenadeToolTier.Value;
            into[11] = ModSettings.GrenadeCraterRadius.Value;
            into[12] = ModSettings.GrenadeCraterDepth.Value;
        }

        internal static bool Apply()
        {
            if (_item == null || _projectile == null || _explosion == null)
            {
                if (RuleLog.Due("GrenadeSetup.Apply:134", 2.0)) ModLog.Every("GrenadeSetup.Apply:134", 2.0, "GrenadeSetup.Apply: returns false because _item == null || _projectile == null || _explosion == null (line 134)");
                return false;
            }
            float vel = ModSettings.GrenadeSpeed.Value;

            // Attack block: speed, no spread, recoil - and strip what would fight
            // the arc (spread, a status effect, the item's own damage).
            var shared = _item.GetComponent<ItemDrop>().m_itemData.m_shared;
            var attack = shared.m_attack;
            attack.m_attackProjectile = _projectile;
            attack.m_projectileVel = vel;
            attack.m_projectileVelMin = vel;
            attack.m_projectileAccuracy = 0f;
            attack.m_projectileAccuracyMin = 0f;
            attack.m_randomVelocity = false;
            // Forward, level.
            attack.m_launchAngle = 0f;
            attack.m_recoilPushback = ModSettings.GrenadeRecoil.Value;
            // No damage and no status effect from the thrown item itself.
            shared.m_damages = default;
            shared.m_attackStatusEffect = null;

            // Projectile: configured gravity and fuse, never bounce; the TTL spawns the burst,
            // a hit spawns the landed pot (or the burst when no landed pot could be made).
            var proj = _projectile.GetComponent<Projectile>();
            proj.m_gravity = ModSettings.GrenadeGravity.Value;
            // Flight drag comes from the test slider.
            proj.m_drag = TestFlightDrag;
            proj.m_bounce = false;
            proj.m_ttl = ModSettings.GrenadeFuseSeconds.Value;
            proj.m_spawnOnTtl = true;
            // With a landed pot, its GrenadeFuse sets off the burst after a hit, not the
            // projectile.
            proj.m_spawnOnHit = _landed != null ? _landed : _explosion;
            proj.m_spawnOffset = UnityEngine.Vector3.zero;
            proj.m_statusEffect = "";

            // Aoe: configured radius and damage, hits props, no terrain, no status,
            // and it hits the owner who lobs it.
            var aoe = _explosion.GetComponent<Aoe>();
            // Off, so the Aoe uses the values set below rather than the attack's.
            aoe.m_useAttackSettings = false;
            aoe.m_radius = ModSettings.GrenadeRadius.Value;
            aoe.m_damage = new HitData.DamageTypes
                { m_blunt = ModSettings.GrenadeBlunt.Value, m_pierce = ModSettings.GrenadePierce.Value, m_fire = GunPowdered.Core.BurnRules.Total(ModSettings.GrenadeFire.Value), m_pickaxe = ModSettings.GrenadePickaxe.Value };
            aoe.m_toolTier = ModSettings.GrenadeToolTier.Value;
            aoe.m_hitProps = true;
            // No terrain hit here; the crater below does the digging.
            aoe.m_hitTerrain = false;
            aoe.m_spawnOnHitTerrain = null;
            aoe.m_statusEffect = "";
            aoe.m_hitOwner = true;
            aoe.m_hitAfterTtl = false;

            // The hole the burst digs: the crater, shaped to the crater settings.
            bool crater = DynamiteSetup.ShapeCrater(_crater, ModSettings.GrenadeCraterRadius.Value, ModSettings.GrenadeCraterDepth.Value);
            // A failed crater only warns; it does not change Apply's result.
            if (!crater) ModLog.Warn("GrenadeSetup: the grenade crater could not be shaped - a burst digs no hole");

            // Recorded after the values are set, so the next ApplyIfChanged compares against what
            // was actually applied.
            Read(Applied);
            _everApplied = true;
            ModLog.Verbose("GrenadeSetup: applied - speed " + vel + " m/s, gravity " + proj.m_gravity +
                ", fuse " + proj.m_ttl + " s, burst offset " + proj.m_spawnOffset +
                ", radius " + aoe.m_radius + " m, damage blunt " + aoe.m_damage.m_blunt +
                " pierce " + aoe.m_damage.m_pierce + " fire " + aoe.m_damage.m_fire + " pickaxe " + aoe.m_damage.m_pickaxe +
                " tier " + aoe.m_toolTier + ", hole " + crater + ", recoil " + attack.m_recoilPushback +
                (TestFlightDrag > 0f ? ", TEST flight drag " + TestFlightDrag : ""));

            // A read-back check covering only speed, radius and prop hits.
            bool result = UnityEngine.Mathf.Approximately(attack.m_projectileVel, vel) &&
                UnityEngine.Mathf.Approximately(aoe.m_radius, ModSettings.GrenadeRadius.Value) &&
                aoe.m_hitProps;
            if (RuleLog.Due($"GrenadeSetup.Apply:{182}", 2.0)) ModLog.Every($"GrenadeSetup.Apply:{182}", 2.0, $"GrenadeSetup.Apply: returns {result} (line 182)");
            return result;
        }

        // One GP_-prefixed clone of the first vanilla base found, with its bundle visuals.
        private static GameObject CloneFirst(string id, string[] bases)
        {
            foreach (var b in bases)
            {
                var src = KyPrefabs.Get(b);
                // A missing base or a failed clone moves on to the next base.
                if (src == null) { ModLog.Warn("GrenadeSetup: vanilla base " + b + " for " + id + " not found, trying the next one"); continue; }
                var clone = KyPrefabs.Clone(id, b);
                if (clone == null) { ModLog.Warn("GrenadeSetup: cloning " + b + " into " + id + " failed"); continue; }
                BundleVisuals.Apply(id, clone);
                KyPrefabs.Add(clone);
                ModLog.Verbose("GrenadeSetup: " + id + " cloned from " + b);
                return clone;
            }
            ModLog.Error("GrenadeSetup: no vanilla base found for " + id + " (" + string.Join(", ", bases) + ")");
            // Null when every base fails; Configure then returns false.
            return null;
        }
    }
}
