using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

/// <summary>
/// Where the player is looking on a Mobile Cannon: a ray from the camera through all layers, ignoring
/// triggers, and the nearest hit that belongs to the given cart. What's measured is the distance from that
/// point to the cart's attach point.
/// </summary>
internal static class MobileCannonLook
{
    /// <summary>
    /// One shared buffer with no allocation per call. Any hits past 32 are dropped.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    /// <summary>Metres from the cart's attach point to the nearest point of this cart the camera looks at.
    /// NaN when there's nothing to measure — no cart, no attach point, no camera, or the look misses the
    /// cart.</summary>
    internal static float MetresFromHandle(Vagon cart)
    {
        if (cart == null || cart.m_attachPoint == null || GameCamera.instance == null)
        {
            if (RuleLog.Due("MobileCannonLook.MetresFromHandle:none", 2.0)) ModLog.Every("MobileCannonLook.MetresFromHandle:none", 2.0,
                "MobileCannonLook.MetresFromHandle: returns NaN because cart == null || cart.m_attachPoint == null || GameCamera.instance == null (line 19)");
            return float.NaN;
        }
        Transform cam = GameCamera.instance.transform;
        // Up to 50 m, on every layer, with triggers skipped.
        int n = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, 50f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        float metres = float.NaN;
        for (int i = 0; i < n; i++)
        {
            // The non-alloc hits come unsorted, so the nearest is tracked by hand. A collider on
            // any child of the cart counts as the cart.
            if (Hits[i].collider == null || Hits[i].collider.GetComponentInParent<Vagon>() != cart || Hits[i].distance >= best)
            {
                if (RuleLog.Due("MobileCannonLook.MetresFromHandle:skip", 2.0)) ModLog.Every("MobileCannonLook.MetresFromHandle:skip", 2.0,
                    "MobileCannonLook.MetresFromHandle: skips to the next item (continue) because the hit is not on this cart or is farther (line 26)");
                continue;
            }
            best = Hits[i].distance;
            // Measured from the hit point to the attach point, not from the camera.
            metres = Vector3.Distance(Hits[i].point, cart.m_attachPoint.position);
        }
        if (RuleLog.Due("MobileCannonLook.MetresFromHandle", 2.0)) ModLog.Every("MobileCannonLook.MetresFromHandle", 2.0, $"MobileCannonLook.MetresFromHandle: {n} hit(s), looked-at point {RuleLog.Shown(metres)} m from the handle (line 30)");
        return metres;
    }

    /// <summary>Whether the player is looking at the cart's handle (<see cref="MetresFromHandle"/> judged by
    /// <c>CartUseRules.OnHandle</c>).</summary>
    internal static bool AtHandle(Vagon cart)
    {
        return CartUseRules.OnHandle(MetresFromHandle(cart));
    }
}
