/*
 * Runs a towable cannon's load-and-fire cycle on its own game object. Awake finds the barrel in
 * the model, adds muzzle and touch-hole points carrying box colliders whose part components point
 * back here, and hooks destruction. A load checks the player's gunpowder and balls, keeps the
 * player near the muzzle for a skill-scaled time, then takes the items and records the loaded flag
 * and ball in the ZDO. Lighting needs a loaded cannon and a torch; a second coroutine sparks
 * through the fuse, then fires along the barrel with recoil.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Domain;
using GunPowdered.Features.Cannon.Infrastructure;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using GunPowdered.Integrations.Valheim;
using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Utils;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    /// <summary>
    /// The cannon: load it at the muzzle with gunpowder and a cannon ball, light the
    /// fuse with a torch in hand, and it fires along the barrel once the fuse has
    /// burned down. Loaded state and ball are kept in the ZDO.
    /// </summary>
    internal sealed class MobileCannonGun : MonoBehaviour
    {
        /// <summary>
        /// These are ZDO keys, and values stored under them persist with the object. Changing a key
        /// leaves cannons saved earlier reading the defaults instead.
        /// </summary>
        internal const string KeyLoaded = "gp_mc_loaded";
        internal const string KeyFuse = "gp_mc_fuse";
        internal const string KeyBall = "gp_mc_ball";
        /// <summary>
        /// These are child names looked up under gp_model in Awake. If the barrel is missing, the
        /// muzzle and touch hole stay null, so loading stops at once and Fire loses the shot.
        /// </summary>
        private const string Barrel = "cannon_barrel";
        private const string MuzzleName = "Muzzle";
        private const string TouchHoleName = "TouchHole";

        /// <summary>
        /// This is the distance in world units from the player to the muzzle; beyond it, the load
        /// coroutine aborts.
        /// </summary>
        private const float UseRange = 3.5f;
        /// <summary>
        /// Seconds between repeats of the interact animation while loading.
        /// </summary>
        private const float AnimEvery = 1.2f;
        private const float AnimTail = 0.9f; // stop the fill animation this long before it is loaded
        private const float SparkEvery = 0.12f; // seconds between fuse sparks while burning

        private ZNetView _nview;
        private Rigidbody _body;
        private Transform _barrel;
        private Transform _muzzle;
        private Transform _touchHole;
        /// <summary>
        /// Both flags are local to this component and are not written to the ZDO, so other clients
        /// do not see them. They are passed to the rule checks and shown in StateText.
        /// </summary>
        private bool _loading;
        private bool _fireQueued;

        internal bool Loaded =>
            IsValid && _nview.GetZDO().GetBool(KeyLoaded, false);

        /// <summary>
        /// The stored ball id passes through CannonAmmoRules.LoadedOrOld. An empty string goes in
        /// when the view is invalid or no ball was saved.
        /// </summary>
        internal string LoadedBall =>
            CannonAmmoRules.LoadedOrOld(IsValid ? _nview.GetZDO().GetString(KeyBall, "") : "");

        /// <summary>True while the fuse is burning.</summary>
        internal bool Lit => _fireQueued;
        /// <summary>True while the load coroutine below is still filling this cannon.</summary>
        internal bool Loading => _loading;

        /// <summary>
        /// States are checked in order of precedence: loading, then a burning fuse, then the ZDO
        /// loaded flag. For example, a cannon that is loaded and has its fuse lit shows "fuse
        /// burning!".
        /// </summary>
        internal string StateText => Loading ? "loading..." : Lit ? "fuse burning!" : Loaded ? "loaded" : "empty";

        internal string LoadHoverText() =>
            Localization.instance.Localize($"Mobile Cannon ({StateText})" +
                (CannonLoadRules.OffersLoad(Loaded, Lit, Loading)
                    ? "\n[<color=yellow><b>$KEY_Use</b></color>] Load gunpowder and a Flametal Cannon Ball"
                    : ""));
        /// <summary>
        /// IsValid guards every ZDO read below. It is false when there is no ZNetView or the view
        /// is no longer valid.
        /// </summary>
        internal bool IsValid => _nview != null && _nview.IsValid();
        internal Transform MuzzlePoint => _muzzle;
        internal Transform TouchHolePoint => _touchHole;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();

            Transform model = transform.Find("gp_model");
            _barrel = model != null ? model.Find(Barrel) : null;
            // The muzzle and touch hole are built only when both gp_model and its barrel child
            // exist.
            if (_barrel != null && model != null)
            {
                // The points are parented under the barrel, so they follow its rotation
                // afterwards. A missing empty yields null, and Handle then adds nothing.
                _muzzle = Point(model.Find(MuzzleName), "gp_muzzle");
                _touchHole = Point(model.Find(TouchHoleName), "gp_touchhole");
                Handle<MobileCannonMuzzle>(_muzzle, new Vector3(0.3f, 0.3f, 0.35f));
                Handle<MobileCannonTouchHole>(_touchHole, new Vector3(0.2f, 0.2f, 0.2f));
            }

            // Subscribing to m_onDestroyed lets a loaded cannon drop its charge when it is
            // destroyed. An object without WearNTear never gets this callback.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += OnDestroyed;

            ModLog.Verbose($"MobileCannonGun: {name} barrel {(_barrel != null)}, muzzle {(_muzzle != null)}, " +
                      $"touch hole {(_touchHole != null)}, loaded {Loaded}");
        }

        /// <summary>A new point under the barrel at the given empty's position, rotated
        /// with the barrel.</summary>
        private Transform Point(Transform empty, string name)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose($"MobileCannonGun.Point(empty={RuleLog.Shown(empty)}, name={RuleLog.Shown(name)})");
            if (empty == null) return null;
            GameObject g = new GameObject(name);
            // The point is parented first, and its world position and rotation are assigned after
            // that. It ends up at the empty's position, aligned with the barrel.
            g.transform.SetParent(_barrel, false);
            g.transform.position = empty.position;
            g.transform.rotation = _barrel.rotation;
            Transform point = g.transform;
            if (RuleLog.IsOn())
                ModLog.Verbose($"MobileCannonGun.Point: returns {point} (line 72)");
            return point;
        }

        /// <summary>The one interaction trigger: hover, tooltip and use all read it.</summary>
        private void Handle<T>(Transform at, Vector3 size) where T : MobileCannonPart
        {
            if (RuleLog.Due("MobileCannonGun.Handle"))
                ModLog.Every("MobileCannonGun.Handle", 2.0, $"MobileCannonGun.Handle(at={RuleLog.Shown(at)}, size={RuleLog.Shown(size)})");
            if (at == null) return;
            at.gameObject.layer = gameObject.layer;
            BoxCollider box = at.gameObject.AddComponent<BoxCollider>();
            box.size = size;
            // AddComponent runs the part's Awake immediately, before Gun is assigned here, so the
            // part can rely on Gun only in later callbacks.
            at.gameObject.AddComponent<T>().Gun = this;
        }

        // ---- loading -------------------------------------------------------

        internal bool Load(Player p)
        {
            if (RuleLog.Due("MobileCannonGun.Load"))
                ModLog.Every("MobileCannonGun.Load", 2.0, $"MobileCannonGun.Load(p={RuleLog.Shown(p)})");
            // Every refusal path returns false, because Tell always returns false. Only starting
            // the load coroutine returns true.
            if (p == null || !IsValid) return false;
            // A repeat use during a load only shows a message, so a second coroutine never runs
            // alongside the first.
            if (_loading)
            {
                bool busy = Tell(p, "Already loading");
                if (RuleLog.Due("MobileCannonGun.Load:90"))
                    ModLog.Every("MobileCannonGun.Load:90", 2.0, $"MobileCannonGun.Load: returns {busy} because _loading (line 90)");
                return busy;
            }
            Inventory inv = p.GetInventory();
            // WhyNotLoad gets the ZDO loaded flag, the gunpowder carried, the gunpowder needed and
            // a ball count. It returns null when loading may start; otherwise it returns the
            // message shown to the player.
            string why = MobileCannonFireRules.WhyNotLoad(
                Loaded,
                CannonInventory.Count(inv, "GP_Gunpowder"), Powder(),
                CannonAmmoRules.CountTaken(2, CannonInventory.BallsCarried(inv)));
            if (why != null)
            {
                bool told = Tell(p, why);
                if (RuleLog.Due("MobileCannonGun.Load:93"))
                    ModLog.Every("MobileCannonGun.Load:93", 2.0, $"MobileCannonGun.Load: returns {told} because why != null (line 93)");
                return told;
            }
            StartCoroutine(LoadAtMuzzle(p));
            if (RuleLog.Due("MobileCannonGun.Load:95"))
                ModLog.Every("MobileCannonGun.Load:95", 2.0, "MobileCannonGun.Load: returns true (line 95)");
            return true;
        }

        /// <summary>
        /// Loading happens AT the muzzle and takes the skill-adjusted load time. The
        /// player must stay within UseRange of the muzzle; moving away stops the load.
        /// </summary>
        private IEnumerator LoadAtMuzzle(Player p)
        {
            // _loading is cleared on each exit path: when the player leaves, when the cannon is
            // found already filled, and at the normal end before the final checks.
            _loading = true;
            float total = GunSkills.Level(p, GunSkills.Cannons);
            // The duration comes from the configured load seconds scaled by the player's cannon
            // skill level. It is measured against Time.time.
            float duration = SkillRules.CannonLoadSeconds(ModSettings.MobileCannonLoadSeconds.Value, total);
            float end = Time.time + duration;
            // nextAnim starts at the current time, and each animation played moves it AnimEvery
            // seconds later. CannonLoadRules.Step decides from these times, the live Loaded flag,
            // the end time and AnimTail.
            float nextAnim = Time.time;
            ModLog.Verbose($"MobileCannonGun: loading for {duration:0.0} s");
            while (Time.time < end)
            {
                // This runs every frame. A missing or dead player, an invalid view, no muzzle, or
                // a distance over UseRange aborts the load without taking any items.
                if (p == null || p.IsDead() || !IsValid || _muzzle == null ||
                    Vector3.Distance(p.transform.position, _muzzle.position) > UseRange)
                {
                    _loading = false;
                    if (p != null) p.Message(MessageHud.MessageType.Center, "Loading stopped");
                    ModLog.Verbose("MobileCannonGun: loading stopped (the player left)");
                    yield break;
                }
                // The interact animation, repeated while the load runs.
                CannonLoadStep step = CannonLoadRules.Step(Loaded, Time.time, nextAnim, end, AnimTail);
                // Loaded is read from the ZDO on each frame, so a change to the flag during the
                // wait reaches Step here.
                if (step == CannonLoadStep.StopFilled)
                {
                    _loading = false;
                    Tell(p, "The Mobile Cannon is already loaded");
                    ModLog.Decision("mobile cannon", "loading stopped", "the cannon is already filled - no more fill animation");
                    yield break;
                }
                if (step == CannonLoadStep.Animate)
                {
                    p.GetZAnim().SetTrigger("interact");
                    nextAnim += AnimEvery;
                }
                yield return null;
            }
            _loading = false;

            // Final checks at the moment of loading, the inventory may have changed.
            Inventory inv = p.GetInventory();
            string why = MobileCannonFireRules.WhyNotLoad(
                Loaded,
                CannonInventory.Count(inv, "GP_Gunpowder"), Powder(),
                CannonAmmoRules.CountTaken(2, CannonInventory.BallsCarried(inv)));
            if (why != null)
            {
                Tell(p, why);
                if (RuleLog.Due("MobileCannonGun.LoadAtMuzzle:122"))
                    ModLog.Every("MobileCannonGun.LoadAtMuzzle:122", 2.0, "MobileCannonGun.LoadAtMuzzle: stops (yield break) because why != null (line 122)");
                yield break;
            }
            // Items are taken only after the checks pass. The chosen ball id is both removed from
            // the inventory and stored under KeyBall, where Fire and OnDestroyed read it back.
            CannonInventory.Take(inv, "GP_Gunpowder", Powder());
            string ball = CannonAmmoRules.Choose(2, CannonInventory.BallsCarried(inv));
            CannonInventory.Take(inv, ball, 1);
            // Ownership is claimed before the three ZDO writes, so they are made by the owning
            // client.
            Claim();
            _nview.GetZDO().Set(KeyLoaded, true);
            _nview.GetZDO().Set(KeyBall, ball);
            // Each new load resets the fuse stamp to zero.
            _nview.GetZDO().Set(KeyFuse, 0L);
            ModLog.Decision("mobile cannon", "loaded", $"{Powder()} gunpowder + 1 {ball}");
            p.Message(MessageHud.MessageType.TopLeft, "Mobile Cannon loaded");
        }

        // ---- the fire sequence -----------------------------------------------

        /// <summary>Lights the fuse when the cannon is loaded and the player holds a torch;
        /// the shot follows after the fuse time. Returns null when the fuse is lit,
        /// otherwise the reason it was not.</summary>
        internal string Light(Player p)
        {
            if (p == null || !IsValid)
            {
                if (RuleLog.Due("MobileCannonGun.Light:137"))
                    ModLog.Every("MobileCannonGun.Light:137", 2.0, "MobileCannonGun.Light: returns \"no cannon\" because p == null || !IsValid (line 137)");
                return "no cannon";
            }
            // WhyNotLight gets the ZDO loaded flag, the local fuse flag, and whether the player
            // holds a torch. A non-null reason is both shown to the player and returned.
            string why = MobileCannonFireRules.WhyNotLight(Loaded, _fireQueued, CannonInventory.HoldsTorch(p));
            if (why != null)
            {
                Tell(p, why);
                string ret = why;
                if (RuleLog.Due("MobileCannonGun.Light:139"))
                    ModLog.Every("MobileCannonGun.Light:139", 2.0, $"MobileCannonGun.Light: returns {ret} because why != null (line 139)");
                return ret;
            }
            Claim();
            // The moment the fuse is lit is saved in the ZDO, in milliseconds of network time.
            _nview.GetZDO().Set(KeyFuse, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            // The flag is set before the coroutine starts, so Lit is true from this frame and a
            // second Light passes it to the rule check.
            _fireQueued = true;
            StartCoroutine(FireAfterFuse(p));
            ModLog.Decision("mobile cannon", "fuse lit", $"{ModSettings.MobileCannonFuseSeconds.Value:0.0} s to the shot");
            return null;
        }

        /// <summary>Sparks at the touch hole until the fuse time is out, then the
        /// shot - if the cannon is still valid and loaded.</summary>
        private IEnumerator FireAfterFuse(Player p)
        {
            if (RuleLog.Due("MobileCannonGun.FireAfterFuse"))
                ModLog.Every("MobileCannonGun.FireAfterFuse", 2.0, $"MobileCannonGun.FireAfterFuse(p={RuleLog.Shown(p)})");
            // The fuse length is read once, when the coroutine starts.
            float end = Time.time + ModSettings.MobileCannonFuseSeconds.Value;
            while (Time.time < end)
            {
                if (_touchHole != null) CannonEffects.PlayFuse(_touchHole.position);
                // Each wait is the spark interval, or the time left when that is shorter, with a
                // floor of 0.01 s. With 0.3 s left, sparks come at 0, 0.12 and 0.24, then a 0.06 s
                // wait ends the loop.
                yield return new WaitForSeconds(Mathf.Min(SparkEvery, Mathf.Max(0.01f, end - Time.time)));
            }
            _fireQueued = false;
            // The check is repeated after the burn. If the view became invalid or the ZDO no
            // longer says loaded, there is no shot.
            if (!IsValid || !Loaded)
            {
                if (RuleLog.Due("MobileCannonGun.FireAfterFuse:158"))
                    ModLog.Every("MobileCannonGun.FireAfterFuse:158", 2.0, "MobileCannonGun.FireAfterFuse: stops (yield break) because !IsValid || !Loaded (line 158)");
                yield break;
            }
            Fire(p);
        }

        /// <summary>The shot: the loaded ball launched at the muzzle speed along the
        /// barrel, with recoil on the cart.</summary>
        private void Fire(Player p)
        {
            // The loaded flag is cleared before the prefab lookup. A shot that cannot spawn
            // therefore still uses up the charge, and nothing is dropped.
            Claim();
            string ball = LoadedBall;
            _nview.GetZDO().Set(KeyLoaded, false);
            GameObject flight = CannonSetup.ProjectileFor(ball);
            if (flight == null || _muzzle == null || _barrel == null)
            {
                ModLog.Warn("MobileCannonGun: no ball flight prefab or muzzle, the shot is lost");
                return;
            }
            Vector3 dir = _barrel.forward;
            float v0 = ModSettings.MobileCannonMuzzleSpeed.Value;
            // Elevation comes from the unit barrel direction: a dir.y of 0.5 gives asin(0.5) = 30
            // degrees. The clamp keeps Asin inside its domain.
            float elevation = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            float expectedRange = MobileCannonFireRules.Range(v0, elevation, ModSettings.CannonGravity.Value);
            // The ball leaves along the barrel at the muzzle speed.
            Vector3 v0Vec = dir * v0;
            CannonEffects.PlayMuzzle(_muzzle.position, v0Vec);
            GunNoise.Alert(_muzzle.position, 70f, p, "mobile cannon shot");
            GameObject shot = UnityEngine.Object.Instantiate(flight,
                _muzzle.position + dir * 0.1f, Quaternion.LookRotation(v0Vec));
            CannonBallFlight ballFlight = shot.GetComponent<CannonBallFlight>();
            if (ballFlight != null) ballFlight.Arm(true, ball);
            // Arm runs before Launch, and Launch's result is only logged.
            bool asksvin = ballFlight != null && ballFlight.Launch(p, transform, v0Vec, expectedRange);
            float recoil = ModSettings.MobileCannonRecoil.Value;
            // Recoil is a velocity change opposite the barrel's horizontal direction. A barrel
            // pointing straight up gives a zero vector, which normalizes to zero, so there is no
            // recoil.
            if (_body != null && recoil > 0f)
                _body.AddForce(-new Vector3(dir.x, 0f, dir.z).normalized * recoil, ForceMode.VelocityChange);
            ModLog.Decision("mobile cannon", "fired",
                $"ball flies {asksvin}, {v0:0} m/s at {elevation:0.0} deg, expected range {expectedRange:0} m, recoil {recoil:0.0} m/s");
        }

        /// <summary>
        /// Only a valid, loaded cannon drops its ball and Powder() gunpowder, at a point 0.6 units
        /// above its position.
        /// </summary>
        private void OnDestroyed()
        {
            try
            {
                if (!IsValid || !Loaded) { if (RuleLog.IsOn()) ModLog.Verbose("MobileCannonGun.OnDestroyed: returns because !IsValid || !Loaded (line 190)"); return; }
                Vector3 at = transform.position + Vector3.up * 0.6f;
                CannonInventory.Drop(LoadedBall, 1, at);
                CannonInventory.Drop("GP_Gunpowder", Powder(), at);
                ModLog.Verbose($"MobileCannonGun: destroyed while loaded - the load dropped");
            }
            catch (NullReferenceException ex) { ModLog.Warn("MobileCannonGun.OnDestroyed: " + ex.Message); }
        }

        private void Claim()
        {
            if (RuleLog.Due("MobileCannonGun.Claim"))
                ModLog.Every("MobileCannonGun.Claim", 2.0, "MobileCannonGun.Claim()");
            // Ownership is requested only when this client does not already own the view.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
        }

        /// <summary>
        /// Tell always returns false, so Load can return its result directly. The player p must not
        /// be null.
        /// </summary>
        private static bool Tell(Player p, string why)
        {
            if (RuleLog.Due("MobileCannonGun.Tell"))
                ModLog.Every("MobileCannonGun.Tell", 2.0, $"MobileCannonGun.Tell(p={RuleLog.Shown(p)}, why={RuleLog.Shown(why)})");
            p.Message(MessageHud.MessageType.Center, why);
            if (RuleLog.Due("MobileCannonGun.Tell:212"))
                ModLog.Every("MobileCannonGun.Tell:212", 2.0, $"MobileCannonGun.Tell: returns false (line 212)");
            return false;
        }

        /// <summary>
        /// At least one gunpowder is used per shot, even for a zero or negative setting: 0 gives 1,
        /// and 3 gives 3.
        /// </summary>
        private static int Powder() =>
            Mathf.Max(1, ModSettings.MobileCannonPowderPerShot.Value);
    }
}
