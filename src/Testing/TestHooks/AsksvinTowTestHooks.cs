/*
 * Runs a live test of towing a mobile cannon behind an Asksvin, driven by typed test-hook commands
 * on the local client. Three static fields carry state between calls: the animal under test, the
 * cannon position a run is measured from, and an optional straight-drive target. Spawn or Find
 * chooses the animal. Hitch, Follow, FollowTo and a "run" Ride each reset the start point that
 * TowState later measures flat distance from. The movement hooks teleport the local player, zero
 * its rigidbody velocity and make the animal's MonsterAI follow the player; DriveTo also hands
 * DriveTarget to a drive patch so only this animal gets a point to head for.
 */
using System;
using System.Linq;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Integrations.HarmonyPatches;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for towing a mobile cannon behind an Asksvin.
    ///
    /// Spawn puts a tamed Asksvin beside the cannon. Hitch hitches the cannon to it. TowState
    /// reports whether the joint is up, how far the cannon has come, and the tilt and slip
    /// figures. Follow, Turn and FollowTo lead the Asksvin about; Remove destroys it again.
    /// Everything lives on the client that ran the typed command.
    /// </summary>
    internal static class AsksvinTowTestHooks
    {
        /// <summary>
        /// The animal every hook acts on: set by Spawn, replaced by Find (which sets it to null
        /// when nothing is within 40 m) and cleared by Remove. The null checks use Unity's
        /// overloaded comparison, so an animal destroyed elsewhere also reads as null.
        /// </summary>
        static GameObject _animal;
        /// <summary>
        /// Origin for TowState's "moved" figure. It is overwritten by Hitch, Follow, FollowTo, a
        /// "run" Ride and the CannonStart setter, so the reported distance only covers the leg
        /// since the latest of these.
        /// </summary>
        static Vector3 _cannonStart;
        /// <summary>
        /// Straight-drive target; null means no drive. Spawn, Find, Remove and DriveStop clear it,
        /// and DriveTarget only returns it for the current test animal.
        /// </summary>
        static Vector3? _driveTo;

        /// <summary>The spawned TEST Asksvin, or null.</summary>
        internal static GameObject Animal { get { return _animal; } }

        /// <summary>Where the chase cannon was when towing started, for TowState to measure from.</summary>
        internal static Vector3 CannonStart { get { return _cannonStart; } set { _cannonStart = value; } }

        /// <summary>
        /// Sets up a second camera that orbits the animal. Azimuth turns around world up from the
        /// animal's level facing, elevation lifts the eye, and metres sets the distance. Example:
        /// azimuth 0, elevation 0, metres 5 places the camera 5 m in front of the animal at body
        /// height, looking back at it.
        /// </summary>
        [TestHook("GunPowdered.freeCamOnAsksvin")]
        internal static string FreeCamOnAsksvin(double azimuth, double elevation, double metres)
        {
            ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnAsksvin(azimuth=" + azimuth + ", elevation=" + elevation
                + ", metres=" + metres + ")");
            Camera cam = Camera.main;
            if (_animal == null || cam == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnAsksvin: returns \"no Asksvin or main camera\"");
                return "no Asksvin or main camera";
            }

            // The camera is found by name, so repeated calls move the same object instead of
            // stacking new cameras.
            GameObject go = GameObject.Find("gp_freecam");
            if (go == null)
            {
                go = new GameObject("gp_freecam");
                go.AddComponent<Camera>();
            }
            // A follow script on this camera would move it every frame; turn it off so the
            // placement below holds.
            HitchCamFollow f = go.GetComponent<HitchCamFollow>();
            if (f != null) f.enabled = false;
            Camera c = go.GetComponent<Camera>();
            // Copying the main camera's settings keeps the view matching the game's own rendering.
            // The higher depth then draws this camera after the main one, so its picture is the
            // one seen.
            c.CopyFrom(cam);
            c.depth = cam.depth + 1;

            // Aim at the Asksvin's body, 1.5 m above its origin.
            Vector3 target = _animal.transform.position + Vector3.up * 1.5f;
            // Rotating the flattened forward vector keeps the azimuth level even when the animal
            // is pitched on a slope.
            Quaternion steer = Quaternion.AngleAxis((float)azimuth, Vector3.up);
            Vector3 flatEye = steer
                * Vector3.ProjectOnPlane(_animal.transform.forward, Vector3.up).normalized;
            // Elevation tilts round the level axis at right angles to the view direction.
            Vector3 eye = Quaternion.AngleAxis(-(float)elevation,
                Vector3.Cross(Vector3.up, flatEye)) * flatEye;
            // A positive elevation turns the eye upward. Example: elevation 30 and metres 10 put
            // the camera 5 m above the aim point, 6.5 m above the animal's origin, about 8.7 m out
            // horizontally.
            go.transform.position = target + eye * (float)metres;
            go.transform.LookAt(target);
            string report = "free camera at " + go.transform.position.ToString("0.0");
            ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnAsksvin: returns " + report);
            return report;
        }

        /// <summary>
        /// Lists every renderer's placement in the animal's local space, then measures the posed
        /// saddle mesh in horizontal slices. The result is both logged and returned as one string.
        /// </summary>
        [TestHook("GunPowdered.asksvinSaddleFit")]
        static string SaddleFit()
        {
            if (_animal == null) { ModLog.Verbose("AsksvinTowTestHooks.SaddleFit: returns \"no Asksvin\""); return "no Asksvin"; }
            // Where every renderer sits on the Asksvin - to line up the mesh by eye rather than guess.
            System.Text.StringBuilder where = new System.Text.StringBuilder();
            // Passing true includes inactive renderers, so hidden skins are listed as well.
            foreach (Renderer r in _animal.GetComponentsInChildren<Renderer>(true))
            {
                string who = r.transform.name + "/"
                    + (r.transform.parent != null ? r.transform.parent.name : "");
                // Particles and the harness live inside the animal but are not extra skins.
                if (r is ParticleSystemRenderer || r.GetComponentsInParent<Transform>(true)
                        .Any(t => t.name == "gp_harness_model"))
                {
                    ModLog.Verbose("AsksvinTowTestHooks.SaddleFit: skips renderer " + r.name
                        + " (particles or the harness model)");
                    continue;
                }
                // Renderer.bounds is a world-space box, so its centre is converted into the
                // animal's space while its size is reported as is.
                Bounds b = r.bounds;
                where.Append(who + ": bounds centre "
                        + _animal.transform.InverseTransformPoint(b.center).ToString("0.00")
                        + " world size " + b.size.ToString("0.00")
                        + ", origin " + _animal.transform.InverseTransformPoint(r.transform.position)
                            .ToString("0.00")
                        + ", up " + _animal.transform.InverseTransformDirection(r.transform.up).ToString("0.00")
                        + "; ");
            }
            // If several skinned renderers carry this name, the last one found is the one
            // measured.
            SkinnedMeshRenderer saddle = null;
            foreach (SkinnedMeshRenderer skin in _animal.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.name == "Sadel") saddle = skin;
            }
            if (saddle != null)
            {
                // Bake the mesh as the animation poses it now, then measure, so we see where the
                // saddle really sits rather than where its rest pose puts it.
                Mesh posed = new Mesh();
                saddle.BakeMesh(posed, true);
                // BakeMesh with true already applies the renderer's scale to the vertices, so this
                // matrix uses unit scale to avoid scaling them twice.
                Matrix4x4 inAsksvin = _animal.transform.worldToLocalMatrix
                    * Matrix4x4.TRS(saddle.transform.position, saddle.transform.rotation, Vector3.one);
                // The min/max start at plus and minus 9 so the first vertices inside that range
                // replace them.
                Vector3 lo = new Vector3(9, 9, 9), hi = -lo;
                // Each entry is a slice along the animal's z axis. A vertex joins a slice when it
                // lies within 0.06 of it; for example, z = -0.95 falls in the -0.90 slice.
                float[] zs = { -1.25f, -1.10f, -0.90f, -0.60f, -0.30f, -0.10f };
                // Half-width and top start at 0, so a slice with no vertices, or one lying wholly
                // below the origin, reports 0.
                float[] sidx = new float[zs.Length];
                float[] topy = new float[zs.Length];
                foreach (Vector3 v in posed.vertices)
                {
                    Vector3 p = inAsksvin.MultiplyPoint3x4(v);
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                    for (int i = 0; i < zs.Length; i++)
                    {
                        if (Mathf.Abs(p.z - zs[i]) < 0.06f)
                        {
                            sidx[i] = Mathf.Max(sidx[i], Mathf.Abs(p.x));
                            topy[i] = Mathf.Max(topy[i], p.y);
                        }
                    }
                }
                where.Append(" BAKED saddle in Asksvin space: min " + lo.ToString("0.00")
                    + " max " + hi.ToString("0.00") + "; half-width / top by z:");
                for (int i = 0; i < zs.Length; i++)
                {
                    where.Append(" z " + zs[i].ToString("0.00") + " -> x " + sidx[i].ToString("0.00")
                        + " y " + topy[i].ToString("0.00") + ";");
                }
                // The baked mesh is a new asset on every call, so it is destroyed once measured.
                UnityEngine.Object.Destroy(posed);
            }
            // The builder can only be empty when every renderer was skipped and no saddle was
            // found.
            string s = where.Length == 0 ? "no saddle renderer" : where.ToString();
            ModLog.Info("AsksvinTowTestHooks: saddle fit - " + s);
            return s;
        }

        /// <summary>
        /// Spawns a tamed Asksvin ahead of the cannon's tow ring, facing along the cannon's level
        /// forward direction, at the hook's z offset (negated) plus 1.5 m.
        /// </summary>
        [TestHook("GunPowdered.asksvinSpawn")]
        static string Spawn()
        {
            ModLog.Every("AsksvinTowTestHooks.Spawn", 2.0, "AsksvinTowTestHooks.Spawn()");

            GameObject cannon = MobileCannonTestHooks.Cannon;
            var tow = cannon != null ? cannon.GetComponent<MobileCannonTow>() : null;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Asksvin") : null;
            if (tow == null || tow.Ring == null || prefab == null)
            {
                ModLog.Every("AsksvinTowTestHooks.Spawn.none", 2.0,
                    "AsksvinTowTestHooks.Spawn: returns \"no cannon or no Asksvin prefab\"");
                return "no cannon or no Asksvin prefab";
            }

            Vector3 dir = Vector3.ProjectOnPlane(cannon.transform.forward, Vector3.up).normalized;
            Vector3 pos = tow.Ring.position + dir * (-AsksvinHarness.HookLocal.z + 1.5f);
            float ground;
            // When the ground height is known, the animal is dropped 0.1 m above it; otherwise it
            // keeps the ring's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground))
            {
                pos.y = ground + 0.1f;
            }

            // A new animal starts with no drive target, so a target left from an earlier animal
            // cannot carry over.
            _driveTo = null;
            _animal = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(dir));
            var character = _animal.GetComponent<Character>();
            if (character != null) character.SetTamed(true);
            // The speed probe is what TopSpeed reads and what a "run" Ride resets.
            _animal.AddComponent<AsksvinSpeedProbe>();
            // "harness state" only reports whether the prefab came with an AsksvinHarness
            // component, not whether it is harnessed.
            string report = "asksvin at " + pos.ToString("0.0") + ", tamed "
                + (character != null && character.IsTamed()) + ", harness state "
                + (_animal.GetComponent<AsksvinHarness>() != null);
            ModLog.Every("AsksvinTowTestHooks.Spawn.ok", 2.0, "AsksvinTowTestHooks.Spawn: returns " + report);
            return report;
        }

        // Puts the saddle on the test animal, through its ZDO and the SetSaddle RPC.
        [TestHook("GunPowdered.asksvinSaddle")]
        static string Saddle()
        {
            ModLog.Verbose("AsksvinTowTestHooks.Saddle()");
            var nview = _animal != null ? _animal.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                ModLog.Verbose("AsksvinTowTestHooks.Saddle: returns \"no asksvin\"");
                return "no asksvin";
            }

            // The flag is written to the ZDO and also broadcast by RPC. The report then reads it
            // back from the ZDO.
            nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
            string report = "saddled " + nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
            ModLog.Verbose("AsksvinTowTestHooks.Saddle: returns " + report);
            return report;
        }

        // The player uses the harness item from the inventory on the animal - the real path
        // through Tameable.UseItem, as a player would.
        [TestHook("GunPowdered.asksvinHarnessOn")]
        static string HarnessOn()
        {
            ModLog.Verbose("AsksvinTowTestHooks.HarnessOn()");
            Player p = Player.m_localPlayer;
            var t = _animal != null ? _animal.GetComponent<Tameable>() : null;
            if (p == null || t == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.HarnessOn: returns \"no player or no asksvin\"");
                return "no player or no asksvin";
            }

            // If the inventory holds several matching stacks, the last one listed is used.
            ItemDrop.ItemData item = null;
            foreach (ItemDrop.ItemData x in p.GetInventory().GetAllItems())
            {
                if (x.m_dropPrefab != null && x.m_dropPrefab.name == "GP_AsksvinHarness") item = x;
            }
            if (item == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.HarnessOn: returns \"no harness in the inventory\"");
                return "no harness in the inventory";
            }

            // The outcome is reported through State, which shows the harness flag and the
            // remaining item count afterwards.
            t.UseItem(p, item);
            string report = State();
            ModLog.Verbose("AsksvinTowTestHooks.HarnessOn: returns " + report);
            return report;
        }

        // Whether the animal is harnessed, and how many harness items the player still carries.
        [TestHook("GunPowdered.asksvinHarnessState")]
        static string State()
        {
            ModLog.Every("AsksvinTowTestHooks.State", 2.0, "AsksvinTowTestHooks.State()");
            var harness = _animal != null ? _animal.GetComponent<AsksvinHarness>() : null;
            // Counts whole stacks, so two stacks of three read as 6. With no local player it stays
            // 0.
            int inInventory = 0;
            if (Player.m_localPlayer != null)
            {
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                {
                    if (item.m_dropPrefab != null && item.m_dropPrefab.name == "GP_AsksvinHarness")
                    {
                        inInventory += item.m_stack;
                    }
                }
            }
            string report = "harnessed " + (harness != null && harness.Harnessed)
                + ", harness items " + inInventory;
            ModLog.Every("AsksvinTowTestHooks.State.shown", 2.0, "AsksvinTowTestHooks.State: returns " + report);
            return report;
        }

        [TestHook("GunPowdered.mobileCannonHitch")]
        static string Hitch()
        {
            ModLog.Verbose("AsksvinTowTestHooks.Hitch()");
            Player p = Player.m_localPlayer;
            GameObject cannon = MobileCannonTestHooks.Cannon;
            var tow = cannon != null ? cannon.GetComponent<MobileCannonTow>() : null;
            if (p == null || tow == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.Hitch: returns \"no player or no cannon\"");
                return "no player or no cannon";
            }

            // The start point and the tilt statistics are reset before Use, so TowState's figures
            // cover this hitch only.
            _cannonStart = cannon.transform.position;
            tow.ResetTiltStats();
            string report = "hitch " + tow.Use(p);
            ModLog.Verbose("AsksvinTowTestHooks.Hitch: returns " + report);
            return report;
        }

        [TestHook("GunPowdered.mobileCannonTowState")]
        static string TowState()
        {
            // Builds a one-line snapshot of the tow. Its figures come from the MobileCannonTow and
            // AsksvinHarness components plus this class's start point.
            GameObject cannon = MobileCannonTestHooks.Cannon;
            var tow = cannon != null ? cannon.GetComponent<MobileCannonTow>() : null;
            if (tow == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.TowState: returns \"no cannon\"");
                return "no cannon";
            }
            var harness = _animal != null ? _animal.GetComponent<AsksvinHarness>() : null;
            // Measured flat, so climbing or dropping does not count as distance moved.
            string moved = Vector3.Distance(Flat(cannon.transform.position), Flat(_cannonStart)).ToString("0.0");
            string report = "towed " + tow.Towed + ", joint " + tow.Jointed
                + ", model " + (harness != null && harness.ModelShown)
                + ", moved " + moved + " m"
                + ", max speed " + tow.MaxSpeedSeen.ToString("0.0")
                + " m/s (asksvin " + tow.AnimalMaxSpeed.ToString("0.0") + ")"
                + ", gap " + (harness != null && tow.Ring != null
                    ? Vector3.Distance(tow.Ring.position, harness.transform.TransformPoint(tow.HookNow)).ToString("0.00") : "?")
                + " m, upright " + (cannon.transform.up.y > 0.7f)
                + ", tilt max roll " + tow.MaxRollSeen.ToString("0") + " pitch "
                + tow.MaxPitchSeen.ToString("0") + " spin " + tow.MaxSpinSeen.ToString("0.0")
                + ", holds " + tow.Holds
                + ", flips " + tow.Flips + ", dodges " + tow.Dodges + ", slip cuts " + tow.Slips
                + " (max relative " + tow.MaxSlipSeen.ToString("0.0") + " m/s)"
                + ", cannon at " + cannon.transform.position.ToString("0.0")
                + (_animal != null ? ", asksvin at " + _animal.transform.position.ToString("0.0") : "")
                + (Player.m_localPlayer != null ? ", player at " + Player.m_localPlayer.transform.position.ToString("0.0") : "");
            // The clevis report only goes to the log; the returned string leaves it out.
            ModLog.Info("AsksvinTowTestHooks: " + report + "; " + tow.ClevisReport(_animal != null ? _animal.transform : null));
            return report;
        }

        [TestHook("GunPowdered.asksvinFollow")]
        static string Follow(double metres)
        {
            ModLog.Verbose("AsksvinTowTestHooks.Follow(metres=" + metres + ")");
            Player p = Player.m_localPlayer;
            var ai = _animal != null ? _animal.GetComponent<MonsterAI>() : null;
            if (p == null || ai == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.Follow: returns \"no player or no asksvin\"");
                return "no player or no asksvin";
            }

            // If a cannon is there to chase, step straight away from it; otherwise keep walking
            // ahead of where the Asksvin is facing.
            GameObject cannon = MobileCannonTestHooks.Cannon;
            // Without a cannon, the animal's own forward is used unflattened, so the player can
            // end up above or below the ground point chosen by the height lookup.
            Vector3 away = cannon != null
                ? Vector3.ProjectOnPlane(_animal.transform.position - cannon.transform.position, Vector3.up).normalized
                : _animal.transform.forward;
            // Example: animal at (10, 0, 0), cannon at the origin, metres 20: the player is placed
            // at x = 30, on the ground.
            Vector3 pos = _animal.transform.position + away * (float)metres;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground))
            {
                pos.y = ground;
            }

            var body = p.GetComponent<Rigidbody>();
            p.transform.position = pos;
            // Zeroing the rigidbody's position and velocity keeps physics from carrying the player
            // away from the new spot.
            if (body != null) { body.position = pos; body.linearVelocity = Vector3.zero; }
            // Where the chase, and with it the towing distance, is measured from.
            if (cannon != null) _cannonStart = cannon.transform.position;
            // The animal walks to the player through its own AI; it is not moved here.
            ai.SetFollowTarget(p.gameObject);
            string report = "following, player " + metres.ToString("0") + " m ahead";
            ModLog.Verbose("AsksvinTowTestHooks.Follow: returns " + report);
            return report;
        }

        // Puts the player the given distance ahead of the Asksvin, turned by the given angle
        // from where it faces, and tells it to come.
        [TestHook("GunPowdered.asksvinTurn")]
        static string Turn(double degrees, double metres)
        {
            Player p = Player.m_localPlayer;
            var ai = _animal != null ? _animal.GetComponent<MonsterAI>() : null;
            if (p == null || ai == null)
            {
                ModLog.Every("AsksvinTowTestHooks.Turn.none", 2.0, "AsksvinTowTestHooks.Turn: returns \"no player or no asksvin\"");
                return "no player or no asksvin";
            }

            // Positive degrees turn clockwise seen from above. Example: 90 degrees and 10 metres
            // put the player 10 m to the animal's right; 0 puts the player straight ahead.
            Vector3 dir = Quaternion.Euler(0f, (float)degrees, 0f)
                          * Vector3.ProjectOnPlane(_animal.transform.forward, Vector3.up).normalized;
            Vector3 pos = _animal.transform.position + dir * (float)metres;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground))
            {
                pos.y = ground;
            }

            var body = p.GetComponent<Rigidbody>();
            p.transform.position = pos;
            if (body != null) { body.position = pos; body.linearVelocity = Vector3.zero; }
            ai.SetFollowTarget(p.gameObject);
            ModLog.Info("AsksvinTowTestHooks: turn " + degrees.ToString("0") + " deg, player "
                        + metres.ToString("0") + " m ahead of the asksvin");
            return "turn " + degrees.ToString("0") + " deg, player " + metres.ToString("0") + " m";
        }

        /// <summary>
        /// Deletes the test animal and clears both the animal and the drive target.
        /// </summary>
        [TestHook("GunPowdered.asksvinRemove")]
        static string Remove()
        {
            ModLog.Every("AsksvinTowTestHooks.Remove", 2.0, "AsksvinTowTestHooks.Remove()");
            if (_animal == null) return "nothing to remove";
            var nview = _animal.GetComponent<ZNetView>();
            // A valid network view is destroyed through ZNetView so the removal goes through the
            // network object. Without one, the plain Unity object is destroyed.
            if (nview != null && nview.IsValid()) nview.Destroy();
            else UnityEngine.Object.Destroy(_animal);
            _animal = null;
            _driveTo = null;
            ModLog.Every("AsksvinTowTestHooks.Remove.done", 2.0, "AsksvinTowTestHooks.Remove: returns \"removed\"");
            return "removed";
        }

        // Mounts the player on the spawned Asksvin's own saddle - the real interaction path, with
        // the player set beside it first.
        [TestHook("GunPowdered.asksvinMount")]
        static string Mount()
        {
            ModLog.Every("AsksvinTowTestHooks.Mount", 2.0, "AsksvinTowTestHooks.Mount()");
            Player p = Player.m_localPlayer;
            // The saddle component may sit on a child object, and passing true also finds it when
            // inactive.
            Sadle sadle = _animal != null ? _animal.GetComponentInChildren<Sadle>(true) : null;
            if (p == null || sadle == null)
            {
                ModLog.Every("AsksvinTowTestHooks.Mount.none", 2.0,
                    "AsksvinTowTestHooks.Mount: returns \"no player or no saddle\"");
                return "no player or no saddle";
            }

            // Stand on the Asksvin's right, within reach of the saddle.
            Vector3 up = _animal.transform.position + _animal.transform.right * 1.8f;
            var body = p.GetComponent<Rigidbody>();
            p.transform.position = up;
            if (body != null) { body.position = up; body.linearVelocity = Vector3.zero; }

            // The report reads the riding state straight after the interaction.
            sadle.Interact(p, false, false);
            string report = "riding " + p.IsRiding();
            ModLog.Every("AsksvinTowTestHooks.Mount.done", 2.0, "AsksvinTowTestHooks.Mount: returns " + report);
            return report;
        }

        // Drives the ridden Asksvin through the saddle's own controls, as the keys would.
        [TestHook("GunPowdered.asksvinRide")]
        static string Ride(string how)
        {
            ModLog.Verbose("AsksvinTowTestHooks.Ride(how=" + how + ")");
            Player p = Player.m_localPlayer;
            Sadle sadle = _animal != null ? _animal.GetComponentInChildren<Sadle>(true) : null;
            GameObject cannon = MobileCannonTestHooks.Cannon;
            if (p == null || sadle == null || cannon == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.Ride: returns \"no player, saddle or cannon\"");
                return "no player, saddle or cannon";
            }

            // Steer along the chase line - forward away from the cannon, or back towards it.
            Vector3 dir = Vector3.ProjectOnPlane(_animal.transform.position - cannon.transform.position, Vector3.up).normalized;
            // "run" and "walk" both send forward input, and only "run" also sets the run flag. Any
            // other value sends backward input along the same line.
            bool run = how == "run";
            bool walk = how == "walk";
            if (run) _cannonStart = cannon.transform.position;
            // The run is measured from here, so a turn-around reads as a run in its own right.
            var probe = _animal.GetComponent<AsksvinSpeedProbe>();
            // Resetting the probe's top speed together with the start point makes each run's
            // figures start fresh.
            if (probe != null && run) probe.Top = 0f;
            sadle.ApplyControlls(run || walk ? Vector3.forward : Vector3.back, dir, run, false, false);
            string report = how + " sent, riding " + p.IsRiding();
            ModLog.Verbose("AsksvinTowTestHooks.Ride: returns " + report);
            return report;
        }

        [TestHook("GunPowdered.asksvinDismount")]
        static string Dismount()
        {
            ModLog.Verbose("AsksvinTowTestHooks.Dismount()");
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.Dismount: returns \"no player\"");
                return "no player";
            }
            // Doodad control is stopped before detaching. The report then shows whether the player
            // is still riding.
            p.StopDoodadControl();
            p.AttachStop();
            string report = "riding " + p.IsRiding();
            ModLog.Verbose("AsksvinTowTestHooks.Dismount: returns " + report);
            return report;
        }

        /// <summary>
        /// Reads the probe that Spawn adds. An animal picked by Find has one only if it already
        /// carries the component, otherwise this reports "no asksvin".
        /// </summary>
        [TestHook("GunPowdered.asksvinTopSpeed")]
        static string TopSpeed()
        {
            var probe = _animal != null ? _animal.GetComponent<AsksvinSpeedProbe>() : null;
            string report = probe == null ? "no asksvin" : "asksvin top " + probe.Top.ToString("0.0") + " m/s";
            ModLog.Info("AsksvinTowTestHooks: " + report);
            return report;
        }

        // Finds a harnessed Asksvin near the player and uses it, instead of spawning one of our
        // own - so whichever save it is, the real one gets the test.
        [TestHook("GunPowdered.asksvinFind")]
        static string Find()
        {
            ModLog.Every("AsksvinTowTestHooks.Find", 2.0, "AsksvinTowTestHooks.Find()");
            Player p = Player.m_localPlayer;
            if (p == null) { ModLog.Every("AsksvinTowTestHooks.Find.none", 2.0, "AsksvinTowTestHooks.Find: returns \"no player\""); return "no player"; }

            GameObject found = null;
            // Only objects within 40 m count, and the nearest one wins. Any object with an
            // AsksvinHarness component qualifies, whatever its harnessed state.
            float best = 40f;
            foreach (AsksvinHarness h in UnityEngine.Object.FindObjectsByType<AsksvinHarness>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(h.transform.position, p.transform.position);
                if (d < best) { best = d; found = h.gameObject; }
            }
            // The current animal is replaced even when nothing is found, leaving it null.
            _driveTo = null;
            _animal = found;
            string report = found == null ? "none" : "found at " + best.ToString("0") + " m";
            ModLog.Every("AsksvinTowTestHooks.Find.done", 2.0, "AsksvinTowTestHooks.Find: returns " + report);
            return report;
        }

        // Who owns the cannon and the Asksvin, and where each peer is.
        [TestHook("GunPowdered.mobileCannonOwners")]
        static string Owners()
        {
            GameObject cannon = MobileCannonTestHooks.Cannon;
            var cz = cannon != null ? cannon.GetComponent<ZNetView>() : null;
            var az = _animal != null ? _animal.GetComponent<ZNetView>() : null;
            // An owner of 0 stands for a missing or invalid network view as well as for no owner
            // at all.
            long me = ZDOMan.GetSessionID();
            long co = cz != null && cz.IsValid() ? cz.GetZDO().GetOwner() : 0L;
            long ao = az != null && az.IsValid() ? az.GetZDO().GetOwner() : 0L;

            string s = "cannon owner " + co + ", animal owner " + ao + ", me " + me
                     + ", cannon is " + Who(co, me) + ", animal is " + Who(ao, me);
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer pr in ZNet.instance.GetPeers())
                {
                    // Each peer's reference position and, when an animal is set, its distance from
                    // that animal are added to the report.
                    s += "; peer " + pr.m_playerName + " uid " + pr.m_uid + " ref " + pr.GetRefPos().ToString("0")
                       + (_animal != null ? " (" + Vector3.Distance(pr.GetRefPos(), _animal.transform.position).ToString("0") + " m from the animal)" : "");
                }
            }
            var hn = _animal != null ? _animal.GetComponent<AsksvinHarness>() : null;
            if (hn != null) s += "; " + hn.SkinReport();
            ModLog.Info("AsksvinTowTestHooks: " + s);
            return s;
        }

        /// <summary>
        /// Turns an owner id into a label: "none" for 0, "mine" for this session, a peer label when
        /// the id matches a connected peer, else "other".
        /// </summary>
        static string Who(long owner, long me)
        {
            ModLog.Verbose("AsksvinTowTestHooks.Who(owner=" + owner + ", me=" + me + ")");
            if (owner == 0) return "none";
            if (owner == me) { ModLog.Verbose("AsksvinTowTestHooks.Who: returns \"mine\""); return "mine"; }
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer pr in ZNet.instance.GetPeers())
                {
                    if (pr.m_uid == owner)
                    {
                        // A peer whose name contains either of two fixed substrings gets one fixed
                        // label; any other peer is labelled with its own name plus "'s".
                        string who = pr.m_playerName.Contains("Player2") || pr.m_playerName.Contains("Hildra") ? "Hildra's" : pr.m_playerName + "'s";
                        ModLog.Verbose("AsksvinTowTestHooks.Who: returns " + who);
                        return who;
                    }
                }
            }
            ModLog.Verbose("AsksvinTowTestHooks.Who: returns \"other\"");
            return "other";
        }

        // Moves the player to a world point and has the Asksvin follow there - it walks, it is
        // not teleported.
        [TestHook("GunPowdered.asksvinFollowTo")]
        static string FollowTo(double x, double z)
        {
            Player p = Player.m_localPlayer;
            var ai = _animal != null ? _animal.GetComponent<MonsterAI>() : null;
            if (p == null || ai == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.FollowTo: returns \"no player or no asksvin\"");
                return "no player or no asksvin";
            }

            // The ground height is looked up from above the cliff top.
            Vector3 pos = new Vector3((float)x, 0f, (float)z);
            // The ground is probed from 5 m above the cliff top's height, so the probe starts
            // above the high ground there.
            pos.y = TowGroundTestHooks.GroundY(new Vector3(pos.x, TowGroundTestHooks.MountainCliffTop.y + 5f, pos.z));
            var body = p.GetComponent<Rigidbody>();
            p.transform.position = pos;
            if (body != null) { body.position = pos; body.linearVelocity = Vector3.zero; }
            // Where the trip is measured from, so a later TowState reports what the towing covered.
            GameObject cannon = MobileCannonTestHooks.Cannon;
            // Resetting the start point here means a later TowState reports only what this trip
            // covered.
            if (cannon != null) _cannonStart = cannon.transform.position;
            ai.SetFollowTarget(p.gameObject);
            string report = "going to (" + x.ToString("0") + ", " + z.ToString("0") + "), ground y " + pos.y.ToString("0.0");
            ModLog.Info("AsksvinTowTestHooks: " + report + ", asksvin at " + _animal.transform.position.ToString("0.0"));
            return report;
        }

        // Like FollowTo, but the drive patch is handed the target so the Asksvin is driven
        // straight at it.
        [TestHook("GunPowdered.asksvinDriveTo")]
        static string DriveTo(double x, double z)
        {
            // Reuses FollowTo's placement and relies on its failure messages starting with "no "
            // to stop early.
            string placed = FollowTo(x, z);
            if (placed.StartsWith("no "))
            {
                ModLog.Verbose("AsksvinTowTestHooks.DriveTo: returns " + placed);
                return placed;
            }
            // The patch is handed DriveTarget, which decides for each MonsterAI whether it gets a
            // point to drive at.
            AsksvinTestDrivePatch.Apply(DriveTarget);
            // The target is the player's placed position, including the ground height FollowTo
            // found.
            _driveTo = Player.m_localPlayer.transform.position;
            ModLog.Info("AsksvinTowTestHooks: straight drive to " + _driveTo.Value.ToString("0.0"));
            return placed.Replace("going to", "driving to");
        }

        [TestHook("GunPowdered.asksvinDriveStop")]
        static string DriveStop()
        {
            // Only the target is cleared, which is enough for DriveTarget to return null from then
            // on.
            _driveTo = null;
            return "drive stopped";
        }

        // Only the test Asksvin gets a drive target - never a player's own tame.
        static Vector3? DriveTarget(MonsterAI ai)
        {
            // Returns the target only while one is set and the AI belongs to the current test
            // animal; in every other case it returns null.
            if (!_driveTo.HasValue || _animal == null || ai == null
                || ai.gameObject != _animal) return null;
            return _driveTo;
        }

        [TestHook("GunPowdered.asksvinTame")]
        static string Tame()
        {
            ModLog.Verbose("AsksvinTowTestHooks.Tame()");
            var c = _animal != null ? _animal.GetComponent<Character>() : null;
            if (c == null) { ModLog.Verbose("AsksvinTowTestHooks.Tame: returns \"no asksvin\""); return "no asksvin"; }
            // Sets the tamed flag again, for an animal that was picked by Find or has lost it.
            c.SetTamed(true);
            string report = "tamed " + c.IsTamed();
            ModLog.Verbose("AsksvinTowTestHooks.Tame: returns " + report);
            return report;
        }

        /// <summary>Ground position of a world point, ignoring height.</summary>
        internal static Vector3 Flat(Vector3 v)
        {
            // Dropping y lets distances between two positions be measured on the level, so
            // climbing or falling adds nothing.
            return new Vector3(v.x, 0f, v.z);
        }
    }
}
