using System.Collections.Generic;
using System.Globalization;
using GunPowdered.Core;
using GunPowdered.Integrations.Valheim;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Measures an oven's glass by rendering it with an offscreen camera. FireMarkIdle must run before
/// the gain hooks, which compare against that stored idle reading.
/// </summary>
internal static class ExtensionFireTestHooks
{
    private const int Size = 128;
    private const float CameraDistance = 2.5f;
    private const float CameraHeight = 0.6f;
    /// <summary>
    /// Keyed by Unity instance id, so a baseline only matches the same object within the same
    /// session.
    /// </summary>
    private static readonly Dictionary<int, Color> Idle = new();
    /// <summary>
    /// The player's model object, reached through its private field. ViewPanes hides it and
    /// ViewBack shows it again.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> Visual = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

    /// <summary>
    /// One oven's fire right now, burning or idle, and how brightly its light shines.
    /// </summary>
    [TestHook("GunPowdered.fireState")]
    private static string FireState(GameObject target)
    {
        var fire = target == null ? null : target.GetComponent<ExtensionFire>();
        if (fire == null) { var answer = "no oven fire on " + (target != null ? target.name : "null"); if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFireTestHooks.FireState: returns " + answer + " because fire == null (line 31)"); } return answer; }

        var state = string.Format(CultureInfo.InvariantCulture, "burning {0}, flames {1}, light {2:0.00}", fire.Burning, fire.FlamesShown, fire.LightNow); ModLog.Verbose("ExtensionFireTestHooks: " + target.name + " " + state);
        return state;
    }

    /// <summary>
    /// Mark an idle oven pane for the later brightness comparison.
    /// </summary>
    [TestHook("GunPowdered.fireMarkIdle")]
    private static double FireMarkIdle(GameObject target)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose($"ExtensionFireTestHooks.FireMarkIdle(target={target})"); }
        var shade = Panes(target);
        // A null target is still measured (black, luma 0) but is never stored as a baseline.
        if (target != null) { Idle[target.GetInstanceID()] = shade; }

        var id = Luma(shade); if (RuleLog.IsOn()) { ModLog.Verbose($"ExtensionFireTestHooks.FireMarkIdle: returns {id} (line 44)"); } return id;
    }

    /// <summary>
    /// How much brighter a burning oven's glass is than its idle glass, in fold: the ratio of the two
    /// measured luma values. -1 when there is no idle measurement.
    /// </summary>
    [TestHook("GunPowdered.fireBrightnessGain")]
    private static double FireBrightnessGain(GameObject target)
    {
        if ((target == null) || !Idle.TryGetValue(target.GetInstanceID(), out var idle)) { if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFireTestHooks.FireBrightnessGain: returns -1d because target == null || !Idle.TryGetValue(target.GetInstanceID(), out Color idle) (line 51)"); } return -1; }

        // Idle luma is floored at 0.01 so a black idle reading cannot divide by zero. Idle 0.2 and
        // now 0.5 gives 2.5; idle 0 and now 0.3 gives 30.
        var gain = Luma(Panes(target)) / System.Math.Max(0.01, Luma(idle));
        ModLog.Verbose($"ExtensionFireTestHooks: {target.name} brightness x{gain:0.00} of idle");
        return gain;
    }

    /// <summary>
    /// How much more orange (red minus blue) a burning oven's glass is than its idle glass.
    /// -2 when there is no idle measurement.
    /// </summary>
    [TestHook("GunPowdered.fireOrangeGain")]
    private static double FireOrangeGain(GameObject target)
    {
        if ((target == null) || !Idle.TryGetValue(target.GetInstanceID(), out var idle)) { if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFireTestHooks.FireOrangeGain: returns -2d because target == null || !Idle.TryGetValue(target.GetInstanceID(), out Color idle) (line 61)"); } return -2; }

        var now = Panes(target);
        // The difference is in raw colour units, not a ratio. Now r 0.6, b 0.2 (0.4) against idle
        // r 0.3, b 0.25 (0.05) gives 0.35.
        double gain = (now.r - now.b) - (idle.r - idle.b);
        ModLog.Verbose($"ExtensionFireTestHooks: {target.name} orange {now.r - now.b:0.000} now, {idle.r - idle.b:0.000} idle, gain {gain:0.000}");
        return gain;
    }

    /// <summary>
    /// Put the game camera directly in front of an oven's glass, so the flames can be watched from
    /// the same distance each time.
    /// </summary>
    ///
    /// <param name="target">The oven whose panes the camera faces; it is left where it stands.</param>
    [TestHook("GunPowdered.viewPanes")]
    private static string ViewPanes(GameObject target)
    {
        var p = Player.m_localPlayer;
        var glass = Glass(target);
        if ((p == null) || (glass == null)) { ModLog.Verbose("ExtensionFireTestHooks.ViewPanes: no player or no panes"); return "no player or no panes"; }

        var centre = glass.bounds.center;
        var front = Front(target, centre);
        // The camera sits 2.5 m out from the glass centre and 0.6 m above it, looking at the
        // centre.
        if (!TestCamera.Place(centre + (front * CameraDistance) + (Vector3.up * CameraHeight), centre, "panes of " + target.name)) { if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFireTestHooks.ViewPanes: returns \"no game camera\" because !TestCamera.Place(centre + front * CameraDistance + Vector3.up * CameraHeight, centre, \"panes of \" + target.name) (line 82)"); } return "no game camera"; }

        // The player model is hidden so it does not stand between the moved camera and the glass.
        if (Visual(p) != null) { Visual(p).SetActive(false); }

        ModLog.Verbose($"ExtensionFireTestHooks: camera in front of the panes of {target.name} at {centre:0.00}");
        return "in front of " + Utils.GetPrefabName(target);
    }

    /// <summary>
    /// Give the game camera back to the player and stop moving it.
    /// </summary>
    [TestHook("GunPowdered.viewBack")]
    private static string ViewBack()
    {
        var p = Player.m_localPlayer;
        if ((p != null) && (Visual(p) != null)) { Visual(p).SetActive(true); }

        var running = TestCamera.GiveBack("viewBack");
        ModLog.Verbose("ExtensionFireTestHooks.ViewBack: game camera running " + running);
        return running ? "back" : "no game camera";
    }

    /// <summary>
    /// The oven's glass - the first renderer whose name ends in "_glass".
    /// </summary>
    private static Renderer Glass(GameObject oven)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose($"ExtensionFireTestHooks.Glass(oven={oven})"); }
        if (oven != null)
        {
            foreach (var rendered in oven.GetComponentsInChildren<Renderer>(true))
            {
                // Inactive renderers are searched as well; the first match in hierarchy order
                // wins.
                if (rendered.name.EndsWith("_glass")) { return rendered; }
            }
        }

        if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFireTestHooks.Glass: returns null (line 103)"); }
        return null;
    }

    /// <summary>
    /// The direction out of the oven's pane: the oven's local forward or backward axis, whichever
    /// side the glass lies on.
    /// </summary>
    private static Vector3 Front(GameObject oven, Vector3 centre)
    {
        // The sign of the glass centre's local z picks the oven's forward or backward axis. A
        // centre exactly on the pivot plane counts as forward.
        var local = oven.transform.InverseTransformPoint(centre);
        var front = oven.transform.TransformDirection(new Vector3(0f, 0f, local.z >= 0f ? 1f : -1f));
        ModLog.Verbose($"ExtensionFireTestHooks.Front({oven.name}): glass at {local:0.000} (local) -> front {front:0.00} (world)");
        return front;
    }

    /// <summary>
    /// Whether the game's own camera stands in front of a piece's pane or behind it.
    /// </summary>
    ///
    /// <param name="target">The oven whose glass is measured.</param>
    [TestHook("GunPowdered.cameraOnPanes")]
    private static string CameraOnPanes(GameObject target)
    {
        var glass = Glass(target);
        var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        if ((glass == null) || (cam == null)) { if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFireTestHooks.CameraOnPanes: returns \"no panes or no camera\" because glass == null || cam == null (line 126)"); } return "no panes or no camera"; }

        var centre = glass.bounds.center;
        var front = Front(target, centre);
        // Both directions are flattened onto the horizontal plane so the camera's height does not
        // change the angle. Up to 60 degrees counts as in front.
        var towards = Vector3.ProjectOnPlane(cam.transform.position - centre, Vector3.up);
        var off = Vector3.Angle(Vector3.ProjectOnPlane(front, Vector3.up), towards);
        var result = off <= 60f ? "camera in front (" + off.ToString("0", CultureInfo.InvariantCulture) + " deg)"
            : "camera behind (" + off.ToString("0", CultureInfo.InvariantCulture) + " deg)";
        ModLog.Verbose($"ExtensionFireTestHooks: camera at {cam.transform.position:0.00}, panes of {target.name} at {centre:0.00} facing {front:0.00}: {result}");
        return result;
    }

    /// <summary>
    /// Perceived brightness of a colour - luma.
    /// </summary>
    private static double Luma(Color c) => (0.2126 * c.r) + (0.7152 * c.g) + (0.0722 * c.b);

    /// <summary>
    /// Point a throwaway camera at the oven's pane, read its pixels back and average the middle of the image.
    /// </summary>
    ///
    /// <param name="oven">The oven whose pane is measured.</param>
    private static Color Panes(GameObject oven)
    {
        var glass = Glass(oven);
        // With no glass the reading is black, so the gain hooks see luma 0 for it.
        if (glass == null) { ModLog.Warn("ExtensionFireTestHooks: no panes ('*_glass') on " + (oven != null ? oven.name : "null")); return Color.black; }

        var centre = glass.bounds.center;
        var front = Front(oven, centre);

        var lens = new GameObject("gp_test_fire_camera");
        // A 128 x 128 temporary target with a 24-bit depth buffer.
        var target = RenderTexture.GetTemporary(Size, Size, 24);
        var shot = new Texture2D(Size, Size, TextureFormat.RGB24, false);
        var restore = RenderTexture.active;
        try
        {
            var eye = lens.AddComponent<Camera>();
            // Disabled, so it draws only on the explicit Render call below, never on its own each
            // frame.
            eye.enabled = false;
            eye.fieldOfView = 30f;
            eye.nearClipPlane = 0.05f;
            eye.farClipPlane = 30f;
            // 0.9 m out with a 30 degree field of view, so the image spans about 0.48 m of glass
            // vertically.
            eye.transform.position = centre + (front * 0.9f);
            eye.transform.LookAt(centre);

            eye.targetTexture = target;
            eye.Render();
            RenderTexture.active = target;
            shot.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            shot.Apply();
        }
        finally
        {
            // Runs even if rendering throws: the previous active target is restored, the temporary
            // texture released and the camera object destroyed.
            RenderTexture.active = restore;
            RenderTexture.ReleaseTemporary(target);
            Object.Destroy(lens);
        }

        var red = 0f;
        var green = 0f;
        var blue = 0f;
        var pixels = 0;
        // Only the central half in each axis is averaged: 32 to 95, which is 4096 pixels. The
        // divisor is never zero.
        for (var y = Size / 4; y < (Size * 3) / 4; y++)
        {
            for (var x = Size / 4; x < (Size * 3) / 4; x++)
            {
                var texel = shot.GetPixel(x, y);
                red += texel.r;
                green += texel.g;
                blue += texel.b;
                pixels++;
            }
        }

        // The readback texture is destroyed explicitly, since Unity textures are not freed by
        // garbage collection.
        Object.Destroy(shot);
        var shade = new Color(red / pixels, green / pixels, blue / pixels);
        ModLog.Verbose($"ExtensionFireTestHooks: panes of {oven.name} rendered from {front:0.0}: mean {shade.r:0.000} / {shade.g:0.000} / {shade.b:0.000}, luma {Luma(shade):0.000}");
        return shade;
    }
}
