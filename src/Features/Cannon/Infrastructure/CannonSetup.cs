/*
 * Prepares the cannon's prefabs at startup. ConfigureStock gives the placeable stock a pivot,
 * moves its model and a collider-free, inactive copy of the bundle's mounted barrel under that
 * pivot, and makes sure a CannonMount is present. ConfigureBall gives each ball item a hand model
 * under its attach point, placed from the BombOoze prefab's grip, and makes one flight prefab per
 * ball name. Those flight prefabs are cached in Projectiles, which ProjectileFor and Projectile
 * read. Each flight prefab is a clone of the first usable base bomb projectile, with its own
 * behaviour stripped, its physics and colliders disabled, and CannonBallFlight added.
 */
using System.Collections.Generic;
using GunPowdered.Core;
using GunPowdered.Features.Cannon;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Features.Cannon.Infrastructure
{
    /// <summary>
    /// Startup work on the cannon's prefabs: the placeable stock, and each ball item with its
    /// hand model and its own flight prefab.
    /// </summary>
    internal static class CannonSetup
    {
        /// <summary>
        /// Equals the name that MakeProjectile gives the GP_CannonBall flight prefab, which is the
        /// ball name plus "_projectile".
        /// </summary>
        internal const string ProjectileId = "GP_CannonBall_projectile";
        const string StockBundleId = "GP_CannonStock";
        const string BarrelChild = "mounted_barrel";
        /// <summary>
        /// The held model is lowered by this distance from the copied grip centre.
        /// </summary>
        const float HeldBallRadius = 0.05f;

        /// <summary>
        /// These are tried in order, and the first one that exists and clones successfully is used.
        /// </summary>
        static readonly string[] ProjectileBases = { "oozebomb_projectile", "bilebomb_projectile" };
        /// <summary>
        /// Keyed by ball item name and filled only by ConfigureBall. A failed clone stores null
        /// here; ProjectileFor then reports null, so a later ConfigureBall for the same ball tries
        /// to build it again.
        /// </summary>
        static readonly Dictionary<string, GameObject> Projectiles = new Dictionary<string, GameObject>();

        internal static GameObject Projectile => ProjectileFor("GP_CannonBall");

        /// <summary>The flight prefab of the ball with this id, or null.</summary>
        internal static GameObject ProjectileFor(string ball)
        {
            if (RuleLog.Due("CannonSetup.ProjectileFor", 2d))
            {
                ModLog.Every("CannonSetup.ProjectileFor", 2d, "CannonSetup.ProjectileFor(ball=" + ball + ")");
            }

            GameObject projectile = null;
            // Null is answered without a lookup, since a Dictionary lookup throws on a null key.
            GameObject result = ball != null && Projectiles.TryGetValue(ball, out projectile) ? projectile : null;
            if (RuleLog.Due("CannonSetup.ProjectileFor:32", 2d))
            {
                ModLog.Every("CannonSetup.ProjectileFor:32", 2d, "CannonSetup.ProjectileFor: returns " + result + " (line 32)");
            }
            return result;
        }

        /// <summary>One-time work on the stock. True when the cannon is ready.</summary>
        internal static bool ConfigureStock(GameObject stock)
        {
            // The movable part gets a pivot, and the model and the mounted barrel are moved into it.
            Transform pivot = stock.transform.Find("gp_pivot");
            // An existing pivot is reused. A new one keeps default local values under the stock
            // and takes the stock's layer.
            if (pivot == null)
            {
                pivot = new GameObject("gp_pivot").transform;
                pivot.SetParent(stock.transform, false);
                pivot.gameObject.layer = stock.layer;
            }

            Transform model = stock.transform.Find("gp_model");
            if (model != null)
            {
                // worldPositionStays keeps the model where it already appears when it is
                // re-parented.
                model.SetParent(pivot, true);
            }

            // The barrel copy loses all its colliders, including those on inactive children, and
            // is left inactive. Other code has to switch it on.
            GameObject barrel = BundleVisuals.CopyChild(StockBundleId, stock, BarrelChild, "gp_barrel");
            if (barrel != null)
            {
                barrel.transform.SetParent(pivot, true);
                foreach (Collider busy in barrel.GetComponentsInChildren<Collider>(true))
                {
                    Object.DestroyImmediate(busy);
                }
                barrel.SetActive(false);
            }

            if (stock.GetComponent<CannonMount>() == null)
            {
                stock.AddComponent<CannonMount>();
            }

            // A missing barrel makes the result false even though the mount was added.
            bool ready = barrel != null && stock.GetComponent<CannonMount>() != null;
            ModLog.Verbose("CannonSetup: stock configured - look on pivot " + (model != null) +
                ", barrel " + (barrel != null) + ", ok " + ready);
            return ready;
        }

        /// <summary>
        /// One-time work on a ball, and on its flight prefab, made once for each ball id.
        /// True when both the hand model and the flight prefab are there.
        /// </summary>
        internal static bool ConfigureBall(GameObject ballItem)
        {
            bool held = AttachHandModel(ballItem);

            string ballName = ballItem.name;
            // Each ball name gets one flight prefab, named after the ball with "_projectile"
            // appended.
            if (ProjectileFor(ballName) == null)
            {
                Projectiles[ballName] = MakeProjectile(ballName + "_projectile");
            }

            GameObject projectile = ProjectileFor(ballName);
            ModLog.Verbose("CannonSetup: ball " + ballName + " configured - hand model " + held +
                ", flight prefab " + (projectile != null));
            return held && projectile != null;
        }

        /// <summary>
        /// The ball's model under its attach point, so it shows when held.
        /// </summary>
        static bool AttachHandModel(GameObject item)
        {
            Transform model = item.transform.Find("gp_model");
            if (model == null)
            {
                ModLog.Warn("CannonSetup: the ball item has no bundle model, no hand model");
                return false;
            }

            // Without an attach point one is made, placed like the Ooze Bomb's.
            Transform attach = item.transform.Find("attach");
            // A new attach point copies the BombOoze grip. If no grip can be read, it stays at
            // default local values.
            if (attach == null)
            {
                attach = new GameObject("attach").transform;
                attach.SetParent(item.transform, false);
                attach.gameObject.layer = item.layer;
                CopyGrip(attach);
            }

            // Done already.
            if (attach.Find("gp_model") != null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("CannonSetup.AttachHandModel: returns true because attach.Find(\"gp_model\") != null (line 89)");
                }
                return true;
            }

            // The copy loses its colliders so the held ball collides with nothing, and its
            // renderers are switched on so it shows even when the source renderers were off.
            GameObject held = Object.Instantiate(model.gameObject, attach);
            held.name = "gp_model";
            // With the fallback centre (0, 0.08, 0.04) this gives a local position of (0, 0.03,
            // 0.04).
            held.transform.localPosition = HeldBallCentre() - Vector3.up * HeldBallRadius;
            held.transform.localRotation = Quaternion.identity;
            held.transform.localScale = Vector3.one;
            foreach (Collider c in held.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CannonSetup.AttachHandModel: returns true (line 99)");
            }
            return true;
        }

        /// <summary>
        /// Places the attach point the way the one in Vanilla's Ooze Bomb sits on its item root.
        /// </summary>
        static void CopyGrip(Transform attach)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("CannonSetup.CopyGrip(attach=" + RuleLog.Shown(attach) + ")");
            }
            GameObject ooze = KyPrefabs.Get("BombOoze");
            Transform grip = ooze != null ? ooze.transform.Find("attach") : null;
            if (grip == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("CannonSetup.CopyGrip: returns because grip == null (line 108)");
                }
                return;
            }

            attach.localPosition = grip.localPosition;
            attach.localRotation = grip.localRotation;
            attach.localScale = grip.localScale;
        }

        /// <summary>
        /// Where the held ball sits when the Ooze Bomb's hand model cannot be read.
        /// </summary>
        static readonly Vector3 FallbackCentre = new Vector3(0f, 0.08f, 0.04f);

        /// <summary>The centre of the Ooze Bomb's hand model in its grip.</summary>
        static Vector3 HeldBallCentre()
        {
            GameObject ooze = KyPrefabs.Get("BombOoze");
            Transform grip = ooze != null ? ooze.transform.Find("attach") : null;
            // This takes the first renderer under the grip, inactive ones included.
            Renderer model = grip != null ? grip.GetComponentInChildren<Renderer>(true) : null;
            if (model == null)
            {
                ModLog.Warn("CannonSetup: no Ooze Bomb hand model to copy the grip from, the ball sits at " + FallbackCentre);
                return FallbackCentre;
            }
            // The centre is expressed in the grip's local space. That matches the ball's
            // localPosition under attach, because attach copies the grip's local transform.
            Vector3 centre = grip.InverseTransformPoint(model.transform.position);
            ModLog.Verbose("CannonSetup: the held ball centre is the Ooze Bomb's, " + centre.ToString("0.000"));
            return centre;
        }

        /// <summary>
        /// The ball's flight prefab, cloned from the first vanilla bomb projectile found.
        /// </summary>
        static GameObject MakeProjectile(string projectileId)
        {
            foreach (string baseId in ProjectileBases)
            {
                if (KyPrefabs.Get(baseId) == null)
                {
                    ModLog.Warn("CannonSetup: vanilla base " + baseId + " not found, trying the next one");
                    continue;
                }

                GameObject clone = KyPrefabs.Clone(projectileId, baseId);
                if (clone == null)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("CannonSetup.MakeProjectile: skips to the next item (continue) because clone == null (line 139)");
                    }
                    continue;
                }

                // The base's own Projectile components are removed, and its lights and sounds are
                // switched off. Its rigidbodies become kinematic with no gravity, so the physics
                // engine does not move the clone.
                foreach (Projectile leftover in clone.GetComponentsInChildren<Projectile>(true))
                {
                    Object.DestroyImmediate(leftover);
                }
                foreach (Light fireglow in clone.GetComponentsInChildren<Light>(true))
                {
                    fireglow.enabled = false;
                }
                foreach (AudioSource sound in clone.GetComponentsInChildren<AudioSource>(true))
                {
                    sound.enabled = false;
                }
                foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                // The bundle visuals are applied before colliders are disabled, so any colliders
                // they bring in are disabled too.
                BundleVisuals.Apply(projectileId, clone);

                foreach (Collider solid in clone.GetComponentsInChildren<Collider>(true))
                {
                    solid.enabled = false;
                }

                // ZSyncTransform is added only when it is missing, so the clone never carries two
                // of them.
                if (clone.GetComponent<ZSyncTransform>() == null)
                {
                    clone.AddComponent<ZSyncTransform>();
                }
                clone.AddComponent<CannonBallFlight>();
                KyPrefabs.Add(clone);
                ModLog.Verbose("CannonSetup: " + projectileId + " cloned from " + baseId);
                return clone;
            }

            // The null result is cached by ConfigureBall, and ConfigureBall then returns false.
            ModLog.Error("CannonSetup: no vanilla base for " + projectileId);
            return null;
        }
    }
}
