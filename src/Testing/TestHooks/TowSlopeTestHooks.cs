using GunPowdered.Features.MobileCannon.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>Hooks for the slope measurements: a free camera on the hitch, and the tow ring's
    /// height above the ground.</summary>
    internal static class TowSlopeTestHooks
    {
        /// <summary>Point the free camera at the tow ring from `metres` away, `azimuth` degrees
        /// round from the asksvin's facing, and keep it following the ring.</summary>
        [TestHook("GunPowdered.freeCamOnHitch")]
        private static string FreeCamOnHitch(double azimuth, double metres)
        {
            ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnHitch(azimuth=" + azimuth + ", metres=" + metres + ")");
            GameObject cannon = MobileCannonTestHooks.Cannon;
            MobileCannonTow tow = cannon != null ? cannon.GetComponent<MobileCannonTow>() : null;
            if (AsksvinTowTestHooks.Animal == null || tow == null || tow.Ring == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnHitch: no Asksvin, cannon or ring - returns why");
                return "no Asksvin, cannon or ring";
            }
            // Sets up the free camera on the asksvin first. If no object named gp_freecam exists
            // afterwards, that call's answer is returned as is.
            string onAsksvin = AsksvinTowTestHooks.FreeCamOnAsksvin(azimuth, 0, metres);
            GameObject freeCam = GameObject.Find("gp_freecam");
            if (freeCam == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnHitch: " + onAsksvin);
                return onAsksvin;
            }
            Vector3 ring = tow.Ring.position;   // frame the ring, not the cannon - it moves
            // This is the animal's facing flattened to level, then turned `azimuth` degrees about
            // up. 0 is in front and 90 is to its right.
            Vector3 offset = Quaternion.AngleAxis((float)azimuth, Vector3.up)
                           * Vector3.ProjectOnPlane(AsksvinTowTestHooks.Animal.transform.forward, Vector3.up).normalized;
            HitchCamFollow follow = freeCam.GetComponent<HitchCamFollow>();
            // The existing follower is reused, so repeated calls never stack followers on the
            // camera.
            if (follow == null) follow = freeCam.AddComponent<HitchCamFollow>();
            follow.enabled = true;
            follow.Ring = tow.Ring;
            // For example, metres 3 and azimuth 180 put the camera 3 m behind the ring and 0.3 m
            // above it.
            follow.Offset = offset * (float)metres + Vector3.up * 0.3f;
            // Placed here right away, so the view is framed before the follower's first update.
            freeCam.transform.position = ring + follow.Offset;
            freeCam.transform.LookAt(ring);
            string result = "free camera on the hitch at " + freeCam.transform.position.ToString("0.0") +
                ", ring " + ring.ToString("0.00");
            ModLog.Verbose("AsksvinTowTestHooks.FreeCamOnHitch: returns " + result);
            return result;
        }

        /// <summary>How high the tow ring is above the zone system's ground, whether that is at
        /// most `max`, and how far the hook has dropped from its rest position.</summary>
        [TestHook("GunPowdered.towRingAboveGround")]
        private static string RingAboveGround(double max)
        {
            ModLog.Verbose("AsksvinTowTestHooks.RingAboveGround(max=" + max + ")");
            GameObject cannon = MobileCannonTestHooks.Cannon;
            MobileCannonTow tow = cannon != null ? cannon.GetComponent<MobileCannonTow>() : null;
            if (tow == null || tow.Ring == null || ZoneSystem.instance == null)
            {
                ModLog.Verbose("AsksvinTowTestHooks.RingAboveGround: no cannon or ring - returns why");
                return "no cannon or ring";
            }
            float height = tow.Ring.position.y - ZoneSystem.instance.GetGroundHeight(tow.Ring.position);
            string ok = "ring above ground " + height.ToString("0.00") + " m, hook drop " +
                (AsksvinHarness.HookLocal.y - tow.HookNow.y).ToString("0.00") + " m, low " + (height <= max);
            ModLog.Info("AsksvinTowTestHooks.RingAboveGround: returns " + ok);
            return ok;
        }
    }
}
