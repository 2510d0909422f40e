/*
 * Drives one mobile cannon through a test session from named test hooks. Place spawns one from the
 * prefab, or Find adopts one already built, and stores its GameObject in a static field. Every
 * later hook reads that field and returns a short "no cannon" style string when it is empty. Grab
 * and Walk attach and tow the cart. Crank and the stats hooks read aim and pull. Load and Light
 * first move the player with StandAt and then call the gun. TargetAhead spawns a second object
 * down the muzzle line, and TargetHealth reads that object's synced health.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Features.Cannon.Infrastructure;

namespace GunPowdered.Testing.TestHooks
{
    // Mobile Cannon mod-tester hooks.
    //
    // Puts the cart and a cannon on the ground ahead of the local player, reads back what the
    // cart and the gun report, walks the player, cranks the aim, loads and lights the gun and
    // places a target down-range. The hooks invoke game methods and read fields, no patching.
    //
    // The cannon is placed from the `GP_MobileCannon` prefab, so what is placed is what the
    // player gets.
    internal static class MobileCannonTestHooks
    {
        /// <summary>
        /// The single cannon all hooks act on. Place and Find overwrite it and Remove clears it.
        /// Place replaces the reference without removing a cannon placed earlier.
        /// </summary>
        private static GameObject _cannon;
        /// <summary>
        /// Ground position recorded by Place and used only by State to measure horizontal travel.
        /// Find does not update it, so after Find the distance is measured from the last Place, or
        /// from the origin if none.
        /// </summary>
        private static Vector3 _placedAt;
        /// <summary>
        /// Set by TargetAhead and cleared by TargetRemove. Each TargetAhead call replaces the
        /// reference without destroying the earlier target.
        /// </summary>
        private static GameObject _target;

        /// <summary>
        /// Read-only access to the stored cannon for code outside this class.
        /// </summary>
        internal static GameObject Cannon => _cannon;

        [TestHook("GunPowdered.mobileCannonInfo")]
        private static string Info()
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Info", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Info", 2d, $"{nameof(MobileCannonTestHooks)}.Info()");
            // Reports on the registered prefab template, not on any placed instance, so the result
            // does not depend on Place having run. It falls back to null when ZNetScene is not yet
            // up.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_MobileCannon") : null;
            Vagon v = prefab != null ? prefab.GetComponent<Vagon>() : null;
            if (v == null)
            {
                string early = "no cart in GP_MobileCannon";
                if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Info:28", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Info:28", 2d, $"{nameof(MobileCannonTestHooks)}.Info: returns {early} because vagon == null (line 28)");
                return early;
            }
            int colliders = 0;
            // The true argument includes inactive children. Only enabled, non-trigger colliders
            // count, which are the ones that take part in solid contact.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true)) if (c.enabled && !c.isTrigger) colliders++;
            bool model = prefab.transform.Find("gp_model") != null;
            // "pull" is the attach point's position local to its parent. "wheels" is 0 when the
            // array is null. "storage" reports whether any child, active or not, carries a
            // Container.
            return "cart " + (v != null) + ", pull " + v.m_attachPoint.localPosition.ToString("0.00")
                + ", colliders " + colliders + ", model " + model + ", wheels "
                + (v.m_wheels != null ? v.m_wheels.Length : 0) + ", storage "
                + (prefab.GetComponentInChildren<Container>(true) != null);
        }

        [TestHook("GunPowdered.mobileCannonPlace")]
        private static string Place(double metres)
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Place", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Place", 2d, $"{nameof(MobileCannonTestHooks)}.Place(metres={metres})");
            // Both the local player and the registered prefab are needed: the player gives the
            // spawn spot and facing.
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_MobileCannon") : null;
            if (p == null || prefab == null)
            {
                if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Place:43", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Place:43", 2d, $"{nameof(MobileCannonTestHooks)}.Place: returns \"no player or no prefab\" because p == null || prefab == null (line 43)");
                return "no player or no prefab";
            }
            // Example: player at (10, 0, 5) facing +z with metres 3 gives (10, 0, 8). The height
            // is then replaced by the ground height plus 0.05 so the cart starts just above the
            // terrain rather than inside it.
            Vector3 pos = p.transform.position + p.transform.forward * (float)metres;
            pos.y = AshlandsTestHooks.Ground(pos) + 0.05f;
            // Rotating to the reverse of the player's facing makes the cannon's forward point back
            // at the player. The hooks below treat the cannon's -forward as the muzzle direction,
            // so the muzzle points the way the player was looking.
            _cannon = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
            _placedAt = pos;
            // Registration happens only after the field and the placed position are stored.
            TrackCannon(_cannon);
            string result = "placed at " + pos.ToString("0.0");
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Place:49", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Place:49", 2d, $"{nameof(MobileCannonTestHooks)}.Place: returns {result} (line 49)");
            return result;
        }

        // Register the placed cannon with the FlightRecorder so its health, height and speed are
        // recorded while the test runs.
        private static void TrackCannon(GameObject cannon)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TrackCannon(cannon={cannon})");
            // Only WearNTear is required, because health is read from it. The rigidbody is
            // optional, and a missing one reports speed 0.
            WearNTear wear = cannon != null ? cannon.GetComponent<WearNTear>() : null;
            Rigidbody body = cannon != null ? cannon.GetComponent<Rigidbody>() : null;
            if (wear == null)
            {
                ModLog.Warn("MobileCannonTestHooks.TrackCannon: the placed cannon has no WearNTear - not tracked (health cannot be read)");
                return;
            }
            // The lambda captures the two components and reads their live values each time it is
            // called, not at registration. Example: a health fraction of 0.875 prints as "health
            // 87.5 %".
            bool ok = FlightRecorder.Track(wear, "test Mobile Cannon", () =>
                $"health {wear.GetHealthPercentage() * 100f:0.0} %, y {wear.transform.position.y:0.00} m, speed {(body != null ? body.linearVelocity.magnitude : 0f):0.00} m/s");
            ModLog.Verbose($"MobileCannonTestHooks.TrackCannon: tracked {ok}");
        }

        [TestHook("GunPowdered.mobileCannonGrab")]
        private static string Grab()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Grab()");
            Player p = Player.m_localPlayer;
            Vagon v = _cannon != null ? _cannon.GetComponent<Vagon>() : null;
            if (p == null || v == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Grab: returns \"no player or no cannon\" because p == null || vagon == null (line 73)");
                return "no player or no cannon";
            }
            // Stand at the tow point, just ahead of it, facing along the carriage.
            Vector3 attach = v.m_attachPoint.position - v.m_attachOffset;
            // The tow spot is the attach point's world position less m_attachOffset. The player is
            // put 0.1 m along the cannon's forward from it and faces that same forward.
            Vector3 fwd = _cannon.transform.forward;
            Rigidbody body = p.GetComponent<Rigidbody>();
            p.transform.position = attach + fwd * 0.1f;
            p.transform.rotation = Quaternion.LookRotation(fwd);
            // The rigidbody pose is set as well and its velocity zeroed, so the next physics step
            // starts from the new spot instead of moving the player back or carrying old momentum.
            if (body != null)
            {
                body.position = p.transform.position;
                body.rotation = p.transform.rotation;
                body.linearVelocity = Vector3.zero;
            }
            // Aligns the character's own look direction with the body facing set above.
            p.SetLookDir(fwd, 0f);
            // Handle look: the E press reads the game camera, not the Humanoid. Point
            // the camera at the attach point for the duration of the call and then put it back -
            // the mod tester stands in for the player's own crosshair.
            GameCamera cam = GameCamera.instance;
            // Camera pose is saved so it can be restored after the interaction. These defaults are
            // never applied when there is no camera.
            Vector3 camPos = Vector3.zero;
            Quaternion camRot = Quaternion.identity;
            if (cam != null)
            {
                camPos = cam.transform.position;
                camRot = cam.transform.rotation;
                // Example: attach point at (0, 1, 0) and fwd = +z give an eye at (0, 2.6, 2.5),
                // looking down and back at the handle.
                Vector3 eye = v.m_attachPoint.position + fwd * 2.5f + Vector3.up * 1.6f;
                cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(v.m_attachPoint.position - eye));
            }
            else ModLog.Warn($"{nameof(MobileCannonTestHooks)}.Grab: no game camera - E may load instead of grab (D-182 handle look)");
            // Interact runs while the camera points at the handle, and the camera is restored
            // immediately after. The override therefore lasts only for this call, and the restore
            // must come after Interact.
            v.Interact(p, false, false);
            if (cam != null) cam.transform.SetPositionAndRotation(camPos, camRot);
            // Reports only that the grab was requested; Attached reports whether it took.
            string result = "grab asked at " + p.transform.position.ToString("0.0");
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Grab: returns {result} (line 102)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonAttached")]
        private static bool Attached()
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Attached", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Attached", 2d, $"{nameof(MobileCannonTestHooks)}.Attached()");
            Vagon v = _cannon != null ? _cannon.GetComponent<Vagon>() : null;
            // The checks short-circuit in order, so IsAttached runs only with both a cart and a
            // local player present.
            bool result = v != null && Player.m_localPlayer != null && v.IsAttached(Player.m_localPlayer);
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Attached:111", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Attached:111", 2d, $"{nameof(MobileCannonTestHooks)}.Attached: returns {result} (line 111)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonWalk")]
        private static string Walk(double metres, double seconds)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Walk(metres={metres}, seconds={seconds})");
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Walk: returns \"no player\" because p == null (line 120)");
                return "no player";
            }
            // Move the player's rigidbody step by step along its facing, snapped to the ground,
            // so the attached cart follows.
            p.StartCoroutine(WalkRoutine(p, (float)metres, (float)seconds));
            // StartCoroutine returns at once, so this string describes the requested walk, not a
            // finished one. The coroutine is tied to the player object and its completion is
            // logged by WalkRoutine.
            string result = "walking " + metres.ToString("0.0") + " m in " + seconds.ToString("0.0") + " s";
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Walk: returns {result} (line 122)");
            return result;
        }

        /// <summary>
        /// Direction is taken once from the player's facing at start and not updated. Speed is
        /// metres over seconds with seconds clamped to at least 0.1. Example: 10 m in 5 s gives 2
        /// m/s, which is 0.04 m per step at a 0.02 s fixed step, so 250 steps. A zero or negative
        /// metres value runs no steps.
        /// </summary>
        private static IEnumerator WalkRoutine(Player p, float metres, float seconds)
        {
            Rigidbody body = p.GetComponent<Rigidbody>();
            Vector3 dir = p.transform.forward;
            float done = 0f;
            float speed = metres / Mathf.Max(0.1f, seconds);
            var wait = new WaitForFixedUpdate();
            // Stops once the distance is covered, or when the player or its body is destroyed
            // (Unity null).
            while (done < metres && p != null && body != null)
            {
                float step = speed * Time.fixedDeltaTime;
                Vector3 to = body.position + dir * step;
                // Each step's height is the ground height when ZoneSystem reports one. Otherwise
                // the body's current height is kept.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out float heightAhead)) to.y = heightAhead;
                // MovePosition moves the body within the physics step rather than setting its
                // transform directly.
                body.MovePosition(to);
                done += step;
                // One step per fixed update keeps the per-step distance matched to
                // Time.fixedDeltaTime.
                yield return wait;
            }
            // done can overshoot metres by up to one step, since the check runs before each step.
            ModLog.Info("MobileCannonTestHooks: walked " + done.ToString("0.0") + " m");
        }

        [TestHook("GunPowdered.mobileCannonState")]
        private static string State()
        {
            if (_cannon == null)
            {
                if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.State:148", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.State:148", 2d, $"{nameof(MobileCannonTestHooks)}.State: returns \"no cannon\" because _cannon == null (line 148)");
                return "no cannon";
            }
            MobileCannonWheels wheels = _cannon.GetComponent<MobileCannonWheels>();
            // Height is dropped so only ground travel counts. Example: placed at (0, 5, 0) and now
            // at (3, 2, 4) gives "moved 5.0 m".
            Vector3 flat = new Vector3(_cannon.transform.position.x, 0f, _cannon.transform.position.z);
            Vector3 placedFlat = new Vector3(_placedAt.x, 0f, _placedAt.z);
            string line = "moved " + Vector3.Distance(flat, placedFlat).ToString("0.0") + " m, wheels "
                + (wheels != null ? wheels.TurnedDegrees.ToString("0") : "?") + " deg, attached " + Attached();
            ModLog.Info("MobileCannonTestHooks: " + line);
            return line;
        }

        [TestHook("GunPowdered.mobileCannonRemove")]
        private static string Remove()
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Remove", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Remove", 2d, $"{nameof(MobileCannonTestHooks)}.Remove()");
            if (_cannon == null) return "nothing to remove";
            // A valid ZNetView means the object is networked, so it is destroyed through it.
            // Otherwise a plain Unity destroy is used. The reference is cleared either way, and
            // _target is left alone.
            ZNetView nv = _cannon.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.Destroy();
            else UnityEngine.Object.Destroy(_cannon);
            _cannon = null;
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Remove:165", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Remove:165", 2d, $"{nameof(MobileCannonTestHooks)}.Remove: returns \"removed\" (line 165)");
            return "removed";
        }

        // --- Pull + aim ---

        [TestHook("GunPowdered.mobileCannonPullStats")]
        private static string PullStats()
        {
            Player p = Player.m_localPlayer;
            // Needs the local player because FacingFor is asked for that player.
            MobileCannonPull pull = _cannon != null ? _cannon.GetComponent<MobileCannonPull>() : null;
            if (p == null || pull == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.PullStats: returns \"no player or no cannon\" because p == null || pull == null (line 173)");
                return "no player or no cannon";
            }
            // Angle between the player's level facing and the facing the pull expects of them.
            float angle = Quaternion.Angle(Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.forward, Vector3.up)), pull.FacingFor(p));
            // The facing angle is 0 deg when the player looks exactly as the pull expects and 180
            // deg when turned fully away.
            string line = "max speed " + pull.MaxSpeedSeen.ToString("0.0") + " m/s, stamina used "
                + pull.StaminaUsed.ToString("0.0") + ", facing " + angle.ToString("0") + " deg, hands on handle "
                + pull.HandsOnHandle;
            ModLog.Info("MobileCannonTestHooks: " + line);
            return line;
        }

        [TestHook("GunPowdered.mobileCannonCrank")]
        private static string Crank(int notches)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Crank(notches={notches})");
            MobileCannonAim aim = _cannon != null ? _cannon.GetComponent<MobileCannonAim>() : null;
            if (aim == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Crank: returns \"no cannon\" because aim == null (line 185)");
                return "no cannon";
            }
            // Turn's boolean result decides the text: false is reported as "not sent".
            string result = aim.Turn(notches) ? "turned " + notches : "not sent";
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.Crank: returns {result} (line 186)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonPitch")]
        private static string PitchInfo()
        {
            MobileCannonAim aim = _cannon != null ? _cannon.GetComponent<MobileCannonAim>() : null;
            if (aim == null || aim.BarrelPart == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.PitchInfo: returns \"no cannon\" because aim == null || aim.BarrelPart == null (line 194)");
                return "no cannon";
            }
            // Muzzle direction follows the same convention as Place: the carriage's -forward.
            Vector3 muzzle = -_cannon.transform.forward;
            Vector3 barrelFwd = aim.BarrelPart.forward;
            // Barrel elevation against the carriage's up, carriage elevation against the level plane.
            float barrelElev = Mathf.Asin(Mathf.Clamp(Vector3.Dot(barrelFwd, _cannon.transform.up), -1f, 1f)) * Mathf.Rad2Deg;
            // The clamp keeps rounding from pushing the dot product outside [-1, 1], where Asin
            // would give NaN. Example: a dot of 0.5 gives 30.0 deg.
            float muzzleElev = Mathf.Asin(Mathf.Clamp(Vector3.Dot(muzzle, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;
            MobileCannonCrank crank = _cannon.GetComponentInChildren<MobileCannonCrank>();
            // "muzzle back" is true when the barrel's level direction is within about 25.8 deg of
            // the muzzle direction (cos 25.8 deg = 0.9). "hover" is the first line of the crank's
            // hover text, or "none" when there is no crank.
            string line = "pitch " + aim.Pitch.ToString("0.0") + " deg, barrel " + barrelElev.ToString("0.0")
                + " deg, carriage " + muzzleElev.ToString("0.0") + " deg, muzzle back "
                + (Vector3.Dot(Vector3.ProjectOnPlane(barrelFwd, Vector3.up).normalized, muzzle) > 0.9f)
                + ", hover " + (crank != null ? crank.GetHoverText().Split('\n')[0] : "none");
            ModLog.Info("MobileCannonTestHooks: " + line);
            return line;
        }

        // --- Gun: loading + lighting + target ---

        [TestHook("GunPowdered.mobileCannonLoad")]
        private static string Load()
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Load", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Load", 2d, $"{nameof(MobileCannonTestHooks)}.Load()");
            Player p = Player.m_localPlayer;
            MobileCannonGun gun = _cannon != null ? _cannon.GetComponent<MobileCannonGun>() : null;
            if (p == null || gun == null || gun.MuzzlePoint == null)
            {
                if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Load:212", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Load:212", 2d, $"{nameof(MobileCannonTestHooks)}.Load: returns \"no player or no cannon\" because p == null || gun == null || gun.MuzzlePoint == null (line 212)");
                return "no player or no cannon";
            }
            // Stand 1.2 m out from the muzzle, facing back at it.
            Vector3 out_ = Vector3.ProjectOnPlane(gun.MuzzlePoint.forward, Vector3.up);
            // Normalising after the level projection makes the 1.2 m stand-off a true horizontal
            // distance even when the muzzle is pitched.
            out_ = out_.normalized;
            // Example: muzzle at (0, 1, 0) pointing +x puts the player at (1.2, ground, 0), facing
            // -x back at it.
            StandAt(p, gun.MuzzlePoint.position + out_ * 1.2f, -out_);
            // Load's boolean result is reported as "loading" or "refused".
            string result = gun.Load(p) ? "loading" : "refused";
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Load:215", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Load:215", 2d, $"{nameof(MobileCannonTestHooks)}.Load: returns {result} (line 215)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonGunState")]
        private static string GunState()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.GunState()");
            MobileCannonGun gun = _cannon != null ? _cannon.GetComponent<MobileCannonGun>() : null;
            // Reports the gun's three flags as they stand now; loading can still be in progress
            // after Load returns.
            string result = gun == null ? "no cannon" : "loaded " + gun.Loaded + ", lit " + gun.Lit + ", loading " + gun.Loading;
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.GunState: returns {result} (line 224)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonLight")]
        private static string Light()
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Light", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Light", 2d, $"{nameof(MobileCannonTestHooks)}.Light()");
            Player p = Player.m_localPlayer;
            MobileCannonGun gun = _cannon != null ? _cannon.GetComponent<MobileCannonGun>() : null;
            // Needs the touch hole point, since the player is placed relative to it.
            if (p == null || gun == null || gun.TouchHolePoint == null)
            {
                if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Light:234", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Light:234", 2d, $"{nameof(MobileCannonTestHooks)}.Light: returns \"no player or no cannon\" because p == null || gun == null || gun.TouchHolePoint == null (line 234)");
                return "no player or no cannon";
            }
            // Stand 1.3 m to the side of the touch hole, facing it.
            Vector3 side = _cannon.transform.right;
            // Stands on the carriage's right-hand side. StandAt flattens the facing, so a tilted
            // carriage still leaves the player upright.
            StandAt(p, gun.TouchHolePoint.position + side * 1.3f, -side);
            // Light returns null on success, which is reported as "lit". Any other string from it
            // is passed back unchanged.
            string result = gun.Light(p) ?? "lit";
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Light:238", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Light:238", 2d, $"{nameof(MobileCannonTestHooks)}.Light: returns {result} (line 238)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonTargetAhead")]
        private static string TargetAhead(string prefab, double metres)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TargetAhead(prefab={prefab}, metres={metres})");
            MobileCannonGun gun = _cannon != null ? _cannon.GetComponent<MobileCannonGun>() : null;
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Any of the three missing returns early, and the prefab name is echoed so a mistyped
            // name is visible.
            if (gun == null || gun.MuzzlePoint == null || source == null) { string early = "no cannon or no prefab " + prefab; if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TargetAhead: returns {early} because gun == null || gun.MuzzlePoint == null || source == null (line 251)"); return early; }
            // Down-range along the carriage's muzzle direction, snapped to the ground.
            Vector3 fwd = Vector3.ProjectOnPlane(-_cannon.transform.forward, Vector3.up);
            fwd = fwd.normalized;
            // Distance is measured from the muzzle point along the level carriage direction.
            // Example: muzzle at (0, 1.2, 0) with fwd = +x and metres 20 gives (20, 1.2, 0) before
            // the ground snap.
            Vector3 pos = gun.MuzzlePoint.position + fwd * (float)metres;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float groundHeightAtPoint)) pos.y = groundHeightAtPoint;
            // Rotating to -fwd turns the target's forward back toward the cannon.
            _target = UnityEngine.Object.Instantiate(source, pos, Quaternion.LookRotation(-fwd));
            // Reading health right after spawning gives the starting value to compare shots
            // against.
            string result = "target " + prefab + " at " + metres.ToString("0") + " m, health " + TargetHealth();
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TargetAhead: returns {result} (line 257)");
            return result;
        }

        [TestHook("GunPowdered.mobileCannonTargetHealth")]
        private static string TargetHealth()
        {
            if (_target == null) { if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TargetHealth: returns \"none\" because _target == null (line 264)"); return "none"; }
            ZNetView nv = _target.GetComponent<ZNetView>();
            WearNTear wear = _target.GetComponent<WearNTear>();
            // m_health serves as both the full-health denominator and the default when the ZDO
            // holds no health value, so an unhit target reads as equal numbers such as "1000 of
            // 1000". Without a WearNTear both read 0.
            float max = wear != null ? wear.m_health : 0f;
            // The synced ZDO health, not the component's cached value.
            float health = nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_health, max) : max;
            string result = health.ToString("0") + " of " + max.ToString("0");
            // Also logs the target's object name, so the log shows which instance was read.
            ModLog.Info("MobileCannonTestHooks: target " + _target.name + " health " + result);
            return result;
        }

        [TestHook("GunPowdered.mobileCannonTargetRemove")]
        private static string TargetRemove()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TargetRemove()");
            if (_target != null)
            {
                ZNetView nv = _target.GetComponent<ZNetView>();
                // Ownership is claimed first so the destroy runs as owner. A target without a
                // valid ZNetView is not destroyed here.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(_target); }
            }
            // The reference is cleared in every case, so a later TargetHealth reports "none".
            _target = null;
            if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.TargetRemove: returns \"target removed\" (line 281)");
            return "target removed";
        }

        [TestHook("GunPowdered.burningOn")]
        private static string BurningOn(string prefab)
        {
            Player player = Player.m_localPlayer;
            Character nearest = null;
            // The search starts with a 40 m gap, so only matches strictly closer than 40 m are
            // considered. Without a local player every distance is 0, so the first match wins.
            float nearestGap = 40f;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips destroyed entries, the local player itself and characters whose prefab
                // name differs from the argument.
                if (c == null || c == player || Utils.GetPrefabName(c.gameObject) != prefab) { if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.BurningOn: skips to the next item (continue) because c == null || c == p || Utils.GetPrefabName(c.gameObject) != prefab (line 294)"); continue; }
                float d = player != null ? Vector3.Distance(c.transform.position, player.transform.position) : 0f;
                if (d < nearestGap) { nearest = c; nearestGap = d; }
            }
            if (nearest == null) { string early = "no " + prefab; if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.BurningOn: returns {early} because best == null (line 298)"); return early; }
            // The burning effect keeps its damage in private fields - read them by reflection
            // for the hook only, never for game logic.
            StatusEffect se = nearest.GetSEMan() != null ? nearest.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) : null;
            // With no burning effect the result is "burning False", with " (dead)" added when the
            // character is dead.
            if (se == null) { string early = "burning False" + (nearest.IsDead() ? " (dead)" : ""); if (RuleLog.IsOn()) ModLog.Verbose($"{nameof(MobileCannonTestHooks)}.BurningOn: returns {early} because se == null (line 300)"); return early; }
            // The fields are looked up on the effect's runtime type and cast to float, giving the
            // damage per hit and the damage still to be dealt.
            float perTick = (float)AccessTools.Field(se.GetType(), "m_fireDamagePerHit").GetValue(se);
            float left = (float)AccessTools.Field(se.GetType(), "m_fireDamageLeft").GetValue(se);
            string result = "burning True, per tick " + perTick.ToString("0.0") + ", left " + left.ToString("0.0");
            ModLog.Info("MobileCannonTestHooks: " + prefab + " " + result);
            return result;
        }

        [TestHook("GunPowdered.mobileCannonLastShot")]
        private static string LastShot()
        {
            // Reads values kept statically by CannonBallFlight, so it reports the most recent
            // shot, which may have come from any cannon.
            string result = "flew " + CannonBallFlight.LastDistance.ToString("0") + " m, " + CannonBallFlight.LastReport;
            ModLog.Info("MobileCannonTestHooks: " + result);
            return result;
        }

        // Put the player at the given spot, snapped to the ground, facing along the given
        // direction on the level plane.
        private static void StandAt(Player p, Vector3 at, Vector3 facing)
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.StandAt", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.StandAt", 2d, $"{nameof(MobileCannonTestHooks)}.StandAt(p={p}, at={at}, facing={facing})");
            // The height comes from the ground when ZoneSystem reports one, so a spot computed
            // from a raised muzzle or touch hole lands on the terrain.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float groundHeight)) at.y = groundHeight;
            Rigidbody body = p.GetComponent<Rigidbody>();
            p.transform.position = at;
            // Facing is flattened before LookRotation, so the player is never tipped forward or
            // back.
            p.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(facing, Vector3.up).normalized);
            // Body pose and velocity are matched to the transform, for the same reason as in Grab.
            if (body != null) { body.position = at; body.rotation = p.transform.rotation; body.linearVelocity = Vector3.zero; }
        }

        // Point the hooks at a cannon built elsewhere: the nearest MobileCannonGun within 40 m
        // of the player.
        [TestHook("GunPowdered.mobileCannonFind")]
        private static string Find()
        {
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Find", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Find", 2d, $"{nameof(MobileCannonTestHooks)}.Find()");
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Find:337", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Find:337", 2d, $"{nameof(MobileCannonTestHooks)}.Find: returns \"no player\" because p == null (line 337)");
                return "no player";
            }
            // Scans every loaded MobileCannonGun, in no particular order.
            var alive = UnityEngine.Object.FindObjectsByType<MobileCannonGun>(FindObjectsSortMode.None);
            GameObject best = null;
            float bestGap = 40f;
            foreach (MobileCannonGun g in alive)
            {
                float d = Vector3.Distance(g.transform.position, p.transform.position);
                // Keeps the nearest gun strictly closer than 40 m, with the gap shrinking to each
                // better match.
                if (d < bestGap) { best = g.gameObject; bestGap = d; }
            }
            // Assigned even when nothing is in range, so a failed Find clears the current cannon.
            // _placedAt is not updated.
            _cannon = best;
            string result = best == null ? "none" : "found at " + bestGap.ToString("0") + " m";
            if (RuleLog.Due($"{nameof(MobileCannonTestHooks)}.Find:346", 2d)) ModLog.Every($"{nameof(MobileCannonTestHooks)}.Find:346", 2d, $"{nameof(MobileCannonTestHooks)}.Find: returns {result} (line 346)");
            return result;
        }
    }
}
