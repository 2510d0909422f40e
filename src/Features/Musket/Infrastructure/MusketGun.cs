using System;
using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Core;
using GunPowdered.Features.Skilling.Infrastructure;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Integrations.Valheim;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Musket.Infrastructure
{
    /// <summary>The musket at the shoulder fires a cartridge: one bullet along
    /// the sight line, a flash and a sound, and a knockback on whoever fired. The gun keeps no
    /// secret either: how many cartridges are left rides on the item itself, so no save is involved.</summary>
    internal static class MusketGun
    {
        /// <summary>
        /// The count is stored in the item's custom data as an invariant-culture string, so it
        /// travels with the item.
        /// </summary>
        internal const string LoadedKey = "gp_loaded";

        internal static int Shots { get; private set; }
        internal static GameObject LastBullet { get; private set; }
        internal static Vector3 LastMuzzle { get; private set; }
        internal static float LastBulletReach { get; private set; }

        /// <summary>Keeps the furthest the shot went - a bullet can still be flying a whole frame later.</summary>
        internal static void NoteReach(float metres)
        {
            ModLog.Every("MusketGun.NoteReach", 2.0, "MusketGun.NoteReach(metres=" + RuleLog.Shown(metres) + ")");
            // Only the largest distance is kept. Each shot resets it to zero.
            if (metres > LastBulletReach)
            {
                LastBulletReach = metres;
            }
        }

        /// <summary>Someone shot a musket - the player, the muzzle it left from, the direction,
        /// the cartridges left, and the bullet itself, so a listener may follow it.</summary>
        internal static event Action<Player, ItemDrop.ItemData, Vector3, Vector3, int, GameObject> Fired;

        /// <summary>
        /// An item with no drop prefab is never a musket.
        /// </summary>
        internal static bool IsMusket(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "GP_Musket";

        /// <summary>The musket in hand - in the right hand or the left.</summary>
        internal static ItemDrop.ItemData Held(Player player)
        {
            ModLog.Every("MusketGun.Held", 2.0, "MusketGun.Held(player=" + RuleLog.Shown(player) + ")");
            var item = player != null ? player.GetCurrentWeapon() : null;
            // The current weapon wins. The left hand is checked only when the current weapon is
            // not a musket.
            if (!IsMusket(item) && player != null && IsMusket(player.LeftItem))
            {
                item = player.LeftItem;
            }

            var result = IsMusket(item) ? item : null;
            ModLog.Every("MusketGun.Held:51", 2.0, $"MusketGun.Held: returns {result}");
            return result;
        }

        /// <summary>How full the piece now is.</summary>
        internal static int Loaded(ItemDrop.ItemData musket)
        {
            ModLog.Every("MusketGun.Loaded", 2.0, "MusketGun.Loaded(musket=" + RuleLog.Shown(musket) + ")");
            // A musket with no custom data or no stored count reads as empty.
            if (musket == null || musket.m_customData == null)
            {
                return 0;
            }

            var result = musket.m_customData.TryGetValue(LoadedKey, out var raw) ? MusketRules.ParseLoaded(raw) : 0;
            ModLog.Every("MusketGun.Loaded:60", 2.0, $"MusketGun.Loaded: returns {result}");
            return result;
        }

        internal static int SetLoaded(ItemDrop.ItemData musket, int loaded)
        {
            ModLog.Every("MusketGun.SetLoaded", 2.0, "MusketGun.SetLoaded(musket=" + RuleLog.Shown(musket) + ", loaded=" + RuleLog.Shown(loaded) + ")");
            if (musket == null)
            {
                return 0;
            }

            // The stored count is always clamped, and the returned value is exactly what was
            // stored. A null musket stores nothing and gives 0.
            var clamped = MusketRules.ClampLoaded(loaded);
            if (musket.m_customData == null)
            {
                musket.m_customData = new Dictionary<string, string>();
            }

            musket.m_customData[LoadedKey] = clamped.ToString(CultureInfo.InvariantCulture);
            var result = clamped;
            ModLog.Every("MusketGun.SetLoaded:71", 2.0, $"MusketGun.SetLoaded: returns {result}");
            return result;
        }

        /// <summary>Fires - or says why not, in the corner.</summary>
        internal static string Fire(Player player)
        {
            ModLog.Every("MusketGun.Fire", 2.0, "MusketGun.Fire(player=" + RuleLog.Shown(player) + ")");
            LastAttempt = FireCore(player);
            ModLog.Every("MusketGun.Fire:82", 2.0, "MusketGun.Fire: returns " + LastAttempt);
            return LastAttempt;
        }

        /// <summary>What the last press of the shoot key found - so the key can be told from the
        /// musket, or from the run putting the weapon away.</summary>
        internal static string LastAttempt { get; private set; } = "not pressed yet";

        /// <summary>What the gun did last, for this bench to narrate - it has no log to read.</summary>
        internal static string LastShot { get; private set; } = "no shot yet";

        private static string FireCore(Player player)
        {
            var musket = Held(player);
            if (musket == null)
            {
                ModLog.Every("MusketGun.FireCore:91", 2.0, "MusketGun.FireCore: returns \"no musket in hand\" because musket == null");
                return "no musket in hand";
            }

            // The rig raises it for a full second, and a shot before the barrel is up comes out of its
            // own side by the ground - so while it is still lowering there is no shot to take, and the
            // refusal says so instead of letting the cartridge go in the dirt.
            var rig = player.GetComponent<MusketRig>();
            // A player without a rig skips the raise check entirely.
            if (rig != null && !rig.ReadyToFire)
            {
                var held = MusketRules.AimFirst(MusketInput.AimKeyText);
                player.Message(MessageHud.MessageType.Center, held);
                ModLog.Verbose("MusketGun: fire refused - the musket is not raised (" + (rig.Raised ? "still coming up" : "at the side") + ")");
                return held;
            }

            // Reloading stops before the interval and load checks, so a too-soon or empty press
            // still cancels it. A press while lowered does not.
            MusketReloader.Stop(player, "a shot");

            // _lastShot starts at -99, so the first shot is measured against a time long past.
            if (!MusketRules.ShotIntervalOver(Time.time, _lastShot))
            {
                ModLog.Every("MusketGun.FireCore:102", 2.0, "MusketGun.FireCore: returns \"too soon\" because !MusketRules.ShotIntervalOver(Time.time, _lastShot)");
                return "too soon";
            }

            var loaded = Loaded(musket);
            // Null means the load allows a shot. Any other value is the refusal shown in the
            // centre and returned.
            var refusal = MusketRules.WhyNotFire(loaded);
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, refusal);
                ModLog.Every("MusketGun.FireCore:108", 2.0, "MusketGun.FireCore: returns " + refusal);
                return refusal;
            }

            // This check comes before SetLoaded, so a missing prefab spends no cartridge.
            var bullet = MusketSetup.Bullet;
            if (bullet == null)
            {
                ModLog.Warn("MusketGun: no bullet prefab - the musket cannot fire");
                return "no bullet prefab";
            }

            // From the muzzle - the end of its own barrel - not the player's seat, or the charge
            // would start inside the shooter. The camera still aims it.
            if (rig == null || !rig.TryMuzzle(out var from))
            {
                // Without a muzzle the shot starts 0.8 m ahead of the eye along the look
                // direction.
                from = player.GetEyePoint() + player.GetLookDir() * 0.8f;
            }
            // The aim is taken from the muzzle point, then skewed up to 0.6 degrees on each of two
            // axes.
            var dir = Spread(player.GetAimDir(from), 0.6f);
            var shot = UnityEngine.Object.Instantiate(bullet, from, Quaternion.LookRotation(dir));

            // Hunters within earshot come running.
            GunNoise.Alert(from, 40f, player, "musket shot");

            var projectile = shot.GetComponent<Projectile>();
            var hit = new HitData();
            hit.m_damage.m_pierce = 50f;
            hit.m_damage.m_fire = BurnRules.Total(5f);
            hit.m_pushForce = musket.m_shared.m_attackForce;
            hit.m_skill = GunSkills.Muskets;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            if (projectile != null)
            {
                // Velocity is 110 along the skewed direction. Without a Projectile the object
                // still spawns and the cartridge is still spent, but no hit is set.
                projectile.Setup(player, dir * MusketRules.BulletSpeed, -1f, hit, musket, null);
            }

            // The count drops only once the bullet exists. The clamp keeps it in range.
            var left = SetLoaded(musket, MusketRules.AfterShot(loaded));
            _lastShot = Time.time;
            Shots++;
            LastBullet = shot;
            LastMuzzle = from;
            // Reach restarts for the new bullet, which the trace below then updates every frame.
            LastBulletReach = 0f;
            shot.AddComponent<MusketBulletTrace>().From = from;

            var flash = PlayMuzzle(from, dir);
            // The gun comes up while the shot goes off - raising it only while the key is held is what
            // hid it by the time its effects played.
            if (rig != null)
            {
                rig.Play(MusketAction.Fire, MusketPoseRules.ReloadSecondsPerCartridge);
            }

            // And the shot shoves whoever fired it, back along the line he fired down.
            var shove = Shove(player, dir);
            LastShot = $"fired from {from.ToString("0.00")} along {dir.ToString("0.00")}, flight {projectile != null}, effects {flash}, shove {shove.ToString("0.0")}, {left} left";
            ModLog.Info($"MusketGun: {player.GetPlayerName()} {LastShot}");
            RaiseFired(player, musket, from, dir, left, shot);
            MusketReloader.AfterShot(player, left);
            var result = "fired, " + left + " left";
            ModLog.Every("MusketGun.FireCore:147", 2.0, "MusketGun.FireCore: returns " + result);
            return result;
        }

        /// <summary>The shot's own kick back, scaled by the shooter's mass and the kit's movement
        /// modifier.</summary>
        private static float Shove(Player player, Vector3 dir)
        {
            ModLog.Every("MusketBulletTrace.Shove", 2.0, "MusketBulletTrace.Shove(player=" + RuleLog.Shown(player) + ", dir=" + RuleLog.Shown(dir) + ")");
            var body = player.GetComponent<Rigidbody>();
            // A missing Rigidbody passes mass 0. Pushback is applied only for a positive force.
            var force = MusketRules.RecoilPushForce(0.25f, body != null ? body.mass : 0f, player.GetEquipmentMovementModifier());
            if (force > 0f)
            {
                player.ApplyPushback(-dir, force);
            }

            ModLog.Every("MusketBulletTrace.Shove:169", 2.0, $"MusketBulletTrace.Shove: returns {force}");
            return force;
        }

        private static void RaiseFired(Player player, ItemDrop.ItemData musket, Vector3 muzzle, Vector3 dir, int left, GameObject bullet)
        {
            // A local copy, so an unsubscribe during the loop cannot null the delegate under it.
            var listeners = Fired;
            if (listeners == null)
            {
                ModLog.Every("MusketBulletTrace.RaiseFired:175", 2.0, "MusketBulletTrace.RaiseFired: returns because listeners == null");
                return;
            }

            // Each listener runs in its own try, so one that throws does not stop the others or
            // undo the shot.
            foreach (Action<Player, ItemDrop.ItemData, Vector3, Vector3, int, GameObject> one in listeners.GetInvocationList())
            {
                try
                {
                    one(player, musket, muzzle, dir, left, bullet);
                }
                catch (Exception e)
                {
                    ModLog.Warn("MusketGun: a shot listener failed (" + one.Method.DeclaringType + "." + one.Method.Name + "): " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        /// <summary>A cone around the aim - a musket is half chance, not a rail.</summary>
        private static Vector3 Spread(Vector3 aim, float degrees)
        {
            ModLog.Every("MusketBulletTrace.Spread", 2.0, "MusketBulletTrace.Spread(aim=" + RuleLog.Shown(aim) + ", degrees=" + RuleLog.Shown(degrees) + ")");
            // The cross product gives a horizontal axis across the aim. Aiming straight up or down
            // makes it zero, so world right stands in.
            var up = Vector3.Cross(aim, Vector3.up);
            if (up.sqrMagnitude < 1e-6f)
            {
                up = Vector3.right;
            }

            // Pitch, then yaw, each uniform in plus or minus degrees. With 0.6 each axis moves at
            // most 0.6 degrees, and the result is renormalized.
            var skewed = Quaternion.AngleAxis(UnityEngine.Random.Range(-degrees, degrees), up) * aim;
            skewed = (Quaternion.AngleAxis(UnityEngine.Random.Range(-degrees, degrees), Vector3.up) * skewed).normalized;
            ModLog.Every("MusketBulletTrace.Spread:189", 2.0, $"MusketBulletTrace.Spread: returns {skewed}");
            return skewed;
        }

        /// <summary>The flash and sound, wherever the vanilla game keeps them - loading by name
        /// and skipping what is not there.</summary>
        private static readonly string[] MuzzleEffects = { "fx_turret_fire", "vfx_arbalest_fire", "sfx_arbalest_fire" };

        /// <summary>When a shot was last taken - a shared gun the AI works is otherwise emptied in one breath.</summary>
        private static float _lastShot = -99f;

        private static int PlayMuzzle(Vector3 at, Vector3 forward)
        {
            ModLog.Every("MusketBulletTrace.PlayMuzzle", 2.0, "MusketBulletTrace.PlayMuzzle(at=" + RuleLog.Shown(at) + ", forward=" + RuleLog.Shown(forward) + ")");
            // Without a scene no effect plays and the count is 0.
            if (ZNetScene.instance == null)
            {
                return 0;
            }

            var played = 0;
            // Each name is looked up on its own. A missing one is skipped, and the count of those
            // played goes into LastShot.
            foreach (var name in MuzzleEffects)
            {
                var fx = ZNetScene.instance.GetPrefab(name);
                if (fx == null)
                {
                    ModLog.Every("MusketBulletTrace.PlayMuzzle:200", 2.0, "MusketBulletTrace.PlayMuzzle: skips to the next item (continue) because fx == null");
                    continue;
                }

                UnityEngine.Object.Instantiate(fx, at, Quaternion.LookRotation(forward));
                played++;
            }

            ModLog.Every("MusketBulletTrace.PlayMuzzle:204", 2.0, $"MusketBulletTrace.PlayMuzzle: returns {played}");
            return played;
        }

        /// <summary>Tracks how far one bullet went - the foldout's "the bullet froze" check, and
        /// a record of how far one flies before anything stops it.</summary>
        internal sealed class MusketBulletTrace : MonoBehaviour
        {
            /// <summary>
            /// Set straight after AddComponent, before the first LateUpdate measures from it.
            /// </summary>
            internal Vector3 From;

            private void LateUpdate()
            {
                NoteReach(Vector3.Distance(transform.position, From));
                ModLog.Every("musket-bullet", 0.5, "MusketGun: bullet " + LastBulletReach.ToString("0.0") + " m from the muzzle");
            }
        }
    }
}
