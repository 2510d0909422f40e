/*
 * Reports whether a point one metre above the local player falls within the camera's view. It uses
 * the Camera on the object named gp_freecam when that object exists, and Camera.main otherwise.
 * The point is mapped to viewport coordinates and must lie in front of the camera and inside the
 * frame less a margin on every side.
 */
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Free-cam test aid: reports whether the player sits inside the free camera's view (or the main camera's).
/// </summary>
internal static class CameraTestHooks
{
    /// <summary>
    /// The fraction of the viewport trimmed from each edge, so x and y must both lie between 0.05
    /// and 0.95.
    /// </summary>
    const float Margin = 0.05f;

    [TestHook("GunPowdered.freeCamSees")]
    static string Sees()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("CameraTestHooks.Sees()");

        var player = Player.m_localPlayer;
        var gobj = GameObject.Find("gp_freecam");
        // If gp_freecam exists without a Camera component, cam is null and the hook reports no
        // camera rather than falling back to Camera.main.
        var cam = gobj != null ? gobj.GetComponent<Camera>() : Camera.main;

        if (player == null || cam == null) { if (RuleLog.IsOn()) ModLog.Verbose("CameraTestHooks.Sees: returns \"no player or camera\" because p == null || cam == null (line 28)"); return "no player or camera"; }

        var point = player.transform.position + Vector3.up * 1f;
        var view = cam.WorldToViewportPoint(point);

        // view.z > 0 rejects points behind the camera, whose x and y could otherwise fall in
        // range. For example, x 0.50 and y 0.97 fails the top margin.
        bool inside = view.z > 0f && view.x >= Margin && view.x <= 1f - Margin && view.y >= Margin && view.y <= 1f - Margin;
        var result = (inside ? "player in view" : "player NOT in view") +
                     $" (x {view.x:0.00}, y {view.y:0.00}, {view.z:0.0} m away, {cam.name})";
        ModLog.Info($"CameraTestHooks: {result} - camera at {cam.transform.position:0.0}, player at {player.transform.position:0.0}");
        if (RuleLog.IsOn()) ModLog.Verbose("CameraTestHooks.Sees: returns " + result + " (line 34)");
        return result;
    }
}
