using System;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    // Keeps a camera at a fixed offset from a ring and looking at it, in late
    // update.
    internal sealed class HitchCamFollow : MonoBehaviour
    {
        internal Transform Ring;
        internal Vector3 Offset;
        private Single _logged;

        private void LateUpdate()
        {
            if (Ring == null) { ModLog.Verbose("HitchCamFollow.LateUpdate: no ring - returns"); return; }

            // This runs in LateUpdate, after the ring has moved in Update, so the camera does not
            // trail it by a frame.
            transform.position = Ring.position + Offset;
            // Moved first and then aimed, so the look direction is taken from the new place.
            transform.LookAt(Ring.position);

            // A heartbeat every few seconds, so a run shows the camera is
            // still following.
            if (Time.time - _logged > 2f)
            {
                // _logged starts at 0, so the first heartbeat comes once the game time passes 2 s.
                _logged = Time.time;
                ModLog.Verbose("HitchCamFollow.LateUpdate: camera at " + transform.position.ToString("0.00")
                    + ", ring " + Ring.position.ToString("0.00"));
            }
        }
    }
}
