using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>
    /// The musket item data, its bullet, its hand model and its key hints.
    /// </summary>
    internal static class MusketSetup
    {
        /// <summary>
        /// Set by Configure; SetHandPose looks up the hand model through it, so it stays null until
        /// Configure has run.
        /// </summary>
        private static GameObject _item;

        /// <summary>The bullet prefab's id.</summary>
        internal const string BulletId = "GP_MusketBullet_projectile";

        /// <summary>The vanilla bolt whose projectile the bullet is cloned from.</summary>
        private const string BoltItem = "BoltIron";

        /// <summary>
        /// Cached bullet prefab. If it is still null after Configure, the Bullet getter makes it
        /// once more.
        /// </summary>
        private static GameObject _bullet;
        /// <summary>
        /// Becomes true only after BulletLook succeeds. Each successful BulletLook adds another
        /// model copy, so it must not run twice.
        /// </summary>
        private static bool _bulletLook;
        /// <summary>
        /// Limits the getter to a single retry of MakeBullet. After that a missing bullet stays
        /// null without more error logs.
        /// </summary>
        private static bool _bulletRetried;
        private static bool _hints;

        /// <summary>The musket item prefab (<c>GP_Musket</c>).</summary>
        internal static GameObject Item => _item;

        /// <summary>
        /// Configures the hand model, the item statistics, the bullet and the
        /// key hints.
        /// </summary>
        /// <returns>True if the hand model, the item and the bullet were set up.</returns>
        internal static bool Configure(GameObject itemPrefab)
        {
            // Stored first so SetHandPose can find the hand model even when a later step fails.
            _item = itemPrefab;
            // Both steps run into locals before the result is combined, so a failed hand model
            // does not skip the item statistics.
            var modelOk = AttachHandModel(itemPrefab);
            var gunOk = MakeGun(itemPrefab);
            // The bullet: a vanilla bolt projectile cloned under our id.
            // Made once.
            if (_bullet == null)
            {
                _bullet = MakeBullet();
            }

            // Runs even when setup failed. The _hints guard stops repeated Configure calls from
            // registering the hints twice.
            AddKeyHints();
            ModLog.Verbose("MusketSetup: configured - hand model " + modelOk +
                           ", own magazine " + gunOk + ", bullet " +
                           (_bullet != null));
            // The key hints do not count toward the result.
            return modelOk && gunOk && _bullet != null;
        }

        /// <summary>The cached shot (<c>GP_MusketBullet_projectile</c>).</summary>
        internal static GameObject Bullet
        {
            get
            {
                if (_bullet == null && !_bulletRetried)
                {
                    // Once, on the first shot: by then the vanilla bolt
                    // prefab holds its attack projectile.
                    _bulletRetried = true;
                    _bullet = MakeBullet();
                    ModLog.Info("MusketSetup: bullet made at first use: " +
                                (_bullet != null));
                }

                // If the look cannot be applied yet, it is tried again on every access until it
                // succeeds.
                if (_bullet != null && !_bulletLook)
                {
                    _bulletLook = BulletLook(_bullet,
                                             _bullet.GetComponent<Projectile>());
                    ModLog.Verbose("MusketSetup: bullet look " + _bulletLook);
                }

                return _bullet;
            }
        }

        private static void AddKeyHints()
        {
            if (_hints)
            {
                return;
            }

            const string token = "GP_Musket";
            // _hints stays false when registration fails, so the next Configure call tries again.
            // Aim and reload both fall back to SecondaryAttack.
            _hints = KyKeyHints.Add(token, new[]
            {
                new KyKeyHint { Button = "Attack", Hint = "Fire" },
                MusketInput.AimHint ?? new KyKeyHint
                {
                    Button = "SecondaryAttack", Hint = "Both hands"
                },
                MusketInput.ReloadHint ?? new KyKeyHint
                {
                    Button = "SecondaryAttack", Hint = "Reload"
                },
                new KyKeyHint { Button = "Block", Hint = "Block" },
            });
            ModLog.Verbose("MusketSetup: key hints " + _hints);
        }

        private static bool MakeGun(GameObject item)
        {
            var drop = item.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return false;
            }

            // These edits change the item's shared data in place.
            var s = drop.m_itemData.m_shared;
            // No vanilla reload and no ammo item.
            s.m_attack.m_requiresReload = false;
            s.m_ammoType = "";
            // Block values.
            s.m_blockPower = 10f;
            s.m_blockPowerPerLevel = 0f;
            s.m_timedBlockBonus = 1.5f;
            s.m_perfectBlockAdrenaline = 10f;
            s.m_blockAdrenaline = 2f;
            // Zero means holding the musket does not slow movement.
            s.m_movementModifier = 0f;
            s.m_skillType = GunSkills.Muskets;
            return !s.m_attack.m_requiresReload;
        }

        /// <summary>
        /// A vanilla crossbow bolt's projectile cloned under <c>BulletId</c>,
        /// given the musket's flight: its own gravity and lifetime, and
        /// nothing left behind or spawned on a hit.
        /// </summary>
        private static GameObject MakeBullet()
        {
            var bolt = KyPrefabs.Get(BoltItem);
            var dropBolt = bolt != null ? bolt.GetComponent<ItemDrop>() : null;
            var projectileSource =
                dropBolt != null ? dropBolt.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            // A missing prefab, a missing ItemDrop and a bolt without a projectile all end here.
            // The null result lets the Bullet getter retry later.
            if (projectileSource == null)
            {
                ModLog.Error("MusketSetup: no vanilla bolt projectile (" +
                        BoltItem + ") - the musket cannot fire");
                return null;
            }

            // Nothing is registered when the clone fails.
            var clone = KyPrefabs.Clone(BulletId, projectileSource);
            if (clone == null)
            {
                return null;
            }

            var flight = clone.GetComponent<Projectile>();
            if (flight != null)
            {
                // The bullet's own drop and lifetime, in seconds. After 3 s it is gone.
                flight.m_gravity = 4f;
                flight.m_ttl = 3f;
                // No item respawns, nothing spawns and nothing stays stuck, so a hit leaves
                // nothing behind.
                flight.m_respawnItemOnHit = false;
                flight.m_spawnOnHit = null;
                flight.m_stayAfterHitStatic = false;
                flight.m_stayAfterHitDynamic = false;
            }

            // Registered only after the flight values are set, so the registered prefab already
            // carries them.
            KyPrefabs.Add(clone);
            ModLog.Verbose("MusketSetup: " + BulletId +
                           " cloned from " + projectileSource.name +
                           ", projectile " + (flight != null));
            return clone;
        }

        /// <summary>
        /// The flight's look: the iron bullet model placed on the clone's
        /// projectile visual (or the clone itself), the bolt's own renderers
        /// hidden while particle effects stay. The model's colliders and
        /// rigidbodies are removed.
        /// </summary>
        /// <returns>True if the look was applied.</returns>
        private static bool BulletLook(GameObject clone, Projectile flight)
        {
            var iron = KyPrefabs.Get("GP_IronBullet");
            var model = iron != null ? iron.transform.Find("gp_model") : null;
            // Without GP_IronBullet's model this returns false, and the Bullet getter tries again
            // on its next access.
            if (model == null)
            {
                return false;
            }

            var visualParent = flight != null && flight.m_visual != null
                ? flight.m_visual.transform
                : clone.transform;
            // Particle renderers are skipped so the bolt's effects still show around the new
            // model.
            foreach (var r in visualParent.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }

                r.enabled = false;
            }

            // Created after the hiding loop, so its renderers are not caught by it.
            var bullet = UnityEngine.Object.Instantiate(model.gameObject, visualParent);
            bullet.name = "gp_model";
            bullet.transform.localPosition = Vector3.zero;
            bullet.transform.localRotation = Quaternion.identity;
            // The model is only a look. Its colliders and rigidbodies are removed at once rather
            // than at the end of the frame.
            foreach (var c in bullet.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }

            foreach (var rb in bullet.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            // Turned on in case they are off in the source prefab.
            foreach (var r in bullet.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }

            return true;
        }

        // Hand-model pose under the item's attach pivot: local position and
        // Euler angles from MusketPoses.GripHold. SetHandPose re-poses at
        // runtime.
        private static Vector3 _handPosition =
            new Vector3(MusketPoses.GripHold[0], MusketPoses.GripHold[1], MusketPoses.GripHold[2]);
        /// <summary>
        /// Field initializers run in order, so these start from the GripHold pose until SetHandPose
        /// changes them.
        /// </summary>
        private static Vector3 _handEuler =
            new Vector3(MusketPoses.GripHold[3], MusketPoses.GripHold[4], MusketPoses.GripHold[5]);

        /// <summary>
        /// Re-poses the hand model under <c>attach/gp_model</c> and keeps the
        /// pose for later attachments.
        /// </summary>
        /// <returns>True if the hand model took the new position.</returns>
        internal static bool SetHandPose(Vector3 position, Vector3 euler)
        {
            // Kept even when no hand model exists yet, so a later AttachHandModel uses this pose.
            _handPosition = position;
            _handEuler = euler;
            var hand = _item != null ? _item.transform.Find("attach/gp_model") : null;
            if (hand == null)
            {
                ModLog.Warn("MusketSetup: no hand model to pose");
                return false;
            }

            hand.localPosition = position;
            hand.localEulerAngles = euler;
            ModLog.Verbose("MusketSetup: hand pose " +
                           position.ToString("0.000") + " rotation " +
                           euler.ToString("0.0"));
            // Unity's Vector3 equality is approximate, so float rounding in the transform still
            // counts as a match.
            return hand.localPosition == position;
        }

        /// <summary>
        /// The musket's bundle model instantiated under the item prefab's
        /// <c>attach/</c> pivot as <c>gp_model</c>, with the hand pose and the
        /// pivot's layer; the vanilla renderers under the pivot are hidden.
        /// </summary>
        /// <returns>True if the hand model sits under the attach pivot.</returns>
        private static bool AttachHandModel(GameObject item)
        {
            var attach = item.transform.Find("attach");
            // The bundle model is a direct child of the item. The copy made here goes under attach
            // with the same name.
            var model = item.transform.Find("gp_model");
            if (attach == null || model == null)
            {
                ModLog.Warn("MusketSetup: no hand model - attach " +
                            (attach != null) + ", bundle model " + (model != null));
                return false;
            }

            // Already attached.
            if (attach.Find("gp_model") != null)
            {
                return true;
            }

            // The vanilla model under the pivot hidden.
            foreach (var r in attach.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }

            var hand = UnityEngine.Object.Instantiate(model.gameObject,
                                                      attach);
            hand.name = "gp_model";
            hand.transform.localPosition = _handPosition;
            hand.transform.localEulerAngles = _handEuler;
            hand.transform.localScale = Vector3.one;
            // Match the instantiated tree to the attach point's layer.
            foreach (var t in hand.GetComponentsInChildren<Transform>(true))
            {
                // The whole copied tree takes the pivot's layer so it renders and culls like the
                // attach point.
                t.gameObject.layer = attach.gameObject.layer;
            }

            foreach (var r in hand.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }

            ModLog.Verbose("MusketSetup: hand model under attach (" +
                           attach.childCount + " children), the vanilla look hidden");
            return attach.Find("gp_model") != null;
        }
    }
}
