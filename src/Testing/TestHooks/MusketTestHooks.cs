/*
 * Test hooks for a Valheim musket mod: each method tagged with a TestHook name reads or changes
 * musket, hand, camera or animator state on the local player, or on another player, and returns a
 * short text (a few return an int or bool) for the caller to check. Most hooks go straight through
 * Player.m_localPlayer, the MusketRig component and static members of MusketGun, MusketReloader,
 * MusketInput and MusketRig, and return a "no ..." text when the object they need is missing. The
 * five static fields hold the only state shared between calls. ApiShotListen must run before
 * ApiShots has anything to count, and FreeCam and FreeCamOff share one camera object found by
 * name. Shown, ItemIn and Place are plain helpers called only from within the class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Musket.Infrastructure;
using GunPowdered.Integrations.HarmonyPatches;
using HarmonyLib;
using KydlCore.Common;
using TMPro;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// No method in this class calls the hook methods, and none of them depend on another having
    /// run, apart from the listen/shots pair, the free camera pair and the shake reset/report pair.
    /// </summary>
    internal static class MusketTestHooks
    {
        /// <summary>
        /// GameObject.Find with this name lets FreeCam reuse an existing camera instead of adding a
        /// new one on each call, and lets FreeCamOff find the camera to destroy.
        /// </summary>
        private const string FreeCamName = "gp_freecam";
        /// <summary>
        /// Number of ShotFired events seen since the last ApiShotListen call. ApiShotListen resets
        /// it to 0, the first listener increments it, and ApiShots reports it.
        /// </summary>
        private static int _apiShots;
        /// <summary>
        /// Set once the two ShotFired listeners are added. Later ApiShotListen calls then only
        /// reset the counters, so the handlers are not added twice. This class never removes them.
        /// </summary>
        private static bool _apiListening;
        /// <summary>
        /// Stays null until the first ApiShotListen call. ApiShots reports 0 for it until then, and
        /// afterwards reports its Count.
        /// </summary>
        private static ExpectedWarning _apiExpectedFailure;

        /// <summary>
        /// Sets the musket's hand pose through MusketSetup rather than moving live transforms. The
        /// "pose " or "no model " prefix reflects the bool that SetHandPose returns.
        /// </summary>
        [TestHook("GunPowdered.musketHandPose")]
        static string HandPose(double x, double y, double z, double rx, double ry, double rz)
        {
            // The interpolated message is built only when RuleLog.IsOn() is true, so a call with
            // logging off does no string work. Every other gated log in this class follows the
            // same pattern.
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(HandPose)}(x={x}, y={y}, z={z}, rx={rx}, ry={ry}, rz={rz})");
            // The doubles are narrowed to float. For example, x=0.1, y=0, z=0.25 becomes pos (0.1,
            // 0, 0.25) and prints as "(0.10, 0.00, 0.25)".
            var pos = new Vector3((float)x, (float)y, (float)z);
            var rot = new Vector3((float)rx, (float)ry, (float)rz);
            // Position is printed with two decimals and rotation in whole degrees, so a rotation
            // of 12.6 shows as 13.
            var result = (MusketSetup.SetHandPose(pos, rot) ? "pose " : "no model ") + pos.ToString("0.00") + " " +
                         rot.ToString("0");
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(HandPose)}: returns " + result + " (line 19)");
            return result;
        }

        /// <summary>
        /// Describes the weapon in the local player's hand and counts the visible renderers
        /// belonging to the musket model.
        /// </summary>
        [TestHook("GunPowdered.musketHeld")]
        static string Held()
        {
            // Only renderers whose transform name starts with this prefix are counted as musket
            // renderers.
            const string prefix = "musket_";
            // The key and the 2.0 interval passed to RuleLog.Due match those passed to
            // ModLog.Every. Each log point in Held appends its own suffix to the key, so each
            // point is gated separately.
            if (RuleLog.Due(nameof(MusketTestHooks) + "." + nameof(Held), 2.0d))
                ModLog.Every(nameof(MusketTestHooks) + "." + nameof(Held), 2.0d,
                    $"{nameof(MusketTestHooks)}.{nameof(Held)}()");
            var p = Player.m_localPlayer;
            // w is null both when there is no local player and when the player holds nothing, and
            // both cases return "nothing in hand".
            var w = p != null ? p.GetCurrentWeapon() : null;
            if (w == null)
            {
                if (RuleLog.Due(nameof(MusketTestHooks) + "." + nameof(Held) + ":29", 2.0d))
                    ModLog.Every(nameof(MusketTestHooks) + "." + nameof(Held) + ":29", 2.0d,
                        $"{nameof(MusketTestHooks)}.{nameof(Held)}: returns \"nothing in hand\" because w == null (line 29)");
                return "nothing in hand";
            }

            var renderers = 0;
            // Passing false skips renderers on inactive objects. The r.enabled test also drops
            // disabled renderers on active objects, so two "musket_" renderers with one disabled
            // count as 1.
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
                if (r.enabled && r.transform.name.StartsWith(prefix))
                    renderers++;
            // Combines the item's shared name, animation state and item type with the player's
            // IsWeaponLoaded result and the renderer count.
            var result = w.m_shared.m_name + ", animation " + w.m_shared.m_animationState + ", type " +
                         w.m_shared.m_itemType + ", loaded " + p.IsWeaponLoaded() + ", musket renderers " + renderers;
            if (RuleLog.Due(nameof(MusketTestHooks) + "." + nameof(Held) + ":32", 2.0d))
                ModLog.Every(nameof(MusketTestHooks) + "." + nameof(Held) + ":32", 2.0d,
                    $"{nameof(MusketTestHooks)}.{nameof(Held)}: returns " + result + " (line 32)");
            return result;
        }

        /// <summary>
        /// Reports the right hand's axes, its position and the helmet position, all expressed in
        /// the player root's local space, so the numbers do not change with the player's facing or
        /// location.
        /// </summary>
        [TestHook("GunPowdered.musketHandAxes")]
        static string HandAxes()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(HandAxes)}()");
            var p = Player.m_localPlayer;
            var vis = p != null ? p.GetComponent<VisEquipment>() : null;
            if (vis == null || vis.m_rightHand == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(HandAxes)}: returns \"no hand\" because vis == null || vis.m_rightHand == null (line 45)");
                return "no hand";
            }

            Transform hand = vis.m_rightHand;
            var root = p.transform;
            // InverseTransformDirection ignores position. If hand.right points the same way as the
            // player's forward, X reads "(0.00, 0.00, 1.00)".
            Vector3 x = root.InverseTransformDirection(hand.right);
            Vector3 y = root.InverseTransformDirection(hand.up);
            Vector3 z = root.InverseTransformDirection(hand.forward);
            // InverseTransformPoint includes the root's position, so this gives the hand's offset
            // from the player root rather than a world position.
            Vector3 pos = root.InverseTransformPoint(hand.position);
            // The helmet attach point stands in as the head reference. If it is null, "head n/a"
            // is printed.
            Transform head = vis.m_helmet != null ? vis.m_helmet : null;
            var result = "hand X " + x.ToString("0.00") + " Y " + y.ToString("0.00") + " Z " + z.ToString("0.00") +
                         " at " + pos.ToString("0.00") + " head " +
                         (head != null ? root.InverseTransformPoint(head.position).ToString("0.00") : "n/a");
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(HandAxes)}: returns " + result + " (line 50)");
            return result;
        }

        /// <summary>
        /// Writes a local position and rotation directly onto every live musket model transform
        /// found under the player. Unlike HandPose, it does not go through MusketSetup.
        /// </summary>
        [TestHook("GunPowdered.musketLivePose")]
        static string LivePose(double x, double y, double z, double rx, double ry, double rz)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(LivePose)}(x={x}, y={y}, z={z}, rx={rx}, ry={ry}, rz={rz})");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(LivePose)}: returns \"no player\" because p == null (line 59)");
                return "no player";
            }

            var count = 0;
            // With false, only active objects are searched. The list includes the player root
            // itself, and each entry is tested in turn.
            foreach (var t in p.GetComponentsInChildren<Transform>(false))
                if (t.name == "gp_model" && t.parent != null && t.parent.name.StartsWith("attach"))
                {
                    t.localPosition = new Vector3((float)x, (float)y, (float)z);
                    t.localEulerAngles = new Vector3((float)rx, (float)ry, (float)rz);
                    count++;
                }
                else
                {
                    // This runs for each transform that does not match, so with logging on it
                    // writes one line per non-matching child.
                    if (RuleLog.IsOn())
                        ModLog.Verbose(
                            $"{nameof(MusketTestHooks)}.{nameof(LivePose)}: skips to the next item (continue) because t.name != \"gp_model\" || t.parent == null || !t.parent.name.StartsWith(\"attach\") (line 63)");
                }

            // With no match the hook still returns text, for example "live pose on 0 model(s)
            // 0.10,0.00,0.25 rot 0,90,0".
            var result = "live pose on " + count + " model(s) " + x.ToString("0.00") + "," + y.ToString("0.00") + "," +
                         z.ToString("0.00") + " rot " + rx.ToString("0") + "," + ry.ToString("0") + "," +
                         rz.ToString("0");
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(LivePose)}: returns " + result + " (line 68)");
            return result;
        }

        /// <summary>
        /// Places an extra camera on a sphere around a point 1.3 units above the player's feet and
        /// points it at that point. The angles are in degrees and are measured from directly behind
        /// the player.
        /// </summary>
        [TestHook("GunPowdered.freeCam")]
        static string FreeCam(double azimuth, double elevation, double metres)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(FreeCam)}(azimuth={azimuth}, elevation={elevation}, metres={metres})");
            var p = Player.m_localPlayer;
            var main = Camera.main;
            if (p == null || main == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(FreeCam)}: returns \"no player or main camera\" because p == null || main == null (line 83)");
                return "no player or main camera";
            }

            // An existing camera found by name is reused, so repeated calls only move it.
            var go = GameObject.Find(FreeCamName);
            if (go == null)
            {
                go = new GameObject(FreeCamName);
                // A new object gets a Camera here, so the GetComponent below finds one on both
                // paths.
                go.AddComponent<Camera>();
            }

            var cam = go.GetComponent<Camera>();
            // CopyFrom also copies the main camera's depth, so depth has to be set after this
            // call. With depth one higher, this camera renders after the main camera and its image
            // ends up on screen.
            cam.CopyFrom(main);
            cam.depth = main.depth + 1f;
            var target = p.transform.position + Vector3.up * 1.3f;
            // The offset starts pointing straight behind the player.
            var back = -p.transform.forward;
            // The back vector is first rotated by elevation about the player's right axis, then by
            // minus azimuth about world up, then scaled by metres. With 0, 0, 3 the camera sits 3
            // m behind the target. Elevation 90 puts it straight above the target. Azimuth 90
            // moves it to the player's right.
            var pos = target + Quaternion.AngleAxis(-(float)azimuth, Vector3.up) *
                      Quaternion.AngleAxis((float)elevation, p.transform.right) * back * (float)metres;
            go.transform.position = pos;
            // LookAt runs after the position is set, so the view aims from the new place to the
            // target.
            go.transform.LookAt(target);
            var result = "free camera at " + pos.ToString("0.0");
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(FreeCam)}: returns " + result + " (line 98)");
            return result;
        }

        /// <summary>
        /// Removes the camera that FreeCam created, matched by the same name.
        /// </summary>
        [TestHook("GunPowdered.freeCamOff")]
        static string FreeCamOff()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(FreeCamOff)}()");
            var go = GameObject.Find(FreeCamName);
            if (go == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(FreeCamOff)}: returns \"no free camera\" because go == null (line 107)");
                return "no free camera";
            }

            // Object.Destroy takes effect later in the frame, not at this call.
            UnityEngine.Object.Destroy(go);
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(FreeCamOff)}: returns \"free camera removed\" (line 109)");
            return "free camera removed";
        }

        /// <summary>
        /// Writes a text report of the player's Animator to the file at path file and returns
        /// counts of layers and bones.
        /// </summary>
        [TestHook("GunPowdered.musketAnimatorDump")]
        static string AnimatorDump(string file)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(AnimatorDump)}(file=" + file + ")");
            var p = Player.m_localPlayer;
            // GetComponentInChildren returns the first Animator found, which may be on the player
            // object itself.
            var anim = p != null ? p.GetComponentInChildren<Animator>() : null;
            if (anim == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(AnimatorDump)}: returns \"no animator\" because anim == null (line 122)");
                return "no animator";
            }

            var text = new StringBuilder();
            // Missing controller or avatar prints as "none" instead of failing.
            text.AppendLine("controller " +
                            (anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "none") +
                            ", avatar " + (anim.avatar != null ? anim.avatar.name : "none") + ", humanoid " +
                            anim.isHuman + ", root " + anim.transform.name);
            text.AppendLine("layers " + anim.layerCount);
            for (var i = 0; i < anim.layerCount; i++)
                text.AppendLine("  layer " + i + " " + anim.GetLayerName(i) + " weight " + anim.GetLayerWeight(i) +
                                " state " + anim.GetCurrentAnimatorStateInfo(i).shortNameHash + " length " +
                                anim.GetCurrentAnimatorStateInfo(i).length.ToString("0.00"));
            text.AppendLine("parameters");
            foreach (var param in anim.parameters)
                text.AppendLine("  " + param.type + " " + param.name);
            text.AppendLine("clips");
            // The clips section is filled only when a controller is assigned. Its header line is
            // written either way.
            if (anim.runtimeAnimatorController != null)
                foreach (var clip in anim.runtimeAnimatorController.animationClips)
                    text.AppendLine("  " + clip.name + " " + clip.length.ToString("0.00") + " s, loop " + clip.isLooping +
                                    ", humanMotion " + clip.humanMotion);
            text.AppendLine("bones (HumanBodyBones -> path from the animator root)");
            var bones = 0;
            // The bone section is filled only for humanoid avatars. Otherwise it stays empty and
            // the bone count returned is 0.
            if (anim.isHuman)
                foreach (HumanBodyBones b in Enum.GetValues(typeof(HumanBodyBones)))
                {
                    // LastBone is the enum's end marker rather than a bone, so it is skipped.
                    if (b == HumanBodyBones.LastBone)
                    {
                        if (RuleLog.IsOn())
                            ModLog.Verbose(
                                $"{nameof(MusketTestHooks)}.{nameof(AnimatorDump)}: skips to the next item (continue) because b == HumanBodyBones.LastBone (line 136)");
                        continue;
                    }

                    var bt = anim.GetBoneTransform(b);
                    // Bones that the avatar does not map return null and are neither printed nor
                    // counted.
                    if (bt == null)
                    {
                        if (RuleLog.IsOn())
                            ModLog.Verbose(
                                $"{nameof(MusketTestHooks)}.{nameof(AnimatorDump)}: skips to the next item (continue) because bt == null (line 138)");
                        continue;
                    }

                    // Builds the path by walking up the parents until reaching the animator's own
                    // transform, which is left out. A bone C under B under A under the root gives
                    // "A/B/C". If the animator transform is never reached, the walk runs to the
                    // scene root.
                    var path = bt.name;
                    var up = bt.parent;
                    while (up != null && up != anim.transform)
                    {
                        path = up.name + "/" + path;
                        up = up.parent;
                    }

                    text.AppendLine("  " + b + " = " + path + " local " + bt.localPosition.ToString("0.000") + " " +
                                    bt.localEulerAngles.ToString("0"));
                    bones++;
                }

            // WriteAllText replaces any existing file. An I/O error is thrown out of the hook, and
            // no result text is returned.
            System.IO.File.WriteAllText(file, text.ToString());
            var result = "animator dump written, " + anim.layerCount + " layers, " + bones + " bones";
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(AnimatorDump)}: returns " + result + " (line 145)");
            return result;
        }

        /// <summary>
        /// Plays a MusketAction on the local player's rig by name.
        /// </summary>
        [TestHook("GunPowdered.musketAction")]
        static string Action(string action)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Action)}(action=" + action + ")");
            var p = Player.m_localPlayer;
            var rig = p != null ? p.GetComponent<MusketRig>() : null;
            if (rig == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(Action)}: returns \"no musket rig\" because rig == null (line 155)");
                return "no musket rig";
            }

            MusketAction a;
            // The parse ignores case, so "reload" and "RELOAD" give the same value. A string that
            // is not a member name returns "unknown action ..." without touching the rig.
            if (!Enum.TryParse(action, true, out a))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(Action)}: returns " + ("unknown action " + action) +
                        " because !System.Enum.TryParse(action, true, out GunPowdered.Features.Musket.Domain.MusketAction a) (line 156)");
                return "unknown action " + action;
            }

            rig.Play(a, 1.2f);
            // The text reads CurrentAction back from the rig after Play, rather than repeating the
            // parsed value.
            var result = "playing " + rig.CurrentAction;
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Action)}: returns " + result + " (line 158)");
            return result;
        }

        /// <summary>
        /// Simulates a press: secondary goes through MusketInput's reload handler, otherwise the
        /// game's primary attack starts. The hook then reports the matching message plus the loaded
        /// and reloading state.
        /// </summary>
        [TestHook("GunPowdered.musketPress")]
        static string Press(bool secondary)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Press)}(secondary={secondary})");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(Press)}: returns \"no player\" because p == null (line 171)");
                return "no player";
            }

            if (secondary)
                MusketInput.ReloadPressed(p);
            else
                p.StartAttack(null, false);
            // Reload presses report MusketReloader.LastBegin and attack presses report
            // MusketGun.LastAttempt, so the first part of the text describes the path that was
            // just taken.
            var press = secondary ? MusketReloader.LastBegin : MusketGun.LastAttempt;
            var result = press + "; loaded " + MusketGun.Loaded(MusketGun.Held(p)) + "; reloading " +
                         MusketReloader.IsReloading(p);
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Press)}: returns " + result);
            return result;
        }

        /// <summary>
        /// Starts the game's secondary attack directly, instead of the MusketInput reload path used
        /// by Press(true), and reports only the loaded and reloading state.
        /// </summary>
        [TestHook("GunPowdered.musketSecondaryAttack")]
        static string SecondaryAttack()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(SecondaryAttack)}()");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(SecondaryAttack)}: returns \"no player\" because p == null (line 186)");
                return "no player";
            }

            p.StartAttack(null, true);
            var result = "loaded " + MusketGun.Loaded(MusketGun.Held(p)) + "; reloading " + MusketReloader.IsReloading(p);
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(SecondaryAttack)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.musketReloadKey")]
        static string ReloadKey()
        {
            // Returns "none" when the setting object itself is null. Otherwise it prints the key's
            // value.
            return ModSettings.MusketReloadKey == null ? "none" : ModSettings.MusketReloadKey.Value.ToString();
        }

        [TestHook("GunPowdered.musketLastBegin")]
        static string LastBegin()
        {
            return MusketReloader.LastBegin;
        }

        /// <summary>
        /// -1 means no shot has been seen since the last ApiShotListen call. The first listener
        /// overwrites it with each shot's CartridgesLeft.
        /// </summary>
        private static int _apiLastLeft = -1;

        /// <summary>
        /// Returns the loaded count of the held musket, or -1 when none is held, so "no musket"
        /// stays distinct from "empty" (0).
        /// </summary>
        [TestHook("GunPowdered.musketLoaded")]
        static int Loaded()
        {
            if (RuleLog.Due(nameof(MusketTestHooks) + "." + nameof(Loaded), 2.0d))
                ModLog.Every(nameof(MusketTestHooks) + "." + nameof(Loaded), 2.0d,
                    $"{nameof(MusketTestHooks)}.{nameof(Loaded)}()");
            var w = MusketGun.Held(Player.m_localPlayer);
            var result = w != null ? MusketGun.Loaded(w) : -1;
            // The ":207" suffix gives the return log its own key, separate from the entry log
            // above.
            if (RuleLog.Due(nameof(MusketTestHooks) + "." + nameof(Loaded) + ":207", 2.0d))
                ModLog.Every(nameof(MusketTestHooks) + "." + nameof(Loaded) + ":207", 2.0d,
                    $"{nameof(MusketTestHooks)}.{nameof(Loaded)}: returns {result} (line 207)");
            return result;
        }

        [TestHook("GunPowdered.musketReloadEnd")]
        static string ReloadEnd()
        {
            return MusketReloader.LastEnd;
        }

        /// <summary>
        /// Checks whether the last bullet got at least metres away. It uses the live bullet's
        /// distance from the recorded muzzle point, or the recorded reach, whichever passes.
        /// </summary>
        [TestHook("GunPowdered.musketBulletFlew")]
        static bool BulletFlew(double metres)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(BulletFlew)}(metres={metres})");
            var b = MusketGun.LastBullet;
            if (b == null)
            {
                // With no bullet object only the recorded reach counts. For example, a reach of 25
                // with metres = 20 gives true.
                var fallback = MusketGun.LastBulletReach >= metres;
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(BulletFlew)}: returns {fallback} because b == null (line 223)");
                return fallback;
            }

            // Either test is enough. A bullet 12 m from the muzzle with a reach of 25 still passes
            // for 20.
            var travelled = Vector3.Distance(b.transform.position, MusketGun.LastMuzzle) >= metres ||
                            MusketGun.LastBulletReach >= metres;
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(BulletFlew)}: returns {travelled} (line 224)");
            return travelled;
        }

        /// <summary>
        /// Resets the counters on every call, but subscribes to ShotFired only on the first call.
        /// </summary>
        [TestHook("GunPowdered.apiShotListen")]
        static string ApiShotListen()
        {
            _apiShots = 0;
            _apiLastLeft = -1;
            if (!_apiListening)
            {
                // This counting listener records how many shots there were and the CartridgesLeft
                // value of the latest one.
                GunPowderedApi.Musket.ShotFired += s =>
                {
                    _apiShots++;
                    _apiLastLeft = s.CartridgesLeft;
                };
                // The second listener always throws, so every shot also tests how the API handles
                // a failing listener. The warning it produces is the one registered on the next
                // line.
                GunPowderedApi.Musket.ShotFired += s => throw new InvalidOperationException("test listener that fails on purpose");
                _apiExpectedFailure = ModLog.ExpectWarning("a listener failed");
                _apiListening = true;
            }

            ModLog.Verbose("GunPowdered.apiShotListen: listening, the failing listener's warning is expected");
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(ApiShotListen)}: returns \"listening\" (line 249)");
            return "listening";
        }

        [TestHook("GunPowdered.apiShots")]
        static string ApiShots()
        {
            // With two shots and 3 cartridges left, this reads "2 shot(s), last left 3, 2 expected
            // listener warning(s)", assuming one warning per shot.
            return _apiShots + " shot(s), last left " + _apiLastLeft + ", " +
                   (_apiExpectedFailure == null ? 0 : _apiExpectedFailure.Count) + " expected listener warning(s)";
        }

        /// <summary>
        /// Sets the held musket's load through the public API and reads it back, so any gap between
        /// the requested value, what SetLoaded reports and what GetLoaded returns shows in one
        /// line.
        /// </summary>
        [TestHook("GunPowdered.apiSetLoaded")]
        static string ApiSetLoaded(int loaded)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(ApiSetLoaded)}(loaded={loaded})");
            var held = GunPowderedApi.Musket.HeldBy(Player.m_localPlayer);
            var set = GunPowderedApi.Musket.SetLoaded(held, loaded);
            var result = "set " + set + ", read " + GunPowderedApi.Musket.GetLoaded(held);
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(ApiSetLoaded)}: returns " + result + " (line 263)");
            return result;
        }

        [TestHook("GunPowdered.musketLoadText")]
        static string LoadText()
        {
            return MusketAmmoHud.Current;
        }

        /// <summary>
        /// Collects the visible key hint texts, trimmed and without repeats, in the order first
        /// found.
        /// </summary>
        [TestHook("GunPowdered.keyHintTexts")]
        static string KeyHintTexts()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(KeyHintTexts)}()");
            if (KeyHints.instance == null)
                return "no key hints";
            var texts = new List<string>();
            // Only active TMP_Text objects are read. Blank texts are skipped, and a text equal to
            // one already added after trimming is dropped.
            foreach (var t in KeyHints.instance.GetComponentsInChildren<TMP_Text>(false))
                if (!string.IsNullOrWhiteSpace(t.text) && !texts.Contains(t.text.Trim()))
                    texts.Add(t.text.Trim());
            // If nothing is collected, the result is an empty string, not "no key hints".
            var result = string.Join(" | ", texts);
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(KeyHintTexts)}: returns " + result + " (line 279)");
            return result;
        }

        [TestHook("GunPowdered.musketPadPress")]
        static string MusketPadPress(string action)
        {
            // Only "reload", in any case, selects the reload path. Any other value, including
            // null, is treated as aim.
            var reload = string.Equals(action, "reload", StringComparison.OrdinalIgnoreCase);
            var result = MusketInput.PadPressed(Player.m_localPlayer, reload);
            // A null result from PadPressed prints as "nothing", for example "aim -> nothing".
            var text = (reload ? "reload" : "aim") + " -> " + (result ?? "nothing");
            ModLog.Verbose($"{nameof(MusketTestHooks)}.{nameof(MusketPadPress)}(action={action}): returns " + text);
            return text;
        }

        /// <summary>
        /// Clears the rig's shake measurement. Call Shake afterwards to read what was measured
        /// since this reset.
        /// </summary>
        [TestHook("GunPowdered.musketShakeReset")]
        static string ShakeReset()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(ShakeReset)}()");
            var rig = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<MusketRig>() : null;
            if (rig == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose(
                        $"{nameof(MusketTestHooks)}.{nameof(ShakeReset)}: returns \"no musket rig\" because rig == null (line 288)");
                return "no musket rig";
            }

            rig.ResetMeasure();
            if (RuleLog.IsOn())
                ModLog.Verbose($"{nameof(MusketTestHooks)}.{nameof(ShakeReset)}: returns \"measuring\" (line 290)");
            return "measuring";
        }

        [TestHook("GunPowdered.musketShake")]
        static string Shake()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Shake)}()");
            var rig = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<MusketRig>() : null;
            // Returns the rig's ShakeReport text, or "no musket rig" when the local player has no
            // rig.
            var result = rig == null ? "no musket rig" : rig.ShakeReport();
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Shake)}: returns " + result + " (line 299)");
            return result;
        }

        [TestHook("GunPowdered.musketSkipGuard")]
        static string SkipGuard(bool on)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(SkipGuard)}(on={on})");
            // The flag is stored inverted: on=true sets NoSkipGuard to false, and on=false sets it
            // to true.
            MusketRig.NoSkipGuard = !on;
            var result = "skip guard " + (on ? "on" : "off");
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(SkipGuard)}: returns " + result + " (line 308)");
            return result;
        }

        [TestHook("GunPowdered.musketLastShot")]
        static string LastShot()
        {
            return MusketGun.LastShot;
        }

        [TestHook("GunPowdered.musketRig")]
        static string Rig()
        {
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Rig)}()");
            var p = Player.m_localPlayer;
            var rig = p != null ? p.GetComponent<MusketRig>() : null;
            // Returns the rig's LastReport as is. Nothing is rebuilt here.
            var result = rig == null ? "no musket rig" : rig.LastReport;
            if (RuleLog.IsOn())
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Rig)}: returns " + result + " (line 322)");
            return result;
        }

        [TestHook("GunPowdered.musketAim")]
        static string Aim()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Aim)}()");
            // The press result is logged at Info level, so it appears even where the gated Verbose
            // lines are off.
            var result = MusketInput.AimPressed(Player.m_localPlayer);
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Aim)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.musketRaised")]
        static string RaisedState()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(RaisedState)}()");
            var rig = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<MusketRig>() : null;
            // Adds the Raised and ReadyToFire flags in front of the rig's LastReport.
            var result = rig == null
                ? "no musket rig"
                : "raised " + rig.Raised + ", ready " + rig.ReadyToFire + "; " + rig.LastReport;
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(RaisedState)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.musketTestSpeed")]
        static string TestSpeed(double speed)
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(TestSpeed)}(speed=" + speed + ")");
            // The double is narrowed to float and read back from MusketRig.TestSpeed. The text
            // therefore shows the stored value with one decimal, so 1.25 prints as "1.3".
            MusketRig.TestSpeed = (float)speed;
            var result = "speed " + MusketRig.TestSpeed.ToString("0.0");
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(TestSpeed)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.onGround")]
        static string OnGround()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(OnGround)}()");
            var p = Player.m_localPlayer;
            var result = p == null ? "no player" : "on ground " + p.IsOnGround();
            ModLog.Verbose($"{nameof(MusketTestHooks)}.{nameof(OnGround)}: returns " + result);
            return result;
        }

        /// <summary>
        /// Reads block and movement values from the musket prefab's shared item data, not from the
        /// copy the player holds.
        /// </summary>
        [TestHook("GunPowdered.musketStats")]
        static string Stats()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Stats)}()");
            var ldef = MusketSetup.Item;
            var item = ldef != null ? ldef.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Stats)}: no musket item - returns why");
                return "no musket item";
            }

            var s = item.m_itemData.m_shared;
            // The "0.##" format drops trailing zeros, so 12.50 prints "12.5" and 3 prints "3".
            var result = string.Format(
                "block {0:0.##}, per level {1:0.##}, parry {2:0.##}, parry adrenaline {3:0.##}, block adrenaline {4:0.##}, movement {5:0.##}",
                s.m_blockPower, s.m_blockPowerPerLevel, s.m_timedBlockBonus, s.m_perfectBlockAdrenaline,
                s.m_blockAdrenaline, s.m_movementModifier);
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Stats)}: returns " + result);
            return result;
        }

        /// <summary>
        /// Reports the rig state of another player whose name contains name.
        /// </summary>
        [TestHook("GunPowdered.musketRigOf")]
        static string RigOf(string name)
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(RigOf)}(name=" + name + ")");
            foreach (var p in Player.GetAllPlayers())
            {
                // The local player is always skipped. The name match ignores case and may be a
                // substring. A null name becomes "", which matches the first other player.
                if (p == null || p == Player.m_localPlayer || p.GetPlayerName().IndexOf(name ?? "", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (RuleLog.IsOn())
                        ModLog.Verbose(
                            $"{nameof(MusketTestHooks)}.{nameof(RigOf)}: skips to the next item (continue) because p == null || p == Player.m_localPlayer || p.GetPlayerName().IndexOf(name ?? \"\", System.StringComparison.OrdinalIgnoreCase) < 0 (line 394)");
                    continue;
                }

                // Only the first matching player in GetAllPlayers order is reported. The loop
                // returns on that player.
                var rig = p.GetComponent<MusketRig>();
                var result = rig == null
                    ? "player " + p.GetPlayerName() + ": no musket rig"
                    : "player " + p.GetPlayerName() + ": action " + rig.CurrentAction + ", musket model shown " +
                      rig.TryMuzzle(out _) + ", slots " + Shown(p) + ", skipped frames " + rig.SkippedFrames + "; " +
                      rig.LastReport;
                ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(RigOf)}: returns " + result);
                return result;
            }

            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(RigOf)}: no other player named " + name + " - returns why");
            return "no player " + name;
        }

        /// <summary>
        /// Turns MusketZdoSync for a named peer on or off on the local player.
        /// </summary>
        [TestHook("GunPowdered.musketZdoSync")]
        static string ZdoSync(string name, bool on)
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(ZdoSync)}(name=" + name + ", on=" + on + ")");
            var me = Player.m_localPlayer;
            if (me == null)
            {
                ModLog.Info(
                    $"{nameof(MusketTestHooks)}.{nameof(ZdoSync)}: returns no local player because me == null (" + name +
                    ")");
                return "no local player";
            }

            var sync = me.GetComponent<MusketZdoSync>();
            // The component is added on first use and reused after that. Turning sync off clears
            // PeerName but leaves the component in place.
            if (sync == null)
                sync = me.gameObject.AddComponent<MusketZdoSync>();
            sync.PeerName = on ? name : null;
            var result = "sync " + (on ? "on" : "off") + " for " + name;
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(ZdoSync)}: returns " + result);
            return result;
        }

        /// <summary>
        /// Names the items in the right and left hand slots of the player's VisEquipment.
        /// </summary>
        static string Shown(Player p)
        {
            var vis = p.GetComponent<VisEquipment>();
            var result = "right " + ItemIn(vis, "m_rightItem") + ", left " + ItemIn(vis, "m_leftItem");
            ModLog.Verbose($"{nameof(MusketTestHooks)}.{nameof(Shown)}: returns " + result);
            return result;
        }

        static string ItemIn(VisEquipment vis, string field)
        {
            // Harmony's Traverse reads the named non-public int field by name. With no
            // VisEquipment the hash is 0.
            var hash = vis != null ? Traverse.Create(vis).Field(field).GetValue<int>() : 0;
            var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            // There are three outcomes: a hash of 0 gives "nothing", a known prefab gives its
            // name, and an unknown hash or a missing ObjectDB gives "item hash N".
            var result = hash == 0 ? "nothing" : prefab != null ? prefab.name : "item hash " + hash;
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(ItemIn)}(" + field + $"): returns {result}");
            return result;
        }

        /// <summary>
        /// Reports the right and left items by drop prefab name, whether a musket is held, and
        /// whether the right item's model sits under the left hand.
        /// </summary>
        [TestHook("GunPowdered.musketHands")]
        static string Hands()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Hands)}()");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Hands)}: no player - returns why");
                return "no player";
            }

            var vis = p.GetComponent<VisEquipment>();
            // The right item's model instance is read by reflection from VisEquipment, in the same
            // way as in HandModels.
            var offhandModel = vis != null
                ? Traverse.Create(vis).Field("m_rightItemInstance").GetValue<GameObject>()
                : null;
            // True only when that model exists, the left hand is set, and the model is a child of
            // the left hand.
            var theirsOnLeft = offhandModel != null && vis.m_leftHand != null &&
                               offhandModel.transform.IsChildOf(vis.m_leftHand);
            var result = "right " + (p.RightItem != null ? p.RightItem.m_dropPrefab.name : "nothing") + ", left " +
                         (p.LeftItem != null ? p.LeftItem.m_dropPrefab.name : "nothing") + ", musket held " +
                         (MusketGun.Held(p) != null) + ", other item in the left hand " + theirsOnLeft;
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Hands)}: returns " + result);
            return result;
        }

        /// <summary>
        /// Describes where the right and left item model instances are attached, using Place for
        /// each.
        /// </summary>
        [TestHook("GunPowdered.handModels")]
        static string HandModels()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(HandModels)}()");
            var p = Player.m_localPlayer;
            var vis = p != null ? p.GetComponent<VisEquipment>() : null;
            if (vis == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(HandModels)}: no player - returns why");
                return "no player";
            }

            var t = Traverse.Create(vis);
            var right = t.Field("m_rightItemInstance").GetValue<GameObject>();
            var left = t.Field("m_leftItemInstance").GetValue<GameObject>();
            var result = "right " + Place(right, vis) + "; left " + Place(left, vis);
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(HandModels)}: returns " + result);
            return result;
        }

        /// <summary>
        /// Returns "nothing" for a missing model. Otherwise it gives the name, the hand, the
        /// parent, the local position and the rotation.
        /// </summary>
        static string Place(GameObject go, VisEquipment vis)
        {
            if (go == null)
            {
                ModLog.Verbose($"{nameof(MusketTestHooks)}.{nameof(Place)}: no model");
                return "nothing";
            }

            var t = go.transform;
            // The left hand is checked first, then the right. If neither matches, the parent's
            // name is used, or "no parent".
            var hand = t.IsChildOf(vis.m_leftHand) ? "left hand" :
                t.IsChildOf(vis.m_rightHand) ? "right hand" :
                t.parent != null ? t.parent.name : "no parent";
            // Unity adds "(Clone)" to the names of instantiated objects, and it is removed so the
            // prefab name shows.
            var result = go.name.Replace("(Clone)", "") + " in the " + hand + " (" +
                         (t.parent != null ? t.parent.name : "-") + ") at " +
                         t.localPosition.ToString("0.000") + " rot " + t.localEulerAngles.ToString("0");
            ModLog.Verbose($"{nameof(MusketTestHooks)}.{nameof(Place)}: returns {result}");
            return result;
        }

        /// <summary>
        /// Moves the local player straight up by metres. A negative value moves the player down.
        /// </summary>
        [TestHook("GunPowdered.musketLift")]
        static string Lift(double metres)
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Lift)}(metres=" + metres + ")");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Lift)}: no player - returns why");
                return "no player";
            }

            p.transform.position += Vector3.up * (float)metres;
            var body = p.GetComponent<Rigidbody>();
            // The Rigidbody's position is set as well, so the transform and the body agree on the
            // new height.
            if (body != null)
                body.position = p.transform.position;
            // SyncTransforms pushes the moved transform into the physics scene right away, so
            // raycasts and overlap queries see the new height before the next simulation step.
            Physics.SyncTransforms();
            var result = "lifted to " + p.transform.position.y.ToString("0.0");
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Lift)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.playerDodge")]
        static string Dodge()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Dodge)}()");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Dodge)}: no player - returns why");
                return "no player";
            }

            // The player gets 100 stamina before the game's non-public Dodge method is called by
            // reflection with the player's forward direction.
            p.AddStamina(100f);
            Traverse.Create(p).Method("Dodge", new[] { typeof(Vector3) }).GetValue(p.transform.forward);
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Dodge)}: returns dodge queued");
            return "dodge queued";
        }

        /// <summary>
        /// Reports whether the player is dodging, the musket model's distances to the animator's
        /// hand bones, and the parent of the right item's model.
        /// </summary>
        [TestHook("GunPowdered.musketGrip")]
        static string Grip()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Grip)}()");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Grip)}: no player - returns why");
                return "no player";
            }

            var anim = p.GetComponentInChildren<Animator>();
            var rh = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightHand) : null;
            var lh = anim != null ? anim.GetBoneTransform(HumanBodyBones.LeftHand) : null;
            var vis = p.GetComponent<VisEquipment>();
            Transform model = null;
            if (vis != null && vis.m_rightHand != null)
                foreach (var t in vis.m_rightHand.GetComponentsInChildren<Transform>(true))
                    if (t.name == "gp_model" && t.parent != null && t.parent.name.StartsWith("attach"))
                    {
                        model = t;
                        if (RuleLog.IsOn())
                            ModLog.Verbose(
                                $"{nameof(MusketTestHooks)}.{nameof(Grip)}: leaves the loop / case (break) because t.name == \"gp_model\" && t.parent != null && t.parent.name.StartsWith(\"attach\") (line 97)");
                        break;
                    }

            var mine = vis != null ? Traverse.Create(vis).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            // The musket is described by its grandparent's name and by its distance in metres to
            // each hand bone. A "?" appears where the animator or a bone is missing.
            var result = "dodging " + p.InDodge() + "; musket " +
                         (model == null
                             ? "not in the right hand"
                             : "under " + model.parent.parent?.name + ", " +
                               (rh != null ? Vector3.Distance(model.position, rh.position).ToString("0.00") : "?") +
                               " m from the right hand, " +
                               (lh != null ? Vector3.Distance(model.position, lh.position).ToString("0.00") : "?") +
                               " m from the left hand") + "; offhand " +
                         (mine != null && mine.transform.parent != null
                             ? "under " + mine.transform.parent.name
                             : "none");
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Grip)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.musketTrace")]
        static string Trace(double frames)
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Trace)}(frames=" + frames + ")");
            // The double is truncated toward zero, so 2.9 sets 2 frames and -2.9 sets -2.
            MusketRig.TraceFrames = (int)frames;
            var result = "tracing " + MusketRig.TraceFrames + " frames";
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Trace)}: returns " + result);
            return result;
        }

        [TestHook("GunPowdered.musketBlocker")]
        static string Blocker()
        {
            ModLog.Verbose(
                $"{nameof(MusketTestHooks)}.{nameof(Blocker)}()");
            var p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose(
                    $"{nameof(MusketTestHooks)}.{nameof(Blocker)}: no player - returns why");
                return "no player";
            }

            // Returns the item that MusketOffhandBlockerPatch.Blocker picks for the player, shown
            // by its drop prefab name, or "nothing".
            var blocker = MusketOffhandBlockerPatch.Blocker(p);
            var result = "blocker " + (blocker != null && blocker.m_dropPrefab != null
                ? blocker.m_dropPrefab.name
                : "nothing");
            ModLog.Info($"{nameof(MusketTestHooks)}.{nameof(Blocker)}: returns " + result);
            return result;
        }
    }
}
